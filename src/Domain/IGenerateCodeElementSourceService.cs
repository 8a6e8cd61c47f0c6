namespace Jalmenex.STLanguage.Domain;

/// <summary>
/// Starter sources of new units whose names do not clash with the existing ones.
/// </summary>
public interface IGenerateCodeElementSourceService
{
    string GenerateFunctionSourceCode(IEnumerable<string> existingNames);

    string GenerateFunctionBlockSourceCode(IEnumerable<string> existingNames);
}
