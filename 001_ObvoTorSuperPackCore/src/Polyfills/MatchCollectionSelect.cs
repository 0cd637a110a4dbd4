// Polyfill: net48's MatchCollection is only IEnumerable (IEnumerable<Match> came with .NET Core 2.0), so LINQ's
// Select does not bind to it; this is that Select, so the call sites stay as written.
namespace System.Text.RegularExpressions;

public static class MatchCollectionSelectPolyfill
{
    public static IEnumerable<TResult> Select<TResult>(this MatchCollection matches, Func<Match, TResult> selector)
        => matches.Cast<Match>().Select(selector);
}
