/*
 * Ranks searchable entries against a typed query and returns the best hits for each kind.
 * Normalize folds the query and every field into accent-free lowercase words. Each query word must
 * then score in the title, keywords or subtitle, and an entry's score is the sum over its words.
 * Surviving entries are grouped in the fixed order of Groups, and each group is cut to its
 * maximum.
 */
using System.Linq;

namespace ObvoTor.SuperPack.Core.Search;

public static class GlobalSearch
{
    public static string GroupName(SearchKind k) => k switch
    {
        SearchKind.Screen => "Telas",
        SearchKind.Tweak => "Otimizações",
        SearchKind.Boost => "Impulso",
        _ => "Jogos",
    };

    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        string s = text.Normalize(System.Text.NormalizationForm.FormD);   // split é/ã into e + mark
        var sb = new System.Text.StringBuilder(s.Length);
        // Accent marks are dropped and every other non-letter, non-digit becomes a space, so
        // "Ação-Rápida!" becomes "acao rapida".
        foreach (char c in s)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        // collapse whitespace
        return string.Join(' ', sb.ToString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
    }

    private static int WordScore(string field, string token)
    {
        if (field.Length == 0) return 0;
        // Scores fall as the match weakens: the whole field gives 100, a field prefix 80, the
        // start of a later word 60 and an inner substring 25.
        if (field == token) return 100;
        if (field.StartsWith(token, System.StringComparison.Ordinal)) return 80;
        if (field.Contains(" " + token, System.StringComparison.Ordinal)) return 60;
        // substring match for longer tokens only – avoids "no" matching everything
        if (token.Length >= 3 && field.Contains(token, System.StringComparison.Ordinal)) return 25;
        return 0;
    }

    public static readonly (SearchKind Kind, int Max)[] Groups =
    {
        (SearchKind.Screen, 4), (SearchKind.Tweak, 6), (SearchKind.Boost, 3), (SearchKind.Game, 4),
    };

    public static System.Collections.Generic.List<SearchHit> Search(
        System.Collections.Generic.IEnumerable<SearchEntry> entries, string query)
    {
        var qTokens = Normalize(query).Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        var all = new System.Collections.Generic.List<SearchHit>();
        if (qTokens.Length == 0) return all;

        var raw = new System.Collections.Generic.List<SearchHit>();
        foreach (var e in entries)
        {
            var title = Normalize(e.Title);
            var keys  = Normalize(e.Keywords);
            var sub   = Normalize(e.Subtitle);
            int score = 0;
            bool ok = true;
            foreach (var t in qTokens)
            {
                // a token that matches nothing rejects the entry
                int s = System.Math.Max(WordScore(title, t) * 3, System.Math.Max(WordScore(keys, t) * 2, WordScore(sub, t)));
                // A word scores its best field match, weighted 3 for the title, 2 for keywords and
                // 1 for the subtitle. For example, a title that starts with the word gives 240,
                // which beats an exact keyword match at 200.
                if (s == 0) { ok = false; break; }
                score += s;
            }
            if (ok) raw.Add(new SearchHit { Entry = e, Score = score });
        }

        foreach (var (kind, max) in Groups)
        {
            // Entries with equal scores put non-advanced ones first, because false sorts before
            // true, and then order titles alphabetically.
            var hits = raw.Where(h => h.Entry.Kind == kind)
                          .OrderByDescending(h => h.Score)
                          .ThenBy(h => h.Entry.Advanced)
                          .ThenBy(h => h.Entry.Title, System.StringComparer.CurrentCultureIgnoreCase)
                          .Take(max);
            all.AddRange(hits);
        }
        return all;
    }
}
