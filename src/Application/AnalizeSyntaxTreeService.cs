/*
 * Runs the injected static analyzer over a syntax tree and hands the resulting errors back to that
 * tree through UpdateErrors.
 */
using Jalmenex.STLanguage.Domain.Analyzers;
using Jalmenex.STLanguage.SyntaxTree;
using System.Linq;

namespace Jalmenex.STLanguage.Application
{
    public sealed class AnalizeSyntaxTreeService
    {
        private readonly IStaticAnalyzer _staticAnalyzer;

        public AnalizeSyntaxTreeService(IStaticAnalyzer staticAnalyzer)
        {
            _staticAnalyzer = staticAnalyzer;
        }

        public void Analize(AbstractSyntaxTree ast)
        {
            var errors = this._staticAnalyzer.AnalizeTree(ast);
            // Distinct uses the errors' default equality, so a repeated error is stored once.
            ast.UpdateErrors(errors.Distinct());
        }
    }
}
