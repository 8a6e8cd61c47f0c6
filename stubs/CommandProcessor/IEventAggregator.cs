// Stand-in for the outside library CommandProcessor, which no registry serves; written from the calls in src/.
// The library's caller hands in the implementation.
namespace CommandProcessor;

public interface IEventAggregator
{
    void Publish<TMessage>(TMessage message);
}
