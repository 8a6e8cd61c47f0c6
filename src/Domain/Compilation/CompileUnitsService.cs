/*
 * Turns a set of compilation units into compiled program code, one network for each unit. Compile
 * builds one CompileRootStatementToNetworkService from the module environment and the five
 * repositories. It then takes the single function or function block statement out of each unit's
 * root nodes and compiles it with that unit's own environment and source file id. Only after every
 * unit is compiled does it compute a stack size for each network, checking it against the whole
 * compiled list, and wrap the result in a PCodeNetwork.
 */
namespace Jalmenex.STLanguage.Domain.Compilation
{
    using Backend;
    using DomainTemplates;
    using Operations;
    using StParser.Statements;
    using StParser.Types;
    using Jalmenex.STLanguage.SyntaxTree;
    using SourceModel;
    using Properties;
    using System;
    using System.Linq;
    using System.Collections.Generic;

    /// <summary>
    /// Service for compiling <see cref="ICompilationUnit"/>s into <see cref="CompiledProgramCode"/>.
    /// </summary>
    public class CompileUnitsService
    {
        /// <summary>
        /// The repositories are held only so they can be handed on: all five go to the root
        /// statement compiler, and the program network repository is also passed to each compile
        /// call and to the stack size calculation.
        /// </summary>
        private readonly IProgramNetworkRepository _programNetworkRepo;
        private readonly INetworkLocatedFunctionRepository _networkLocatedFunctionRepo;
        private readonly INetworkLocatedFunctionBlockRepository _networkLocatedFunctionBlockRepo;
        private readonly IVariableArrayRangeRepository _variableArrayRangeRepo;
        private readonly IStackLocatedVariableRepository _stackLocatedVariableRepo;

        internal CompileUnitsService(
            IProgramNetworkRepository programNetworkRepo,
            INetworkLocatedFunctionRepository networkLocatedFunctionRepo,
            INetworkLocatedFunctionBlockRepository networkLocatedFunctionBlockRepo,
            IVariableArrayRangeRepository variableArrayRangeRepo,
            IStackLocatedVariableRepository stackLocatedVariableRepo 
            )
        {
            _programNetworkRepo = programNetworkRepo;
            _networkLocatedFunctionRepo = networkLocatedFunctionRepo;
            _networkLocatedFunctionBlockRepo = networkLocatedFunctionBlockRepo;
            _variableArrayRangeRepo = variableArrayRangeRepo;
            _stackLocatedVariableRepo = stackLocatedVariableRepo;
        }

        /// <summary>
        /// Compiles a collection of root statements into <see cref="CompiledProgramCode"/>.
        /// Compiles only functions and function blocks and assumes the code passed is syntactically valid, but can be not meaningful.
        /// </summary>
        public CompiledProgramCode Compile(IEnumerable<ICompilationUnit> units, ProgramEnvironment moduleEnvironment)
        {
            // A new root statement compiler is created on each Compile call. It is bound to
            // moduleEnvironment, while each unit's own Environment is passed separately for each
            // statement.
            var compileRootStatementToNetwork = new CompileRootStatementToNetworkService(moduleEnvironment, _programNetworkRepo, _networkLocatedFunctionRepo,
                                                                                            _networkLocatedFunctionBlockRepo, _variableArrayRangeRepo, _stackLocatedVariableRepo);
            var calculateStack = new CalculateStackSizeService();

            // ToList forces every unit to compile before any stack size is computed, which matters
            // because each size is calculated against the full compiledNetworks list. The default
            // arm is not reached through GetFunctionOrFunctionBlockStatement, since that helper
            // returns only the two handled statement kinds or throws.
            var compiledNetworks = (from item in (from u in units select (Statement: GetFunctionOrFunctionBlockStatement(u.AST.RootNodes), u.Environment, u.SourceFileId))
                select item.Statement switch 
                {
                    FunctionStatement stm => compileRootStatementToNetwork.CompileFunction(stm, _programNetworkRepo, 
                        item.Environment, item.SourceFileId),
                    FunctionBlockStatement stm => compileRootStatementToNetwork.CompileFunctionBlock(stm, _programNetworkRepo, 
                        item.Environment, item.SourceFileId),
                    _ => throw new NotSupportedException(),
                }).ToList();

            // The CompiledProgramCode receives a deferred query, so each network's stack size is
            // calculated when the query is enumerated, not here.
            return new CompiledProgramCode(from n in compiledNetworks
                                        let stackSize = calculateStack.CalculateStackSizeByIndependentNetworks(compiledNetworks, n.ProgramNetwork, _programNetworkRepo)
                                        select new PCodeNetwork(n.ProgramNetwork, n.Operations, stackSize, n.SourceFile));
        }

        /// <summary>
        /// Exactly one root node must be a function or function block. If none is, SingleOrDefault
        /// yields null and a CompilationException is thrown. If two are, SingleOrDefault itself
        /// throws InvalidOperationException. Cast throws InvalidCastException if any inner node is
        /// not an IStatement.
        /// </summary>
        private static IStatement GetFunctionOrFunctionBlockStatement(IEnumerable<SyntaxNode> syntaxNodes) =>
            
            syntaxNodes.Select(n => n.InnerNode).Cast<IStatement>().SingleOrDefault(item =>
                item is FunctionStatement || item is FunctionBlockStatement) 
                ??
                    throw new CompilationException(Resources.CompilerError_OnlyFunctionsSupportedForCompilation);
    }
}
