/*
 * Entity snapshot of a compilation unit's declared interface: its id, name, input and output pins
 * and global variables, identified by the unit's source file id.
 */
using DomainTemplates;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Compilation;

    public class ValidDeclaredCompilationUnit : Entity<string>
    {
        /// <summary>
        /// Takes SourceFileId as the unique id and passes on the unit's collections themselves, so
        /// the snapshot shares them with the unit rather than holding copies of their elements.
        /// </summary>
        public static ValidDeclaredCompilationUnit From(CompilationUnit unit)
        {
            return new ValidDeclaredCompilationUnit(
                unit.SourceFileId,
                unit.Inputs,
                unit.Outputs,
                unit.Name,
                unit.GlobalVariables);
        }

        public ValidDeclaredCompilationUnit(
            string uniqueId,
            IReadOnlyCollection<UnitPin> inputs,
            IReadOnlyCollection<UnitPin> outputs,
            string name,
            IReadOnlyCollection<Variable> globalVariables)
        {
            UniqueId = uniqueId;
            Inputs = inputs;
            Outputs = outputs;
            Name = name;
            GlobalVariables = globalVariables;
        }

        public string UniqueId { get; }
        public string Name { get; }
        public IReadOnlyCollection<UnitPin> Inputs { get; }
        public IReadOnlyCollection<UnitPin> Outputs { get; }
        public IReadOnlyCollection<Variable> GlobalVariables { get; }

        /// <summary>
        /// Returns UniqueId as the only attribute handed to the Entity base, whatever the name,
        /// pins or variables hold.
        /// </summary>
        protected override string GetUniqueAttribute()
        {
            return UniqueId;
        }
    }
