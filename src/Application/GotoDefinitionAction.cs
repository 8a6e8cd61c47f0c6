/*
 * Defines a go-to-definition code action built from a code element or an explicit position, both
 * handled by the base class. Equality depends only on the source file.
 */
using Jalmenex.STLanguage.SourceModel.CodeActions;
using StParser;

namespace Jalmenex.STLanguage.Application;
public class GotoDefinitionAction : GotoCodeAction
{
    public GotoDefinitionAction(ICodeElement element, string sourceFile) 
        : base(element, sourceFile)
    {
    }

    public GotoDefinitionAction(int offset, int length, int line, int column, string sourceFile) 
        : base(offset, length, line, column, sourceFile)
    {
    }
    /// <summary>
    /// Two actions at different positions in the same file compare equal, and subclasses also
    /// match. The hash likewise uses only SourceFile, which keeps it consistent with Equals.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return obj is GotoDefinitionAction action && 
               SourceFile == action.SourceFile;
    }

    public override int GetHashCode()
    {
        return unchecked(-933339797 * -1521134295 + EqualityComparer<string>.Default.GetHashCode(SourceFile));
    }
}
