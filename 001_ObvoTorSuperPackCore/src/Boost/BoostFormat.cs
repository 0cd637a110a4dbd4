using System.Globalization;

namespace ObvoTor.SuperPack.Core.Boost;

/// <summary>Tamanhos e datas em texto no formato pt-BR: "5,77 GB", "29,8 MB", "hoje 14:30".</summary>
public static class BoostFormat
{
    private static readonly CultureInfo Pt = new("pt-BR");

    public static string Bytes(long b)
    {
        // Negative sizes show as 0 B.
        if (b < 0) b = 0;
        if (b < 1024) return b + " B";
        double v = b / 1024.0;
        string[] units = { "KB", "MB", "GB", "TB" };
        var u = 0;
        // Stops at TB, so larger sizes stay in TB.
        while (v >= 1024 && u < units.Length - 1) { v /= 1024.0; u++; }
        // 100 and up has no decimals. GB/TB, or anything under 10, gets two. KB/MB from 10 to
        // under 100 gets one. 1536 bytes → "1,50 KB".
        var s = v >= 100 ? v.ToString("0", Pt) : (u >= 2 || v < 10 ? v.ToString("0.00", Pt) : v.ToString("0.0", Pt));
        return s + " " + units[u];
    }

    /// <summary>"hoje HH:mm", "ontem HH:mm" ou "dd/MM HH:mm".</summary>
    public static string When(DateTime t, DateTime now)
    {
        // Compares calendar dates only and ignores DateTimeKind.
        if (t.Date == now.Date) return "hoje " + t.ToString("HH:mm");
        if (t.Date == now.Date.AddDays(-1)) return "ontem " + t.ToString("HH:mm");
        return t.ToString("dd/MM HH:mm");
    }
}
