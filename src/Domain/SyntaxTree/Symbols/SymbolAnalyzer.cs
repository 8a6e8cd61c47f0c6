/*
 * Walks a parsed syntax tree and turns each node into zero or more symbols, each pairing a name
 * and its resolved type with a source position and a file id. SelectSymbolsFromTree visits nodes
 * depth first, parent before children, and SelectSymbols dispatches on the node's inner element to
 * one From overload. Every lookup goes through a single ProgramEnvironment. Where a name is
 * unknown, declarations and plain references fall back to an undefined placeholder, while
 * function-block member and dotted-access symbols are simply left out. Results are lazy iterators,
 * so nothing is resolved until the caller enumerates them.
 */
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.Documentation;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using Jalmenex.STLanguage.SyntaxTree;
using StParser;
using StParser.Assignment;
using StParser.Expressions;
using StParser.Statements;
using StParser.Types;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Domain.SyntaxTree.Symbols
{
    public class SymbolAnalyzer : ISymbolAnalyzer
    {
        /// <summary>
        /// Uses the tree's own environment, or the global one when the tree has none; that one
        /// environment resolves names for every node under every root.
        /// </summary>
        public IEnumerable<ISymbol> SelectSymbolsFromTree(AbstractSyntaxTree tree)
        {
            var environment = tree.Environment ?? ProgramEnvironment.Global;
            return tree.RootNodes
                .SelectMany(n => SelectSymbolsFromNode(n, environment));
        }

        /// <summary>
        /// Yields the node's own symbols before recursing into its children, so the output follows
        /// source nesting in pre-order. Each level is a lazy yield, so a deep tree is only walked
        /// as far as the caller enumerates.
        /// </summary>
        private static IEnumerable<ISymbol> SelectSymbolsFromNode(SyntaxNode node, ProgramEnvironment environment)
        {
            var symbols = SelectSymbols(node, environment);
            foreach (var symbol in symbols)
            {
                yield return symbol;
            }
            var childSymbols = node.Children.SelectMany(n => SelectSymbolsFromNode(n, environment));
            foreach (var symbol in childSymbols)
            {
                yield return symbol;
            }
        }

        private static IEnumerable<ISymbol> SelectSymbols(SyntaxNode node, ProgramEnvironment environment)
        {
            // Arms are tried from top to bottom and the first match wins, so their order matters.
            // The guarded function-block and dotted-access assignment arms must stay above the
            // unguarded AssignmentStatement arms, which would otherwise catch the same statements.
            // Any node that matches no arm yields no symbols.
            return node.InnerNode switch
            {
                VariableExpression { } v when !(IsPartOfAssignment_WithFbDescriptor(v, node)) => From(v, v.Name, environment),
                AssignmentStatement { Target: IFunctionBlockAccessAssignmentTarget { } fba } statement 
                    when IsFbAssignment(statement, node) => From(fba, statement, environment),
                AssignmentStatement { Target: IFunctionBlockAccessAssignmentTarget { } fba} statement => From(statement, fba, environment, statement.Offset, statement.Column),
                AssignmentStatement statement when IsVariableAssignment(statement, node) =>
                    From(statement, (IVariableAccessByDotExpression)statement.Expression, environment),
                AssignmentStatement { Expression: IVariableAccessByDotExpression accessByDotExpression } statement =>
                    From(accessByDotExpression, statement, environment),
                AssignmentStatement { Expression: InvalidAccessByDotExpression invalid } statement => From(statement, invalid, environment),
                AssignmentStatement { } statement => From(statement, environment),
                VariableInDeclarationStatement vds => From(vds, environment),
                TypeStatement ts => From(ts, environment),
                FunctionInvocationExpression fi => From(fi, environment),
                FunctionStatement fs => From(fs, environment),
                FunctionBlockStatement fbs => From(fbs, environment),
                IdentifierInvocationStatement iis => From(iis, environment),
                InvalidAssignmentByDotStatement ias => From(ias, environment),
                _ => Enumerable.Empty<ISymbol>()
            };
        }

        /// <summary>
        /// Reports a type reference only when the type names a known function-block template; other
        /// type names produce nothing.
        /// </summary>
        private static IEnumerable<ISymbol> From(TypeStatement typeStatement, ProgramEnvironment environment)
        {
            var fbTemplate = environment.GetFunctionBlockTemplate(typeStatement.Type);
            if (fbTemplate != null)
                yield return new FunctionBlockInstanceTypeSymbol(typeStatement.Type, typeStatement, environment.SourceFileId);
        }

        /// <summary>
        /// An undeclared name gets an undefined-type local placeholder, so each declaration still
        /// yields exactly one symbol.
        /// </summary>
        private static IEnumerable<VariableDeclarationSymbol> From(VariableInDeclarationStatement declarationStatement, ProgramEnvironment environment)
        {
            var variable = environment.GetVariable(declarationStatement.Name) ?? new Variable(declarationStatement.Name, StType.Undefined, VariableScope.Local, null);
            yield return new VariableDeclarationSymbol(variable, declarationStatement, environment.SourceFileId);
        }

        /// <summary>
        /// Covers the assignment's target: the symbol starts at the statement offset and spans the
        /// length of the resolved variable's name. An assignment to a function's return variable is
        /// wrapped so that the symbol also carries the function name.
        /// </summary>
        private static IEnumerable<ISymbol> From(AssignmentStatement variableStatement, ProgramEnvironment environment)
        {
            var variable = environment.GetVariable(variableStatement.Target.Identifier) ?? new Variable(variableStatement.Target.Identifier, StType.Undefined, VariableScope.Local, null);
            var nameLength = variable.Name.Length;
            var variableSymbol = new VariableSymbol(variable.Name, variable.Type, variableStatement.Offset, nameLength, variableStatement.Line, variableStatement.Column, environment.SourceFileId);
            ISymbol symbol = variable switch
            {
                FunctionReturnVariable frv => new FunctionReturnVariableSymbol(variableSymbol, frv.Function.Name),
                _ => variableSymbol
            };
            yield return symbol;
        }

        /// <summary>
        /// Used when the function-block target is the first identifier at its level. Yields the
        /// instance symbol at the statement start. If the target carries an expression, it then
        /// yields the input-variable symbol at that first expression's offset and column.
        /// </summary>
        private static IEnumerable<VariableSymbol> From(IFunctionBlockAccessAssignmentTarget fbAssignmentTarget, AssignmentStatement assignmentStatement, ProgramEnvironment environment)
        {
            var firstExpression = fbAssignmentTarget.Expressions.FirstOrDefault();
            return firstExpression == null
                ? FromFbInstance(assignmentStatement, fbAssignmentTarget, environment)
                : FromFbInstance(assignmentStatement, fbAssignmentTarget, environment).Concat(From(assignmentStatement, fbAssignmentTarget, environment, firstExpression.Offset, firstExpression.Column));
        }

        /// <summary>
        /// For assignments whose right side is a dotted access and that are first at their level:
        /// yields the target symbol, then the instance before the dot, then the output member after
        /// it.
        /// </summary>
        private static IEnumerable<ISymbol> From(AssignmentStatement assignmentStatement, IVariableAccessByDotExpression expression, ProgramEnvironment environment)
        {
            return From(assignmentStatement, environment)
                .Concat(FromFbInstance(expression, environment))
                .Concat(FromVariable(expression, environment));
        }

        private static IEnumerable<VariableSymbol> FromVariable(IVariableAccessByDotExpression expression, ProgramEnvironment environment)
        {
            // Each lookup can fail: an unknown instance, a type with no template, or no output
            // with that name (compared case-insensitively). On any failure nothing is yielded.
            var variableTypeName = environment.GetVariable(expression.IdentifierNameBeforeDot)?.Type.Name;
            if (variableTypeName == null)
                yield break;
            var template = environment.GetFunctionBlockTemplate(variableTypeName);
            if (template == null)
                yield break;
            var templateVariable = template.OutputVariables.FirstOrDefault(item => item.Name.Equals(expression.VariableName, System.StringComparison.OrdinalIgnoreCase));
            if (templateVariable == null)
                yield break;
            // Places the symbol over the member at the end of the expression. For an expression at
            // offset 40 of length 7 with member "Q", the offset is 40 + 7 - 1 = 46, and the column
            // shifts the same way.
            var symbolOffset = expression.Offset + expression.Length - templateVariable.Name.Length;
            var symbolColumn = expression.Column + expression.Length - templateVariable.Name.Length;
            yield return new FunctionBlockInvocationVariableSymbol(templateVariable.Name, templateVariable.Type, symbolOffset, templateVariable.Name.Length, 
                expression.Line, symbolColumn, environment.SourceFileId, template.SourceFileId);
        }

        /// <summary>
        /// Marks the instance name before the dot, starting at the expression's own offset and
        /// spanning the instance's name length; an unknown name yields nothing.
        /// </summary>
        private static IEnumerable<VariableSymbol> FromFbInstance(IVariableAccessByDotExpression expression, ProgramEnvironment environment)
        {
            var variable = environment.GetVariable(expression.IdentifierNameBeforeDot);
            if (variable == null)
                yield break;

            yield return new VariableSymbol(variable.Name, variable.Type, expression.Offset, variable.Name.Length, expression.Line, expression.Column, environment.SourceFileId);
        }

        /// <summary>
        /// Same instance symbol as above, but placed at the start of the assignment statement,
        /// where the function-block target begins.
        /// </summary>
        private static IEnumerable<VariableSymbol> FromFbInstance(AssignmentStatement assignmentStatement, IFunctionBlockAccessAssignmentTarget fbAssignmentTarget, ProgramEnvironment environment)
        {
            var variable = environment.GetVariable(fbAssignmentTarget.IdentifierNameBeforeDot);
            if (variable == null)
                yield break;

            yield return new VariableSymbol(variable.Name, variable.Type, assignmentStatement.Offset, variable.Name.Length, assignmentStatement.Line, assignmentStatement.Column, environment.SourceFileId);
        }

        /// <summary>
        /// Resolves the input variable named by the assignment target through the template of the
        /// instance's type, and the caller chooses where the symbol sits. The unguarded
        /// function-block arm passes the statement start and emits no instance symbol, because an
        /// enclosing IdentifierInvocationStatement sibling yields that name itself.
        /// </summary>
        private static IEnumerable<VariableSymbol> From(AssignmentStatement assignmentStatement, IFunctionBlockAccessAssignmentTarget fbAssignmentTarget, ProgramEnvironment environment, int symbolOffset, int symbolColumn)
        {
            var variableTypeName = environment.GetVariable(fbAssignmentTarget.IdentifierNameBeforeDot)?.Type.Name;
            if (variableTypeName == null)
                yield break;
            var template = environment.GetFunctionBlockTemplate(variableTypeName);
            if (template == null)
                yield break;

            var templateVariable = template.InputVariables.FirstOrDefault(item => item.Name.Equals(fbAssignmentTarget.Identifier, System.StringComparison.OrdinalIgnoreCase));
            if (templateVariable == null)
                yield break;

            yield return new FunctionBlockInvocationVariableSymbol(templateVariable.Name, templateVariable.Type, symbolOffset, templateVariable.Name.Length,
                assignmentStatement.Line, symbolColumn, environment.SourceFileId, template.SourceFileId);
        }

        /// <summary>
        /// Position and length come from the expression element itself. Unknown names become
        /// undefined locals, and return variables are wrapped with their function name, as in the
        /// target case.
        /// </summary>
        private static IEnumerable<ISymbol> From(VariableExpression expression, string name, ProgramEnvironment environment)
        {
            var variable = environment.GetVariable(name) ?? new Variable(name, StType.Undefined, VariableScope.Local, null);
            var variableSymbol = new VariableSymbol(variable.Name, variable.Type, expression, environment.SourceFileId);
            ISymbol symbol = variable switch
            {
                FunctionReturnVariable frv => new FunctionReturnVariableSymbol(variableSymbol, frv.Function.Name),
                _ => variableSymbol
            };
            yield return symbol;
        }

        /// <summary>
        /// An unknown function becomes a placeholder with an undefined return type, no parameters
        /// or locals and empty documentation, so every call site still yields a symbol.
        /// </summary>
        private static IEnumerable<FunctionInvocationSymbol> From(FunctionInvocationExpression fi, ProgramEnvironment environment)
        {
            var function = environment.GetFunction(fi.Name) ?? new Function(fi.Name, StType.Undefined, System.Array.Empty<Variable>(), System.Array.Empty<LocalVariable>(), false, FunctionDocumentation.Empty);
            yield return new FunctionInvocationSymbol(function, fi, environment.SourceFileId);
        }

        /// <summary>
        /// Uses the same placeholder for an unknown function, with the symbol placed on the
        /// declaration's name position.
        /// </summary>
        private static IEnumerable<FunctionDeclarationSymbol> From(FunctionStatement fs, ProgramEnvironment environment)
        {
            var function = environment.GetFunction(fs.Name) ?? new Function(fs.Name, StType.Undefined, System.Array.Empty<Variable>(), System.Array.Empty<LocalVariable>(), false, FunctionDocumentation.Empty);
            yield return new FunctionDeclarationSymbol(function, fs.NamePosition, environment.SourceFileId);
        }

        /// <summary>
        /// An unresolved function-block declaration gets an empty template owned by the current
        /// source file, so the declaration always yields a symbol.
        /// </summary>
        private static IEnumerable<FunctionBlockDeclarationSymbol> From(FunctionBlockStatement fbs, ProgramEnvironment environment)
        {
            var template = environment.GetFunctionBlockTemplate(fbs.Name)
                ?? new FunctionBlockTemplate(fbs.Name, System.Array.Empty<FunctionBlockTemplateVariable>(), System.Array.Empty<FunctionBlockTemplateVariable>(),
                System.Array.Empty<FunctionBlockTemplateVariable>(), System.Array.Empty<VariableAsFunctionBlockInstance>(), environment.SourceFileId, FunctionBlockDocumentation.AsEmpty());
            yield return new FunctionBlockDeclarationSymbol(template, fbs.NamePosition, environment.SourceFileId);
        }

        /// <summary>
        /// The length comes from the name as written in the statement, while the name and type come
        /// from the environment or an undefined placeholder.
        /// </summary>
        private static IEnumerable<ISymbol> From(IdentifierInvocationStatement iis, ProgramEnvironment environment)
        {
            var variable = environment.GetVariable(iis.Name) ?? new Variable(iis.Name, StType.Undefined, VariableScope.Local, null);
            var nameLength = iis.Name.Length;
            yield return new VariableSymbol(variable.Name, variable.Type, iis.Offset, nameLength, iis.Line, iis.Column, environment.SourceFileId);
        }

        /// <summary>
        /// Unlike plain references, an unknown name here yields nothing rather than a placeholder.
        /// </summary>
        private static IEnumerable<ISymbol> From(InvalidAssignmentByDotStatement ias, ProgramEnvironment environment)
        {
            var variable = environment.GetVariable(ias.Name);
            if (variable == null)
                yield break;
            yield return new VariableSymbol(variable.Name, variable.Type, ias.Offset, variable.Name.Length, ias.Line, ias.Column, environment.SourceFileId);
        }

        /// <summary>
        /// Reached for dotted-access assignments that the first-at-level arm does not handle. A
        /// missing target variable ends the sequence before the output member is tried, and each
        /// later failed lookup simply stops it.
        /// </summary>
        private static IEnumerable<ISymbol> From(IVariableAccessByDotExpression accessByDotExpression, AssignmentStatement assignmentStatement, ProgramEnvironment environment)
        {
            var variable = environment.GetVariable(assignmentStatement.Target.Identifier);
            if (variable == null)
                yield break;
            // Puts the target symbol at the end of the statement: offset 100, length 12 and name
            // "out" give 100 + 12 - 3 = 109.
            var symbolOffset = assignmentStatement.Offset + assignmentStatement.Length - variable.Name.Length;
            var symbolColumn = assignmentStatement.Column + assignmentStatement.Length - variable.Name.Length;
            yield return new VariableSymbol(variable.Name, variable.Type, symbolOffset, variable.Name.Length, assignmentStatement.Line, symbolColumn, environment.SourceFileId);

            var variableTypeName = environment.GetVariable(accessByDotExpression.IdentifierNameBeforeDot)?.Type.Name;
            if (variableTypeName == null)
                yield break;
            var template = environment.GetFunctionBlockTemplate(variableTypeName);
            if (template == null)
                yield break;
            var templateVariable = template.OutputVariables.FirstOrDefault(item => item.Name.Equals(accessByDotExpression.VariableName, System.StringComparison.OrdinalIgnoreCase));
            if (templateVariable == null)
                yield break;
            // Here the position is taken from the whole dotted expression element.
            yield return new FunctionBlockInvocationVariableSymbol(templateVariable.Name, templateVariable.Type, accessByDotExpression, environment.SourceFileId, template.SourceFileId);
        }

        /// <summary>
        /// Yields the target symbol first, then the instance named in the malformed dotted
        /// expression if that name resolves.
        /// </summary>
        private static IEnumerable<ISymbol> From(AssignmentStatement assignmentStatement, InvalidAccessByDotExpression invalidAccessByDotExpression, ProgramEnvironment environment)
        {
            return From(assignmentStatement, environment).Concat(From(invalidAccessByDotExpression, environment));
        }

        private static IEnumerable<ISymbol> From(InvalidAccessByDotExpression expression, ProgramEnvironment environment)
        {
            var variable = environment.GetVariable(expression.Name);
            if (variable == null)
                yield break;
            yield return new VariableSymbol(variable.Name, variable.Type, expression.Offset, variable.Name.Length, expression.Line, expression.Column, environment.SourceFileId);
        }

        /// <summary>
        /// True only when the parent node is an assignment with a function-block target whose
        /// single expression is this very expression. SelectSymbols then yields nothing for it,
        /// leaving that position to the assignment arms.
        /// </summary>
        private static bool IsPartOfAssignment_WithFbDescriptor(VariableExpression v, SyntaxNode node)
        {
            if (node.Parent?.InnerNode is not AssignmentStatement assignment)
                return false;

            if (assignment.Target is not IFunctionBlockAccessAssignmentTarget fbTarget)
                return false;

            return fbTarget.Expressions.Single().Equals(v);
        }

        /// <summary>
        /// True for a function-block target that is not nested inside an invocation sibling.
        /// </summary>
        private static bool IsFbAssignment(AssignmentStatement statement, SyntaxNode node)
        {
            return statement.Target is IFunctionBlockAccessAssignmentTarget && IsFirstIdentifier_InLevel(statement, node);
        }

        /// <summary>
        /// True when the right side is an identifier dotted access and the statement is not nested
        /// inside an invocation sibling.
        /// </summary>
        private static bool IsVariableAssignment(AssignmentStatement statement, SyntaxNode node)
        {
            return statement.Expression is IdentifierVariableAccessByDotExpression && IsFirstIdentifier_InLevel(statement, node);
        }

        /// <summary>
        /// True when there is no parent, no IdentifierInvocationStatement sibling, or no such
        /// sibling that strictly encloses the statement's range.
        /// </summary>
        private static bool IsFirstIdentifier_InLevel(AssignmentStatement statement, SyntaxNode node)
        {
            var others = node.Parent?.Children.Where(child => child.InnerNode is IdentifierInvocationStatement).ToList();
            if (others == null) return true;
            if (!others.Any()) return true;
            // The test is strict on both ends. A sibling at offset 10 of length 20 encloses a
            // statement at 15 of length 5 (end 20 < 30), but not one starting at 10.
            var isEnclosedBySibling = others.Aggregate(false, (current, syntaxNode) => current || syntaxNode.InnerNode.Offset < statement.Offset && statement.Offset + statement.Length < syntaxNode.InnerNode.Offset + syntaxNode.InnerNode.Length);
            return !isEnclosedBySibling;
        }
    }
}
