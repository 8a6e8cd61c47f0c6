/*
 * A compilation unit exposes its source file id, syntax tree and ProgramEnvironment.
 */
using Jalmenex.STLanguage.SyntaxTree;

namespace Jalmenex.STLanguage.Domain.Compilation;

public interface ICompilationUnit
{
    string SourceFileId { get; }

    AbstractSyntaxTree AST { get; }

    ProgramEnvironment Environment { get; }
}
