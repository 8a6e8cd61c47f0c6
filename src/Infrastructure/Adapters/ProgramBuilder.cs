/*
 * Holds the last successfully compiled program with its network-to-unit-name map and
 * network-located functions, and serves them until a parse, tree build, analysis or ClearCache
 * call drops the compiled program. Compile creates fresh variable-array-range, stack-variable,
 * function and function-block repositories for each run and hands them with the module environment
 * to the compile service. Only a successful run replaces the cached values. CompileProgram returns
 * a fresh result with its errors or the cached networks, while BuildProgram throws on failure and
 * otherwise returns the cached program with its maps.
 */
using Jalmenex.STLanguage.Application;
using Jalmenex.STLanguage.Application.BoundaryObjects;
using Jalmenex.STLanguage.Application.Compilation;
using Jalmenex.STLanguage.Backend;
using Jalmenex.STLanguage.Backend.Environments;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Properties;
using Jalmenex.STLanguage.SyntaxTree;
using StParser;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmenex.STLanguage.Infrastructure.Adapters
{
    public class ProgramBuilder : IProgramBuilder
    {
        private readonly ProgramEnvironment _moduleEnvironment;
        private CompiledProgramCode _cachedResult;
        /// <summary>
        /// Start as empty dictionaries, are replaced only by successful compiles, and are not reset
        /// when the cached program is cleared.
        /// </summary>
        private IReadOnlyDictionary<int, string> _networkToUnitName;
        private IReadOnlyDictionary<int, NetworkLocatedFunction> _networkLocatedFunctions;
        private readonly ICompileProgramService _compileProgramService;
        private readonly BuildSyntaxTreeService _buildSyntaxTreeService;
        private readonly IParseService _parseService;
        private readonly AnalizeSyntaxTreeService _analyzeSyntaxTreeService;

        public ProgramBuilder(
            ProgramEnvironment moduleEnvironment,
            ICompileProgramService compileProgramService,
            AnalizeSyntaxTreeService analyzeSyntaxTreeService,
            BuildSyntaxTreeService buildSyntaxTreeService,
            IParseService parseService)
        {
            this._moduleEnvironment = moduleEnvironment;
            this._compileProgramService = compileProgramService;
            this._buildSyntaxTreeService = buildSyntaxTreeService;
            this._parseService = parseService;
            this._analyzeSyntaxTreeService = analyzeSyntaxTreeService;
            this._networkToUnitName = new Dictionary<int, string>();
            this._networkLocatedFunctions = new Dictionary<int, NetworkLocatedFunction>();
        }

        public CompilationResult CompileProgram()
        {
            if (this._cachedResult == null)
            {
                return Compile();
            }

            // A cached program is set only by a successful compile, so the cached path reports no
            // errors.
            return new CompilationResult(this._cachedResult.Networks, Enumerable.Empty<ProgramError>());
        }

        public BuildProgramResult BuildProgram(bool shouldRebuild = false)
        {
            // A failed Compile replaces no cached value, and the exception is thrown before the
            // return below.
            if (shouldRebuild || this._cachedResult == null)
            {
                var result = Compile();
                if (IsCompilationFailed(result))
                {
                    throw new CompilationException(Resources.CompilerError_CompilationFailed);
                }
            }

            // Built from the fields, so a cached program is returned without recompiling.
            return new BuildProgramResult(this._cachedResult, this._networkToUnitName, this._networkLocatedFunctions);
        }

        private static bool IsCompilationFailed(CompileProgramResult result)
        {
            // Failure also covers a result reported successful but missing its program code or its
            // network map.
            return !result.IsSuccessful() || result.ProgramCode == null || result.NetworkToUnitName == null;
        }

        private CompileProgramResult Compile()
        {
            // New repositories per run mean nothing stored by an earlier compile carries over;
            // storing a function fills the array-range and stack-variable repositories too.
            var variableArrayRangeRepo = new VariableArrayRangeRepository(this._moduleEnvironment);
            var stackLocatedVariableRepo = new StackLocatedVariableRepository();
            var networkFunctionRepo = new NetworkLocatedFunctionRepository(variableArrayRangeRepo, stackLocatedVariableRepo);
            var networkFunctionBlockRepo = new NetworkLocatedFunctionBlockRepository();

            var compilationResult = this._compileProgramService.Compile(this._moduleEnvironment, networkFunctionRepo, networkFunctionBlockRepo, variableArrayRangeRepo, stackLocatedVariableRepo);

            if (compilationResult.IsSuccessful())
            {
                this._cachedResult = compilationResult.ProgramCode;
                this._networkToUnitName = compilationResult.NetworkToUnitName;
                // Functions are keyed by network number, so two stored functions with the same
                // number would make ToDictionary throw.
                this._networkLocatedFunctions = networkFunctionRepo.LoadAll().ToDictionary(item => item.ProgramNetwork.Number);
            }

            return compilationResult;
        }

        public AbstractSyntaxTree BuildSyntaxTree(string document, string sourceFile)
        {
            // Each method that produces or analyses trees clears the cached program first, so the
            // next CompileProgram or BuildProgram recompiles.
            this._cachedResult = null;
            return this._buildSyntaxTreeService.BuildTree(document, sourceFile, oldEnvironment: null);
        }

        public async Task<AbstractSyntaxTree> BuildSyntaxTree(
            string document,
            string sourceFile,
            ProgramEnvironment oldEnvironment,
            CancellationToken token = default)
        {
            this._cachedResult = null;
            return await this._buildSyntaxTreeService.BuildTreeAsync(document, sourceFile, token, oldEnvironment);
        }

        public AbstractSyntaxTree RebuildSyntaxTree(object changes, AbstractSyntaxTree oldTree, string sourceFile)
        {
            this._cachedResult = null;
            return this._buildSyntaxTreeService.RebuildTree(changes, oldTree, sourceFile);
        }

        public IEnumerable<AbstractSyntaxTree> Parse(IEnumerable<UserSourceDocument> files)
        {
            this._cachedResult = null;
            // Deferred: the cache is cleared at call time, but files are parsed only when the
            // result is enumerated, and again on every enumeration.
            return files.Select(f => (f.Code, f.FileId))
                .Select(item => this._parseService.ParseSourceCode(item.Code, item.FileId));
        }

        public IEnumerable<ParseSyntaxTree> Parse(IEnumerable<SourceDocument> files)
        {
            this._cachedResult = null;
            return files.Select(f => f.Code)
                .Select(item => this._parseService.ParseSourceCode(item));
        }

        public void Analyze(IEnumerable<AbstractSyntaxTree> trees)
        {
            this._cachedResult = null;
            foreach (var tree in trees)
            {
                this._analyzeSyntaxTreeService.Analize(tree);
            }
        }

        public AbstractSyntaxTree Analyze(AbstractSyntaxTree tree)
        {
            this._cachedResult = null;
            this._analyzeSyntaxTreeService.Analize(tree);
            return tree;
        }

        public void Analyze(IEnumerable<CompilationUnit> units)
        {
            this._cachedResult = null;
            foreach (var unit in units)
            {
                this._analyzeSyntaxTreeService.Analize(unit.AST);
                // After analysis the unit's errors are set from its AST's errors.
                unit.UpdateErrors(unit.AST.Errors);
            }
        }

        public void ClearCache()
        {
            this._cachedResult = null;
        }
    }
}
