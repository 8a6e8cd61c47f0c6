/*
 * Keeps user source documents in memory keyed by FileId with exact, case-sensitive matching;
 * storing a document with an existing FileId replaces it, LoadByFileId returns null for an unknown
 * id, and removing an unknown id does nothing.
 */
using Jalmenex.STLanguage.Domain;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Infrastructure.Adapters
{
    public class SourceDocumentRepository : ISourceDocumentRepository
    {
        private readonly Dictionary<string, UserSourceDocument> _sourceDocuments = new Dictionary<string, UserSourceDocument>();

        public void Store(UserSourceDocument document)
        {
            this._sourceDocuments[document.FileId] = document;
        }

        public UserSourceDocument LoadByFileId(string fileId)
        {
            return this._sourceDocuments.TryGetValue(fileId, out var document) ? document : null;
        }

        public IEnumerable<UserSourceDocument> LoadAll() => this._sourceDocuments.Values;

        public void RemoveByFileId(string fileId)
        {
            this._sourceDocuments.Remove(fileId);
        }

        public void Clear()
        {
            this._sourceDocuments.Clear();
        }

        /// <summary>
        /// Names come from the stored documents, so a name appears twice when two files share it.
        /// </summary>
        public IEnumerable<string> LoadAllNames() => this._sourceDocuments.Values.Select(item => item.Name);
    }
}
