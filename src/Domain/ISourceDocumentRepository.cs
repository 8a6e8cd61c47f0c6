namespace Jalmenex.STLanguage.Domain;

/// <summary>
/// Editor source documents by file id.
/// </summary>
public interface ISourceDocumentRepository
{
    void Clear();

    void Store(UserSourceDocument document);

    UserSourceDocument? LoadByFileId(string fileId);

    void RemoveByFileId(string fileId);

    IEnumerable<string> LoadAllNames();
}
