/*
 * Builds a compiled-unit model from a parsed syntax tree: the first root node decides whether the
 * unit is a function or a function block, and the program environment supplies its name, input and
 * output pins and variables. The static factories are the entry points; FromTree tolerates an
 * unrecognised root, while the system variants and the private builders throw
 * InvalidOperationException when the root or the environment entry does not match. The unit keeps
 * its own mutable error list, seeded from the tree's errors and later extended or replaced by
 * AddErrors, CheckDeclaration and UpdateErrors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainTemplates;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using Jalmenex.STLanguage.SyntaxTree;
using StParser;
using StParser.Statements;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    using Properties = Jalmenex.STLanguage.Properties.Resources;
    public class CompilationUnit : Entity<string>, ICompilationUnit
    {
        /// <summary>
        /// Own copy of the tree's errors, made with ToList at construction, so adding or clearing
        /// errors here leaves ast.Errors untouched.
        /// </summary>
        private readonly List<ProgramError> _errors;

        public AbstractSyntaxTree AST { get; }
        public ProgramEnvironment Environment { get; }
        public IEnumerable<ISymbol> Symbols { get; }

        public string                         Name            { get; }
        public IReadOnlyCollection<UnitPin>   Inputs          { get; }
        public IReadOnlyCollection<UnitPin>   Outputs         { get; }
        public IReadOnlyCollection<Variable>  GlobalVariables { get; }
        public IEnumerable<ProgramError>      Errors          => this._errors;
        public string                         SourceFileId    { get; }
        public UnitType                       Type            { get; }
        /// <summary>
        /// Within this class only AsSystemFunctionBlock and AsSystemFunction set it to true;
        /// FromTree leaves it false.
        /// </summary>
        public bool                           IsSystem        { get; init; }

        internal CompilationUnit(string sourceFileId,
            AbstractSyntaxTree ast,
            IEnumerable<ISymbol> symbols,
            ProgramEnvironment environment,
            string name,
            IReadOnlyCollection<UnitPin> inputs,
            IReadOnlyCollection<UnitPin> outputs, 
            IReadOnlyCollection<Variable> localVariables,
            UnitType type)
        {
            this.SourceFileId = sourceFileId;
            this.AST          = ast;
            Environment       = environment;
            Name              = name;
            Inputs            = inputs;
            Outputs           = outputs;
            GlobalVariables   = localVariables;
            Type              = type;
            Symbols           = symbols;
            this._errors       = ast.Errors.ToList();
        }

        public static CompilationUnit FromTree(AbstractSyntaxTree ast, IEnumerable<ISymbol> symbols, UnitType type)
        {
            // A tree without its own environment falls back to the global one, where the template
            // or function is then looked up by name.
            ProgramEnvironment env = ast.Environment ?? ProgramEnvironment.Global;

            // Only the first root node decides the kind; an empty tree or any other statement
            // yields a unit named "undefined" with no pins and no variables, and no environment
            // lookup that could throw.
            return ast.RootNodes.Select(n => n.InnerNode).FirstOrDefault() switch
            {
                FunctionStatement        fs   => AsFunction(fs, env, ast, symbols, type),
                FunctionBlockStatement   fbs  => AsFunctionBlock(fbs, env, ast, symbols, type),
                _                             => new CompilationUnit(ast.SourceFileId, ast, symbols, env, "undefined", Array.Empty<UnitPin>(), Array.Empty<UnitPin>(),
                    Array.Empty<Variable>(), type)
            };
        }

        public static CompilationUnit AsSystemFunctionBlock(AbstractSyntaxTree ast, IEnumerable<ISymbol> symbols)
        {
            ProgramEnvironment env = ast.Environment ?? ProgramEnvironment.Global;

            // Unlike FromTree, a root that is not a function block, including an empty tree, is an
            // error rather than an undefined unit.
            if (ast.RootNodes.Select(n => n.InnerNode).FirstOrDefault() is not FunctionBlockStatement fbs)
            {
                throw new InvalidOperationException();
            }
            
            return AsFunctionBlock(fbs, env, ast, symbols, UnitType.FunctionBlock, true);
        }
        
        public static CompilationUnit AsSystemFunction(AbstractSyntaxTree ast, IEnumerable<ISymbol> symbols)
        {
            ProgramEnvironment env = ast.Environment ?? ProgramEnvironment.Global;
            
            if (ast.RootNodes.Select(n => n.InnerNode).FirstOrDefault() is not FunctionStatement fs)
            {
                throw new InvalidOperationException();
            }
            
            return AsFunction(fs, env, ast, symbols, UnitType.Function, true);
        }

        /// <summary>
        /// Appends to the current errors; UpdateErrors replaces them instead.
        /// </summary>
        internal void AddErrors(IEnumerable<ProgramError> errors)
        {
            this._errors.AddRange(errors);
        }

        /// <summary>
        /// Compares names with ordinal, case-sensitive string equality and pins in order, so the
        /// same pins in another order make the signatures differ; types, variables and errors are
        /// not compared.
        /// </summary>
        internal bool AreSignaturesEquivalent(CompilationUnit other)
        {
            return Name == other.Name
                   && Inputs.SequenceEqual(other.Inputs)
                   && Outputs.SequenceEqual(other.Outputs);
        }

        public bool ContainsFunctionDeclarationSymbol()
        {
            return Symbols.Any(item => item is FunctionDeclarationSymbol);
        }
        
        public bool ContainsFunctionBlockDeclarationSymbol()
        {
            return Symbols.Any(item => item is FunctionBlockDeclarationSymbol);
        }
        
        /// <summary>
        /// Reports a declaration of the wrong kind: a Function unit whose symbols include a
        /// function block declaration, or a FunctionBlock unit with a function declaration, gets
        /// one error at the first such symbol. Each call can add that error again, and the symbol
        /// must be an ICodeElement for the cast to succeed.
        /// </summary>
        public void CheckDeclaration()
        {
            switch (Type)
            {
                case UnitType.Function:
                {
                    ISymbol fbDecl = Symbols.FirstOrDefault(item => item is FunctionBlockDeclarationSymbol);
                    if (fbDecl != null)
                        this._errors.Add(new ProgramError((ICodeElement)fbDecl, Properties.FunctionExpected, SourceFileId));

                    break;
                }
                case UnitType.FunctionBlock:
                {
                    ISymbol funDecl = Symbols.FirstOrDefault(item => item is FunctionDeclarationSymbol);
                    if (funDecl != null)
                        this._errors.Add(new ProgramError((ICodeElement)funDecl, Properties.FunctionBlockExpected, SourceFileId));

                    break;
                }
                // Any other UnitType value throws NotSupportedException.
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Replaces all current errors, including those copied from the tree, with the given ones.
        /// </summary>
        public void UpdateErrors(IEnumerable<ProgramError> errors)
        {
            this._errors.Clear();
            this._errors.AddRange(errors);
        }

        /// <summary>
        /// Supplies the source file id as the entity's unique attribute.
        /// </summary>
        protected override string GetUniqueAttribute()
        {
            return SourceFileId;
        }

        /// <summary>
        /// Pins and variables come from the environment's function block template named after the
        /// statement, not from the statement itself; a missing template throws
        /// InvalidOperationException. Each template input and output variable becomes one pin
        /// carrying its type, name and description.
        /// </summary>
        private static CompilationUnit AsFunctionBlock(FunctionBlockStatement fbs, ProgramEnvironment env, AbstractSyntaxTree ast, IEnumerable<ISymbol> symbols, UnitType unitType, bool isSystem = false)
        {
            var fbTemplate = env.GetFunctionBlockTemplate(fbs.Name);
            if (fbTemplate == null)
                throw new InvalidOperationException();

            var inputPins       = fbTemplate.InputVariables.Select(v => new UnitPin(v.Type, v.Name, v.Description)).ToArray();
            var outputPins      = fbTemplate.OutputVariables.Select(v => new UnitPin(v.Type, v.Name, v.Description)).ToArray();
            var globalVariables = fbTemplate.GetAllGlobalVariables().ToArray();

            return new CompilationUnit(ast.SourceFileId, ast, symbols, env, fbs.Name, inputPins, outputPins, globalVariables, unitType)
            {
                IsSystem = isSystem
            };
        }

        /// <summary>
        /// A function gets one pin per argument and exactly one output pin, named after the
        /// function, typed with its return type and without description; the function's Locals fill
        /// GlobalVariables, and a missing function throws InvalidOperationException.
        /// </summary>
        private static CompilationUnit AsFunction(FunctionStatement fs, ProgramEnvironment env, AbstractSyntaxTree ast, IEnumerable<ISymbol> symbols, UnitType unitType, bool isSystem = false)
        {
            var function = env.GetFunction(fs.Name);
            if (function == null)
                throw new InvalidOperationException();

            var inputPins       = function.Arguments.Select(v => new UnitPin(v.Type, v.Name, v.Description)).ToArray();
            var outputPins      = new[] { new UnitPin(function.Type, function.Name, null) };

            return new CompilationUnit(ast.SourceFileId, ast, symbols, env, fs.Name, inputPins, outputPins, function.Locals, unitType)
            {
                IsSystem = isSystem
            };
        }
    }
}
