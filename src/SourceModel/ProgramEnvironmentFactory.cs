/*
 * Builds ProgramEnvironment scopes from parsed ST declarations: a single function, a function
 * block or a whole program. Each builder gathers the declared variables and drops duplicate names,
 * ignoring case. It then hands them, with any functions, to a new environment linked to a parent.
 * The function and function-block builders also register the new callable in that parent, so the
 * parent must be built first. Function signatures get a resolved StType and documentation read
 * from doc-comment tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StParser.Statements;
using StParser.Types;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.Documentation;
using Jalmenex.STLanguage.Domain.SyntaxTree;

namespace Jalmenex.STLanguage.SourceModel;

public class ProgramEnvironmentFactory
{
    /// <summary>
    /// Treats variables as equal when their names match ignoring case, so Distinct keeps only the
    /// first of "Count" and "COUNT". The hash uses the lowercased name so it agrees with Equals.
    /// </summary>
    private class VariableComparer : IEqualityComparer<Variable>
    {
        public bool Equals(Variable? x, Variable? y)
        {
            return string.Equals(x?.Name, y?.Name, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(Variable obj)
        {
            return obj.Name.ToLower().GetHashCode();
        }
    }

    /// <summary>
    /// Same case-insensitive name rule as VariableComparer, used to drop duplicate functions.
    /// </summary>
    private class FunctionComparer : IEqualityComparer<IFunction>
    {
        public bool Equals(IFunction? x, IFunction? y)
        {
            return string.Equals(x?.Name, y?.Name, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(IFunction obj)
        {
            return obj.Name.ToLower().GetHashCode();
        }
    }

    public static ProgramEnvironment FromFunction(FunctionStatement functionStatement, ProgramEnvironment parent, SyntaxTree.AbstractSyntaxTree ast)
    {
        // Input variables get Public scope, while locals are built as LocalVariable.
        var args = SelectVariables(functionStatement.InputVariables.Variables, VariableScope.Public).ToArray();
        var locals = SelectLocalVariables(functionStatement.LocalVariables.Variables).ToArray();
        var docs = DocumentationFromStatements(functionStatement.DocumentationStatements);
        
        var function = new Function(
            functionStatement.Name,
            SelectType(functionStatement.Type),
            args,
            locals,
            false,
            docs);

        // Adds a variable named after the function (its name without namespace) that is tied to
        // the function.
        var returnVariable = new FunctionReturnVariable(function.GetNameWithoutNamespace(), function);
        
        // Order matters because Distinct keeps the first match. A local named like an argument
        // hides that argument, and any local or argument named like the function hides the return
        // variable.
        var variables =
            Extensions.Append(
                    locals.Concat(args),
                    returnVariable)
                .Distinct(new VariableComparer());

        // A null parent is tolerated here, and the function is then just not registered anywhere.
        parent?.AddFunctionToScope(function);

        // The new environment lists only this one function. IsSystemCurrentUnit is null when the
        // tree has no environment.
        return new ProgramEnvironment(variables, parent, new[] { function }, null, ast.SourceFileId)
        {
            IsSystemCurrentUnit = ast.Environment?.IsSystemCurrentUnit
        };
    }

    public static ProgramEnvironment FromFunctionBlock(FunctionBlockTemplate functionBlock, ProgramEnvironment parent, SyntaxTree.AbstractSyntaxTree ast)
    {
        // Order is inputs, locals, outputs, then block instances, and the first variable with a
        // given name wins.
        var variables =
            functionBlock.InputVariables.Cast<Variable>()
                .Concat(functionBlock.LocalVariables)
                .Concat(functionBlock.OutputVariables)
                .Concat(functionBlock.FunctionBlockInstances)
                .Distinct(new VariableComparer());

        // The parent is dereferenced directly, so it must not be null here.
        parent.AddFunctionBlockToScope(functionBlock);

        return new ProgramEnvironment(variables, parent, null, null, ast.SourceFileId)
        {
            IsSystemCurrentUnit = ast.Environment?.IsSystemCurrentUnit
        };
    }

    public static ProgramEnvironment FromProgram(
        ProgramStatement program,
        ProgramEnvironment moduleEnvironment)
    {
        // Builds a Function for each function nested in the program; among same-named functions
        // only the first is kept.
        var functions = program.Children
            .OfType<FunctionStatement>()
            .Select(f => new Function(
                f.Name,
                SelectType(f.Type),
                SelectArgs(f).ToArray(),
                SelectLocals(f).ToArray(),
                false,
                DocumentationFromStatements(f.DocumentationStatements)))
            .Distinct(new FunctionComparer());

        // Variables declared directly in the program get Local scope.
        var variables = program.Children.OfType<VariableStatement>()
            .SelectMany(v => SelectVariables(v.Variables, VariableScope.Local))
            .Distinct(new VariableComparer());

        // The functions are passed as a lazy query, and no source file id is given.
        return new ProgramEnvironment(variables, moduleEnvironment, functions, null, null);
    }

    private static IEnumerable<Variable> SelectArgs(FunctionStatement f) =>
        SelectVariables(f.InputVariables.Variables, VariableScope.Public);

    private static IEnumerable<LocalVariable> SelectLocals(FunctionStatement f) =>
        SelectLocalVariables(f.LocalVariables.Variables);

    /// <summary>
    /// Yields one variable per declared name, so "a, b : INT" gives two variables built from the
    /// same declaration.
    /// </summary>
    private static IEnumerable<Variable> SelectVariables(IEnumerable<DeclarationStatement> vars,
            VariableScope scope) =>
        vars.SelectMany(item =>
            item.Variables.Select(v => Variable.FromDeclarationStatement(item, v.Name, scope)));

    private static IEnumerable<LocalVariable> SelectLocalVariables(IEnumerable<DeclarationStatement> vars) =>
        vars.SelectMany(item =>
            item.Variables.Select(v => LocalVariable.FromDeclarationStatement(item, v.Name)));

    /// <summary>
    /// An array type resolves its element type and keeps its dimensions. A missing type statement
    /// becomes StType.Undefined.
    /// </summary>
    private static StType SelectType(TypeStatement typeStatement)
    {
        StType type;

        if (typeStatement is ArrayTypeStatement arrayType)
        {
            type = new ArrayType(StType.TryGetDefaultTypes(arrayType.Type), arrayType.Dimensions);
        }
        else if (typeStatement != null)
        {
            type = StType.TryGetDefaultTypes(typeStatement.Type);
        }
        else
        {
            type = StType.Undefined;
        }

        return type;
    }

    /// <summary>
    /// Doc tags from all documentation lines are merged, and for each property the first tag whose
    /// name matches ignoring case wins. A missing tag yields an empty string, except Password,
    /// which yields null.
    /// </summary>
    private static FunctionDocumentation DocumentationFromStatements(IEnumerable<DocumentationLineStatement> documentations)
    {
        var documentationStatements =
            documentations.SelectMany(item => item.DocumentationStatements).ToList();

        string? GetPropertyValue(string propertyName, string? defaultValue)
        {
            return documentationStatements?
                       .FirstOrDefault(item => item.Tag.Equals(
                                                   propertyName,
                                                   StringComparison.OrdinalIgnoreCase))
                       ?.Value ??
                   defaultValue;
        }

        var description = GetPropertyValue("Description", string.Empty);
        var author = GetPropertyValue("Author", string.Empty);
        var groupName = GetPropertyValue("GroupName", string.Empty);
        var outputDescription = GetPropertyValue("OutputDescription", string.Empty);
        var password = GetPropertyValue("Password", null);

        return new FunctionDocumentation(description, author, groupName, outputDescription, password);
    }
}
