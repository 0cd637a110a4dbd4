// Polyfill for IReadOnlySet<T> (.NET 5+). net48's HashSet<T> implements no such interface, so this is a
// read-only view a HashSet<T> converts to, keeping `IReadOnlySet<string> x = new HashSet<string> {...}` as written.
using System.Collections;

namespace System.Collections.Generic;

public sealed class IReadOnlySet<T> : IReadOnlyCollection<T>
{
    private readonly HashSet<T> _set;

    private IReadOnlySet(HashSet<T> set) => _set = set;

    public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);

    public int Count => _set.Count;

    public bool Contains(T item) => _set.Contains(item);

    public IEnumerator<T> GetEnumerator() => _set.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
