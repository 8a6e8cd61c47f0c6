/*
 * Describes a declared variable by name, type, scope and description text, and builds one from a
 * parsed declaration. An array declaration gets an ArrayType of its element type and dimensions, a
 * null statement throws ArgumentNullException, and any other declaration takes its type straight
 * from the type statement.
 */
using DomainTemplates;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using StParser.Statements;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.SyntaxTree;

public class Variable : ValueObject<Variable>, IVariable
{
    public string Name { get; }

    public StType Type { get; }

    public VariableScope Scope { get; }

    public string Description { get;  }

    /// <summary>
    /// A null description is stored as an empty string, so Description is never null.
    /// </summary>
    public Variable(string name, StType type, VariableScope scope, string? description = null)
    {
        Name = name;
        Type = type;
        Scope = scope;
        this.Description = description ?? string.Empty;
    }

    // Using DeclarationStatement here instead of FunctionVariableDeclarationStatement allows us to 
    // create a Variable for global variables, function parameters, and function block instance declarations.
    internal static Variable FromDeclarationStatement(DeclarationStatement statement, string name,
        VariableScope scope) =>
        statement switch
        {
            ArrayDeclarationStatement arrayDeclarationStatement => new Variable(name,
                new ArrayType(StType.TryGetDefaultTypes(arrayDeclarationStatement.TypeStatement.Type),
                    arrayDeclarationStatement.Dimensions),
                scope,
                DescriptionFromStatement(statement.DocumentationStatements)),
            null => throw new ArgumentNullException(nameof(statement)),
            _ => new Variable(name,
                StType.TryGetDefaultTypes(statement.TypeStatement.Type),
                scope,
                DescriptionFromStatement(statement.DocumentationStatements))
        };

    /// <summary>
    /// Description is part of equality, so two variables with the same name, type and scope but
    /// different documentation text are not equal.
    /// </summary>
    protected override IEnumerable<object?> GetEqualityAttributes()
    {
        yield return Type;
        yield return Name;
        yield return Scope;
        yield return Description;
    }

    /// <summary>
    /// Flattens the tags of all documentation lines and takes the first whose tag is Description in
    /// any casing, so DESCRIPTION also matches. With no such tag, or a null value, it returns an
    /// empty string.
    /// </summary>
    protected static string? DescriptionFromStatement(IEnumerable<DocumentationLineStatement> documentationLineStatements)
    {
        return
            documentationLineStatements.SelectMany(item => item.DocumentationStatements).FirstOrDefault(item =>
                item.Tag.Equals("Description", StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty;
    }

    public override string ToString() =>
        $"{nameof(Variable)} [{nameof(Variable.Name)}={Name}, {nameof(Variable.Type)}={Type}, {nameof(Variable.Scope)}={Scope}]";
}
