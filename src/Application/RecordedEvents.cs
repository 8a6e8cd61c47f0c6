/*
 * Pairs an aggregate object with its recorded events. The events are copied into an array, so
 * later changes to the source sequence don't show.
 */
using CommandProcessor;
using DomainTemplates;

namespace Jalmenex.STLanguage.Application
{
    public sealed class RecordedEvents<TEvent> where TEvent : DomainEvent
    {
        public object Aggregate { get; }
        public IReadOnlyCollection<TEvent> Events { get; }

        public RecordedEvents(object aggregate, IEnumerable<TEvent> events)
        {
            this.Aggregate = aggregate;
            this.Events = events.ToArray();
        }
    }
}
