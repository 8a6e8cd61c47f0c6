/*
 * Checks the tags of documentation comments against a fixed list of allowed names, ignoring case.
 * Statements from all lines are examined in order. Each statement can yield an unsupported-tag
 * error, a duplicate error, both, or neither. Errors are produced lazily as the result is
 * enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Properties;
using StParser;
using StParser.Statements;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    internal class DocumentationAnalyzer
    {
        /// <summary>
        /// Matched against lowercased tags, so entries must be lowercase to ever match.
        /// </summary>
        private readonly string[] _validTagNames;


        public DocumentationAnalyzer(params string[] validTagNames)
        {
            _validTagNames = validTagNames;
        }

        internal IEnumerable<ProgramError> Analyze(IEnumerable<DocumentationLineStatement> documentationLineStatements,
                                                   string sourceFileId)
        {
            IEnumerable<DocumentationStatement> docComments =
                documentationLineStatements.SelectMany(item => item.DocumentationStatements);

            // Created anew for each call, so duplicates are only detected among the lines passed
            // to one Analyze call.
            HashSet<string> seenTagNames = new HashSet<string>();

            foreach (DocumentationStatement documentation in docComments)
            {
                // Lowercased with the invariant culture, so "Description" and "DESCRIPTION" match
                // the same entry and count as duplicates of each other.
                string tagName = documentation.Tag.ToLowerInvariant();

                if (!_validTagNames.Contains(tagName))
                {
                    // The message shows the tag as written, not lowercased.
                    yield return new ProgramError(documentation.GeneralErrorPosition,
                                                  string.Format(Resources
                                                                    .ProgramError_DocumentationHasUnsuportedTag,
                                                                documentation.Tag),
                                                  sourceFileId);
                }

                // Unsupported tags are recorded too. A second occurrence of the same unknown tag
                // therefore gets both an unsupported-tag error and a duplicate error.
                if (seenTagNames.Contains(tagName))
                {
                    yield return new ProgramError(documentation.GeneralErrorPosition,
                                                  string.Format(Resources.ProgramError_DocumentationHasDuplicate,
                                                                documentation.Tag),
                                                  sourceFileId);
                }
                else
                {
                    seenTagNames.Add(tagName);
                }
            }
        }
    }
}
