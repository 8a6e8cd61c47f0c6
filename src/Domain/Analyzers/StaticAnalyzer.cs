/*
 * Runs the static analysis of one syntax tree. It first maps syntax nodes to the
 * ProgramEnvironment holding their variables, then chains three steps into one lazy sequence: type
 * analysis over every node, the configured expression analyzers over every node, and the root-node
 * checks. Environments come either from a sole program root and its children, or from a function
 * or function block first root, whose environment is also stored on the tree. During the walks, a
 * shared current environment follows the most recently visited mapped node, but an environment
 * stored on the tree overrides it.
 */
namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using System.Collections.Generic;
    using Jalmenex.STLanguage.Domain.Compilation;
    using Jalmenex.STLanguage.Domain.SyntaxTree;
    using Jalmenex.STLanguage.SourceModel;
    using Jalmenex.STLanguage.SyntaxTree;
    using StParser;
    using StParser.Statements;
    using StParser.Types;

    public class StaticAnalyzer : IStaticAnalyzer
    {
        private readonly IReadOnlyCollection<IExpressionAnalizer> _expressionAnalizers;
        private readonly ExpressionTypeAnalizer _typeAnalizer = new ExpressionTypeAnalizer();
        private readonly ProgramEnvironment _moduleEnvironment;
        private readonly IUnitRepository _unitRepository;

        public StaticAnalyzer(IEnumerable<IExpressionAnalizer> expressionAnalizers, ProgramEnvironment moduleEnvironment, IUnitRepository unitRepository)
        {
            _expressionAnalizers = expressionAnalizers.ToArray();
            _moduleEnvironment = moduleEnvironment;
            _unitRepository = unitRepository;
        }

        /// <summary>
        /// Only builds environments, which can set ast.Environment; the node-to-environment map is
        /// discarded.
        /// </summary>
        public void UpdateTree(AbstractSyntaxTree ast)
        {
            var nodes = ast.RootNodes.ToArray();

            var environmentByNode = new Dictionary<ISyntaxNode, ProgramEnvironment>();

            InitializeEnvironmentTree(nodes, ast, environmentByNode, _moduleEnvironment);
        }

        public IEnumerable<ProgramError> AnalizeTree(AbstractSyntaxTree ast)
        {
            var roots = ast.RootNodes;
            var environmentByNode = new Dictionary<ISyntaxNode, ProgramEnvironment>();

            // A tree that already holds an environment is rebuilt under that environment's parent;
            // otherwise the module environment is the parent.
            ProgramEnvironment? parentEnvironment = ast.Environment?.Parent ?? _moduleEnvironment;

            InitializeEnvironmentTree(roots, ast, environmentByNode, parentEnvironment);

            // Starts at the module environment and is shared by both walks, so a node without its
            // own entry uses the environment of the last mapped node visited before it.
            var currentEnvironment = _moduleEnvironment;

            // Concat enumerates the type pass over all roots before any expression analyzer runs.
            return roots.SelectMany(AnalizeTypes)
                    .Concat(roots.SelectMany(AnalizeExpressions))
                    .Concat(SyntaxTreeRootNodesAnalyzer.Analyze(roots, ast.SourceFileId));

            IEnumerable<ProgramError> AnalizeTypes(SyntaxNode node)
            {
                var env = CurrentNodeEnvironment(node);
                var errors = _typeAnalizer.Analize(node, env);
                foreach (var child in node.Children)
                    errors = errors.Concat(AnalizeTypes(child));
                return errors;
            }

            IEnumerable<ProgramError> AnalizeExpressions(SyntaxNode node)
            {
                var env = CurrentNodeEnvironment(node);
                var errors = _expressionAnalizers.SelectMany(a => a.Analize(node, env));
                foreach (var child in node.Children)
                    errors = errors.Concat(AnalizeExpressions(child));
                return errors;
            }
            
            ProgramEnvironment CurrentNodeEnvironment(SyntaxNode n) {
                if (environmentByNode.TryGetValue(n.InnerNode, out var availableEnv))
                {
                    currentEnvironment = availableEnv;
                }
                // An environment stored on the tree wins over the map, so for function and
                // function block roots every node gets that one environment.
                return ast.Environment ?? currentEnvironment; 
            }
        }

        private void InitializeEnvironmentTree(
            IReadOnlyCollection<SyntaxNode> roots,
            AbstractSyntaxTree ast,
            IDictionary<ISyntaxNode, ProgramEnvironment> environmentByNode,
            ProgramEnvironment parentEnvironment
        )
        {
            // A program gets environments only when it is the sole root, and its environment is
            // not stored on the tree.
            if (roots.Count == 1 && roots.First().InnerNode is ProgramStatement program)
            {
                var programEnv = ProgramEnvironmentFactory.FromProgram(program, parentEnvironment);
                environmentByNode.Add(program, programEnv);

                foreach (ISyntaxNode child in program.Children)
                {
                    // Functions inside the program get their own environment nested in the
                    // program's. Every other child shares the program's environment, and a null
                    // child throws.
                    var (node, env) = child is FunctionStatement function
                        ? (function, ProgramEnvironmentFactory.FromFunction(function, programEnv, ast))
                        : child is not null
                            ? (child, programEnv)
                            : throw new NotSupportedException();

                    environmentByNode.Add(node, env);
                }
                return;
            }

            // Otherwise only the first root decides. Anything other than a function or function
            // block, including an empty root list, leaves the map empty.
            var firstRootInner = roots.FirstOrDefault()?.InnerNode;

            var environment = firstRootInner switch
            {
                FunctionStatement functionStatement =>
                    ProgramEnvironmentFactory.FromFunction(functionStatement, parentEnvironment, ast),

                FunctionBlockStatement functionBlockStatement =>
                    FromFunctionBlockStatement(functionBlockStatement),

                _ => null
            };
            

            if (environment is null)
                return;

            ast.Environment = environment;
            environmentByNode.Add(firstRootInner!, environment);

            ProgramEnvironment FromFunctionBlockStatement(FunctionBlockStatement functionBlockStatement)
            {
                // The instance declaration specification is always built from the module
                // environment, even when parentEnvironment differs.
                var functionBlockSpecification = new FunctionBlockInstanceDeclarationSpecification(_moduleEnvironment);
                var fbTemplate = FunctionBlockTemplate.FromStatement(functionBlockStatement, functionBlockSpecification, ast.SourceFileId);
                return ProgramEnvironmentFactory.FromFunctionBlock(fbTemplate, parentEnvironment, ast);
            }
        }
    }
}
