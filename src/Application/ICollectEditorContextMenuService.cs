/*
 * Gives code actions for a caret offset and selection length in one source file.
 */
namespace Jalmenex.STLanguage.Application;

public interface ICollectEditorContextMenuService
{
    IEnumerable<CodeAction> CollectByCaretPosition(int offset, int selectionLength, string sourceFileId);
}
