// Stand-in for the outside DDD base library DomainTemplates, which no registry serves.
// Written from the calls in src/: value objects, entities, specifications and a static domain-event bus.
namespace DomainTemplates;

public abstract class ValueObject<T>
{
    protected abstract IEnumerable<object?> GetEqualityAttributes();

    public override bool Equals(object? obj) =>
        obj is ValueObject<T> other && GetType() == other.GetType() && GetEqualityAttributes().SequenceEqual(other.GetEqualityAttributes());

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var attribute in GetEqualityAttributes()) hash.Add(attribute);
        return hash.ToHashCode();
    }

    public static bool operator ==(ValueObject<T>? left, ValueObject<T>? right) => Equals(left, right);
    public static bool operator !=(ValueObject<T>? left, ValueObject<T>? right) => !Equals(left, right);
}

public abstract class Entity<TId>
{
    protected abstract TId GetUniqueAttribute();

    public override bool Equals(object? obj) =>
        obj is Entity<TId> other && GetType() == other.GetType() && Equals(GetUniqueAttribute(), other.GetUniqueAttribute());

    public override int GetHashCode() => GetUniqueAttribute()?.GetHashCode() ?? 0;

    public static bool operator ==(Entity<TId>? left, Entity<TId>? right) => Equals(left, right);
    public static bool operator !=(Entity<TId>? left, Entity<TId>? right) => !Equals(left, right);
}

public interface ISpecification<T>
{
    bool IsSatisfied(T entity);
}

public abstract class DomainEvent { }

public interface IDomainEventHandler<T> where T : DomainEvent
{
    void Handle(T domainEvent);
}

/// <summary>Handlers registered on the bus; disposing detaches them all.</summary>
public sealed class HandlerRegistration : IDisposable
{
    private readonly List<(Type Type, Action<DomainEvent> Handler)> _handlers;

    internal HandlerRegistration(List<(Type, Action<DomainEvent>)> handlers) => _handlers = handlers;

    public HandlerRegistration Union(HandlerRegistration other) => new([.. _handlers, .. other._handlers]);

    public void Dispose()
    {
        foreach (var (type, handler) in _handlers) DomainEvents.Remove(type, handler);
    }
}

public static class DomainEvents
{
    private static readonly Dictionary<Type, List<Action<DomainEvent>>> Handlers = new();

    public static HandlerRegistration RegisterHandler<T>(Action<T> handler) where T : DomainEvent
    {
        Action<DomainEvent> untyped = e => handler((T)e);
        lock (Handlers)
        {
            if (!Handlers.TryGetValue(typeof(T), out var list)) Handlers[typeof(T)] = list = new List<Action<DomainEvent>>();
            list.Add(untyped);
        }
        return new HandlerRegistration([(typeof(T), untyped)]);
    }

    internal static void Remove(Type type, Action<DomainEvent> handler)
    {
        lock (Handlers)
            if (Handlers.TryGetValue(type, out var list)) list.Remove(handler);
    }

    private static Action<DomainEvent>[] HandlersOf(Type type)
    {
        lock (Handlers)
            return Handlers.TryGetValue(type, out var list) ? list.ToArray() : [];
    }

    public static void Dispatch(IEnumerable<DomainEvent> events)
    {
        foreach (var domainEvent in events)
            foreach (var handler in HandlersOf(domainEvent.GetType()))
                handler(domainEvent);
    }

    public static void RaiseWithDeferredCreation<T>(Func<T> createEvent) where T : DomainEvent
    {
        var handlers = HandlersOf(typeof(T));
        if (handlers.Length == 0) return;
        var domainEvent = createEvent();
        foreach (var handler in handlers) handler(domainEvent);
    }
}
