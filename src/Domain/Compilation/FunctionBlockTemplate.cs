/*
 * Builds and holds an immutable description of a reusable function block: its input, local and
 * output variables, the locals that are themselves function block instances, and documentation
 * read from tagged comment lines. FromStatement walks a parsed function block declaration and
 * numbers every variable from one counter shared by all groups. It splits locals into plain
 * variables and instances by a supplied specification and passes everything to the constructor,
 * which rejects oversized or duplicate-indexed variable sets. After construction the lists are
 * only read: for lookups by index, for enumeration of all variables and for value equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainTemplates;
using Jalmenex.STLanguage.Domain.Documentation;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using Jalmenex.STLanguage.Properties;
using StParser.Statements;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    /// <summary>
    /// Compared by value through GetEqualityAttributes; SourceFileId does not take part, so
    /// otherwise identical templates from different files are equal.
    /// </summary>
    public class FunctionBlockTemplate : ValueObject<FunctionBlockTemplate>
    {
        public string SourceFileId { get; }
        public string Name { get; }
        public IReadOnlyCollection<FunctionBlockTemplateVariable> InputVariables { get; }
        public IReadOnlyCollection<FunctionBlockTemplateVariable> OutputVariables { get; }
        public IReadOnlyCollection<FunctionBlockTemplateVariable> LocalVariables { get; }
        /// <summary>
        /// Locals whose declaration satisfies the instance specification; they are numbered from
        /// the same counter as the plain variables.
        /// </summary>
        public IReadOnlyList<VariableAsFunctionBlockInstance> FunctionBlockInstances { get; }
        public FunctionBlockDocumentation Documentation { get; }

        public FunctionBlockTemplate(
            string name,
            IReadOnlyCollection<FunctionBlockTemplateVariable> inputVariables,
            IReadOnlyCollection<FunctionBlockTemplateVariable> locals,
            IReadOnlyCollection<FunctionBlockTemplateVariable> outputVariables,
            IReadOnlyList<VariableAsFunctionBlockInstance> functionBlockInstanceVariables,
            string sourceFileId,
            FunctionBlockDocumentation documentation)
        {
            // Checks all plain variables together, so an index used in both an input and an output
            // is rejected as a duplicate.
            EnforceVariablesInvariants(inputVariables.Concat(locals).Concat(outputVariables).ToArray());
            Name = name;
            InputVariables = inputVariables;
            LocalVariables = locals;
            OutputVariables = outputVariables;
            FunctionBlockInstances = functionBlockInstanceVariables;
            SourceFileId = sourceFileId;
            Documentation = documentation;
        }

        internal static FunctionBlockTemplate FromStatement(FunctionBlockStatement statement, ISpecification<DeclarationStatement> fbInstanceVariableSpecification, string sourceFileId)
        {
            // One counter for every group, captured by both local functions. Each ToArray runs at
            // once, so numbering follows the call order below: inputs, then instance locals, then
            // plain locals, then outputs. With two inputs, one instance, one plain local and one
            // output, the indices are 0 and 1, then 2, 3 and 4.
            var variableIndex = 0;
            IReadOnlyList<FunctionBlockTemplateVariable> inputVariables = GetLocals(statement.InputVariables.Variables);
            IReadOnlyList<VariableAsFunctionBlockInstance> functionBlockInstanceVariables = GetFunctionBlockInstanceVariables(
                statement.LocalVariables.Variables.Where(fbInstanceVariableSpecification.IsSatisfied));
            // Uses the negation of the same specification, so every local lands in exactly one of
            // the two groups.
            IReadOnlyList<FunctionBlockTemplateVariable> localVariables = GetLocals(statement.LocalVariables.Variables.Where(item => !fbInstanceVariableSpecification.IsSatisfied(item)));
            IReadOnlyList<FunctionBlockTemplateVariable> outputVariables = GetLocals(statement.OutputVariables.Variables);

            return new FunctionBlockTemplate(statement.Name,
                inputVariables,
                localVariables,
                outputVariables,
                functionBlockInstanceVariables,
                sourceFileId,
                DocumentationFromStatements(statement.DocumentationStatements));

            // A declaration may name several variables; each gets its own index but shares the
            // declaration's type, default value and description.
            IReadOnlyList<FunctionBlockTemplateVariable> GetLocals(IEnumerable<DeclarationStatement> statements)
            {
                return statements.SelectMany(
                        item => item.Variables
                            .Select(v => FunctionBlockTemplateVariable.FromDeclarationStatement(item, v.Name, variableIndex++)))
                    .ToArray();
            }

            IReadOnlyList<VariableAsFunctionBlockInstance> GetFunctionBlockInstanceVariables(IEnumerable<DeclarationStatement> statements)
            {
                return statements.SelectMany(
                        item => item.Variables
                            .Select(v => new VariableAsFunctionBlockInstance(v.Name, new StType(item.TypeStatement.Type), variableIndex++)))
                    .ToArray();
            }
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return Name;

            foreach (var item in OutputVariables)
            {
                yield return item;
            }

            foreach (var item in InputVariables)
            {
                yield return item;
            }

            foreach (var item in LocalVariables)
            {
                yield return item;
            }

            foreach (var item in FunctionBlockInstances)
            {
                yield return item;
            }

            yield return Documentation;
        }

        /// <summary>
        /// Yields inputs, locals, outputs and then instances; Cast is needed so the groups
        /// concatenate as Variable.
        /// </summary>
        public IEnumerable<Variable> GetAllGlobalVariables()
        {
            return InputVariables.Cast<Variable>()
                .Concat(LocalVariables)
                .Concat(OutputVariables)
                .Concat(FunctionBlockInstances);
        }

        /// <summary>
        /// Searches plain variables and instances by their Index; returns null when nothing matches
        /// and, as SingleOrDefault does, throws if more than one matches.
        /// </summary>
        public Variable FindVariableByIndex(int index)
        {
            return InputVariables.Concat(LocalVariables).Concat(OutputVariables)
                .Select(item => new
                {
                    item.Index,
                    Var = (Variable)item
                })
                .Concat(FunctionBlockInstances.Select(item => new
                {
                    item.Index,
                    Var = (Variable)item
                }))
                .Where(item => item.Index == index)
                .Select(item => item.Var)
                .SingleOrDefault();
        }

        public override string ToString()
        {
            return $"{nameof(FunctionBlockTemplate)} [{nameof(Name)}={Name}]";
        }

        private static void EnforceVariablesInvariants(IReadOnlyCollection<FunctionBlockTemplateVariable> variables)
        {
            // The count spans inputs, locals and outputs together.
            if (variables.Count > 32767)
            {
                throw new ArgumentException(Resources.FunctionBlockVariableCountIsTooLarge);
            }

            if (variables.GroupBy(item => item.Index).Any(item => item.Count() > 1))
            {
                throw new ArgumentException();
            }
        }

        private static FunctionBlockDocumentation DocumentationFromStatements(IEnumerable<DocumentationLineStatement> documentationLineStatements)
        {
            var documentations = documentationLineStatements.SelectMany(item => item.DocumentationStatements).ToList();

            string GetPropertyValue(string propertyName, string defaultValue)
            {
                return documentations.FirstOrDefault(item => item.Tag.Equals(propertyName, StringComparison.OrdinalIgnoreCase))?.Value ?? defaultValue;
            }

            // Tags match case-insensitively and the first matching entry wins; a missing
            // Description, Author or GroupName becomes an empty string, while a missing Password
            // stays null.
            return new FunctionBlockDocumentation(
                GetPropertyValue("Description", string.Empty),
                GetPropertyValue("Author", string.Empty),
                GetPropertyValue("GroupName", string.Empty),
                GetPropertyValue("Password", null));
        }
    }
}
