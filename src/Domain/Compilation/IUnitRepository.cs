namespace Jalmenex.STLanguage.Domain.Compilation;

/// <summary>
/// The compilation units of the program, user and system ones, by source file id.
/// </summary>
public interface IUnitRepository
{
    void Clear();

    void Store(CompilationUnit unit);

    CompilationUnit? LoadBySourceFileId(string sourceFileId);

    CompilationUnit? RemoveBySourceFileId(string sourceFileId);

    IEnumerable<CompilationUnit> LoadAll();

    IEnumerable<CompilationUnit> LoadAllUserUnits();

    IEnumerable<CompilationUnit> LoadAllValidUnitsWithDependencies();

    IEnumerable<CompilationUnit> LoadByName(string name);

    FunctionBlockTemplate? LoadFunctionBlockBySourceFileId(string sourceFileId);

    bool ContainsSystemUnitBySourceFileId(string sourceFileId);

    bool ContainsSystemUnitByName(string name);
}
