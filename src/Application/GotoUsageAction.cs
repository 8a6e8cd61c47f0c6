using Jalmenex.STLanguage.SourceModel.CodeActions;
using StParser;

namespace Jalmenex.STLanguage.Application;
/// <summary>
/// Keeps reference equality, since GotoCodeAction overrides no Equals; only the constructors
/// are defined here.
/// </summary>
public class GotoUsageAction : GotoCodeAction
{
    public GotoUsageAction(ICodeElement element, string sourceFile)
        : base(element, sourceFile)
    {
    }

    public GotoUsageAction(int offset, int length, int line, int column, string sourceFile)
        : base(offset, length, line, column, sourceFile)
    {
    }
}
