using DomainTemplates;

namespace Jalmenex.STLanguage.Application;

/// <summary>
/// Appends domain events to the stream of an aggregate. The library's caller hands it in.
/// </summary>
public interface IEventStore
{
    void AppendEventToStream(object aggregate, DomainEvent domainEvent);
}
