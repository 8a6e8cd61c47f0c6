namespace Jalmenex.STLanguage.Domain.Compilation
{
    using DomainTemplates;

    /// <summary>
    /// Event fires when function block is added to the program.
    /// To ensure function block network is compiled to binary executable.
    /// </summary>
    public class FunctionBlockAdded : DomainEvent
    {
        public string SourceFileId { get; }

        /// <summary>
        /// Carries the source file id so the handler can find and compile that function block's
        /// network.
        /// </summary>
        public FunctionBlockAdded(string functionBlockSourceFileId) => 
            SourceFileId = functionBlockSourceFileId;
    }
}
