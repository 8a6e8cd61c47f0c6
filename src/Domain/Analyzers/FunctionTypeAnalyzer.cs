/*
 * Rejects a function declaration whose return type name is unrecognized or is one of the types not
 * allowed in signatures. The error is reported at the type node and names the type.
 */
using System.Collections.Generic;
using StParser;
using StParser.Types;
using StParser.Statements;
using Jalmenex.STLanguage.SyntaxTree;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using STLanguage = Jalmenex.STLanguage.Properties.Resources;
    public class FunctionTypeAnalyzer : IExpressionAnalizer
    {        
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            var statement = node.InnerNode;
            if (!(statement is FunctionStatement fs))
            {
                yield break;
            }

            if (IsTypeNotSupported(fs.Type.Type))
            {
                string message = string.Format(STLanguage.ProgramError_VariableTypeIsNotSupportedInSignature, fs.Type.Type);
                yield return new ProgramError(fs.Type, message, environment.SourceFileId);
            }
        }

        /// <summary>
        /// Internal and static, so other classes in the assembly can call it without an instance.
        /// Undefined from TryGetDefaultTypes means the name was not recognized. Time is matched by
        /// equality, while DateTimeSince2000 is matched through AreEquivalent.
        /// </summary>
        internal static bool IsTypeNotSupported(string typeName)
        {
            var type = StType.TryGetDefaultTypes(typeName);
            return type == StType.Undefined || type == StType.Time || type.AreEquivalent(StType.DateTimeSince2000);
        }
    }
}
