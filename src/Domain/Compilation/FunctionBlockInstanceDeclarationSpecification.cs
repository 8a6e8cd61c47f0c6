/*
 * Treats a declaration as a function block instance when its declared type name resolves to a
 * function block template in the environment supplied at construction.
 */
namespace Jalmenex.STLanguage.Domain.Compilation
{
    using DomainTemplates;
    using StParser.Statements;

    internal class FunctionBlockInstanceDeclarationSpecification : ISpecification<DeclarationStatement>
    {
        private readonly ProgramEnvironment _environment;

        public FunctionBlockInstanceDeclarationSpecification(ProgramEnvironment environment) => 
            _environment = environment;

        public bool IsSatisfied(DeclarationStatement statement) => 
            _environment.GetFunctionBlockTemplate(statement.TypeStatement.Type) != null;

    }
}
