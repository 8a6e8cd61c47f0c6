/*
 * Identifies a function block by the program network it sits in, the name of its template and its
 * source file. Equality compares all three, while ToString shows only the network and the template
 * name.
 */
using System.Collections.Generic;
using DomainTemplates;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    public sealed class NetworkLocatedFunctionBlock : ValueObject<NetworkLocatedFunctionBlock>
    {
        public ProgramNetwork ProgramNetwork { get; }
        public string FunctionBlockTemplateName { get; }

        public string SourceFileId { get; }

        public NetworkLocatedFunctionBlock(ProgramNetwork programNetwork, string functionBlockTemplateName, string sourceFileId)
        {
            ProgramNetwork = programNetwork;
            FunctionBlockTemplateName = functionBlockTemplateName;
            SourceFileId = sourceFileId;
        }

        public override string ToString()
        {
            return $"{nameof(NetworkLocatedFunctionBlock)} [{nameof(ProgramNetwork)}={ProgramNetwork}, {nameof(FunctionBlockTemplateName)}={FunctionBlockTemplateName}]";
        }

        /// <summary>
        /// Without SourceFileId here, the same block located in two files would compare equal.
        /// </summary>
        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return ProgramNetwork;
            yield return FunctionBlockTemplateName;
            yield return SourceFileId;
        }
    }
}
