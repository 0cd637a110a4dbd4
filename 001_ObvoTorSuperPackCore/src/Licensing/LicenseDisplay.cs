using System.Globalization;

namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// <para>What is shown on the screen does not need to be the same thing the rest
/// of the app keeps. The key and the e-mail are masked; the validity date is not.</para>
/// </summary>
public static class LicenseDisplay
{
    /// <summary>How close the end of validity looks, in the screen's colour language.</summary>
    public const int SoonDays = 7;

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>The middle of the key is not amazing knowledge and looks like a leak.</summary>
    public static string MaskKey(string? key)
    {
        // Null, empty and blank keys all show the same placeholder.
        if (string.IsNullOrWhiteSpace(key)) return "Sem chave";
        var parts = key.Trim().Split('-');
        // Keys not in four dash-separated parts keep only their last four characters visible;
        // "ABCDEFG" becomes "***DEFG". Length comes from the untrimmed key.
        if (parts.Length != 4) return key.Length <= 4 ? "****" : new string('*', key.Length - 4) + key[^4..];
        // "AAAA-BBBB-CCCC-DDDD" becomes "AAAA-****-****-DDDD".
        return parts[0] + "-****-****-" + parts[3];
    }

    /// <summary>E-mail para exibição: start and end are enough to recognize it.</summary>
    public static string MaskEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            return "Sem conta";
        var at = email.Trim().Split('@', 2);
        return (at[0].Length <= 2 ? at[0][..1] + "*" : at[0][..2] + "***") + "@" + at[1];
    }

    /// <summary>"Faltam N dias" / "Faltam N horas" / "Vence hoje" — portuguese, calm.</summary>
    public static string Remaining(DateTime? validUntilUtc, DateTime nowUtc, out ExpiryLevel level)
    {
        if (validUntilUtc is not { } until) { level = ExpiryLevel.Unknown; return "Validade indisponível"; }

        var left = until - nowUtc;
        // Exactly at the deadline already counts as expired.
        if (left <= TimeSpan.Zero)
        {
            level = ExpiryLevel.Expired;
            // Whole days lapsed, rounded down: 36 hours past shows "Venceu ontem", 10 hours past
            // "Venceu hoje".
            var lapsed = (int)Math.Floor(-left.TotalDays);
            return lapsed > 0 ? (lapsed == 1 ? "Venceu ontem" : "Venceu há " + lapsed + " dias") : "Venceu hoje";
        }

        if (left.TotalHours < 24)
        {
            level = ExpiryLevel.Soon;
            // Hours round up and never show 0: 30 minutes left shows "Faltam 1 hora".
            var hours = Math.Max(1, (int)Math.Ceiling(left.TotalHours));
            return "Faltam " + hours + (hours == 1 ? " hora" : " horas");
        }

        // Days round up: 7 days and 1 hour left shows 8 days and level Ok; exactly 7 days is
        // Soon.
        var days = (int)Math.Ceiling(left.TotalDays);
        level = days <= SoonDays ? ExpiryLevel.Soon : ExpiryLevel.Ok;
        return "Faltam " + days + (days == 1 ? " dia" : " dias");
    }

    /// <summary>"Vence em 28/07/2026" — absolute date next to the relative one, for a human.</summary>
    public static string ExpiryDate(DateTime? validUntilUtc, DateTime nowUtc)
    {
        if (validUntilUtc is not { } until) return "";
        // The date is shown in the machine's local time zone, so near midnight it can differ from
        // the UTC day.
        var local = until.ToLocalTime().ToString("dd/MM/yyyy", PtBr);
        return (until > nowUtc ? "Vence em " : "Venceu em ") + local;
    }
}
