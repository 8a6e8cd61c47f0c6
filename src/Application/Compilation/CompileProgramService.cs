/*
 * Compiles all valid units and their dependencies into one program and returns either the compiled
 * networks with a network-number-to-unit-name map, or an error result. The shared network
 * repository is cleared, then filled with one numbered network per top-level function or function
 * block statement. Next, each unit that declares a function block but no function is stored as a
 * located function block. Everything is then handed to the domain CompileUnitsService. The
 * located-block step looks networks up by unit name in that repository, so the networks must be
 * stored first. Exceptions raised inside the try, including duplicate names and missing networks,
 * become an error result instead of propagating.
 */
using StParser;
using Jalmenex.STLanguage.Application.BoundaryObjects;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.SourceModel;
using Jalmenex.STLanguage.SyntaxTree;
using Jalmenex.STLanguage.Backend;
using Jalmenex.STLanguage.Backend.Environments;
using Jalmenex.STLanguage.Properties;
using StParser.Statements;

namespace Jalmenex.STLanguage.Application.Compilation
{
    public class CompileProgramService : ICompileProgramService
    {
        private readonly Domain.IProgramNetworkRepository _programNetworkRepo;
        private readonly IUnitRepository _unitRepository;

        public CompileProgramService(
            Domain.IProgramNetworkRepository programNetworkRepo, IUnitRepository unitRepository)
        {
            _programNetworkRepo = programNetworkRepo;
            _unitRepository = unitRepository;
        }

        public CompileProgramResult Compile(ProgramEnvironment moduleEnviorment,
            INetworkLocatedFunctionRepository networkLocatedFunctionRepo,
            INetworkLocatedFunctionBlockRepository networkLocatedFunctionBlockRepo,
            IVariableArrayRangeRepository variableArrayRangeRepo, IStackLocatedVariableRepository stackLocatedVariableRepo)
        {
            // Names that differ only by case count as duplicates: 'Motor' and 'MOTOR' both group
            // under 'motor', so that group has two items and the method throws.
            void EnforceUniqueTemplateNamesInvariant(IEnumerable<string> unitNames)
            {
                var namesWithCaseIgnore = unitNames.GroupBy(item => item.ToLowerInvariant());
                if (namesWithCaseIgnore.Any(item => item.Count() > 1))
                {
                    throw new ArgumentException(Resources.FunctionBlockWithThisNameAlreadyExists);
                }
            }

            // Clearing runs outside the try, so a failure here propagates to the caller instead of
            // becoming an error result.
            _programNetworkRepo.Clear();

            try
            {
                var compilationUnits = _unitRepository.LoadAllValidUnitsWithDependencies().ToList();

                // ToDictionary throws on a repeated SourceFileId, and the catch below turns that
                // into an error result.
                var unitNameBySourceFileId = compilationUnits.Select(item => (item.SourceFileId, item.Name))
               .ToDictionary(item => item.SourceFileId, item => item.Name);

                foreach (var network in ToProgramNetworks(compilationUnits.SelectMany(item => item.AST.RootNodes)))
                {
                    _programNetworkRepo.Store(network);
                }

                // This check runs after the networks are stored, so a duplicate name returns an
                // error while those networks stay in the repository.
                EnforceUniqueTemplateNamesInvariant(compilationUnits.Select(item => item.Name));


                // Enumerating here runs the deferred lookups in
                // CreateNetworkLocatedFunctionBlocks, so it must follow the network stores above.
                foreach (var functionBlock in CreateNetworkLocatedFunctionBlocks(compilationUnits,
                    _programNetworkRepo))
                {
                    networkLocatedFunctionBlockRepo.Store(functionBlock);
                    variableArrayRangeRepo.StoreByFunctionBlock(functionBlock);
                }


                var compileService = new Domain.Compilation.CompileUnitsService(_programNetworkRepo, networkLocatedFunctionRepo,
                 networkLocatedFunctionBlockRepo, variableArrayRangeRepo, stackLocatedVariableRepo);

                var compiledProgram = compileService.Compile(compilationUnits, moduleEnviorment);

                // Every compiled network's SourceFile must be a key of unitNameBySourceFileId, or a
                // KeyNotFoundException becomes the error result.
                var networkToUnitName = compiledProgram.Networks.ToDictionary(n => n.ProgramNetwork.Number,
                    n => unitNameBySourceFileId[n.SourceFile]);

                return new CompileProgramResult(compiledProgram.Networks, networkToUnitName, compiledProgram);
            }
            catch (Exception ex)
            {
                // The error carries only the exception message.
                return CompileProgramResult.AsError(new ProgramError(0, 0, 0, 0, ex.Message, ""));
            }
        }


        /// <summary>
        /// Numbering starts at 1 and counts only kept statements, because nulls are removed before
        /// the indexed Select. For roots [function A, an unnamed statement, function block B], A
        /// gets network 1 and B gets network 2.
        /// </summary>
        private static IEnumerable<BusyProgramNetwork> ToProgramNetworks(IEnumerable<SyntaxNode> rootNodes)
        {
            return rootNodes.Select(n => n.InnerNode)
                 .OfType<IStatement>()
                 .Select(GetStatementName)
                 .Where(item => item != null)
                 .Select((name, i) => new BusyProgramNetwork(name, new ProgramNetwork(i + 1)));
        }

        /// <summary>
        /// Function and function block names are lowercased, so 'Motor' becomes 'motor'. Any other
        /// statement yields null, which the caller drops.
        /// </summary>
        private static string? GetStatementName(IStatement statement)
        {
            return statement switch
            {
                FunctionStatement fncStatement => fncStatement.Name.ToLowerInvariant(),
                FunctionBlockStatement fbStatement => fbStatement.Name.ToLowerInvariant(),
                _ => null
            };
        }

        /// <summary>
        /// The query is deferred, so the lookups and any exception happen only when the caller
        /// enumerates. A unit whose name has no stored network throws CompilationException, which
        /// Compile turns into an error result.
        /// </summary>
        private static IEnumerable<NetworkLocatedFunctionBlock> CreateNetworkLocatedFunctionBlocks(
            IEnumerable<CompilationUnit> units, IProgramNetworkRepository programNetworkRepo)
        {
            return units
               .Where(item => item.ContainsFunctionBlockDeclarationSymbol() && !item.ContainsFunctionDeclarationSymbol())
               .Select(item =>
               {
                   var network = programNetworkRepo.GetByStatementName(item.Name);
                   if (network == null)
                   {
                       throw new Backend.CompilationException();
                   }

                   return new NetworkLocatedFunctionBlock(network.Value, item.Name, item.SourceFileId);
               });
        }


    }
}
