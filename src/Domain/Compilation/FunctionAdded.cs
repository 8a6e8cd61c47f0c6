namespace Jalmenex.STLanguage.Domain.Compilation
{
    using DomainTemplates;

    /// <summary>
    /// Event fires when function is added to the program.
    /// To ensure function network is compiled to binary executable.
    /// </summary>
    public class FunctionAdded : DomainEvent
    {
        public string SourceFileId { get; }

        /// <summary>
        /// Carries the source file id so the handler can find and compile that function's network.
        /// </summary>
        public FunctionAdded(string functionSourceFileId) => SourceFileId = functionSourceFileId;
    }
}
