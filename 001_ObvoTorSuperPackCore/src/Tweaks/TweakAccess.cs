using System;
using System.Text.Json.Serialization;
using ObvoTor.SuperPack.Core.Licensing;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>Quem pode MEXER nos ajustes avançados: só o plano Técnico.</summary>
public static class TweakAccess
{
    public const string TechnicianPlan = "tecnico";   // nome do plano, sem acento

    /// Aceita "técnico" com ou sem acento, sem diferenciar maiúsculas.
    public static bool IsTechnician(string? plan)
        => string.Equals((plan ?? "").Trim().Replace("é", "e").Replace("É", "E"),
                         TechnicianPlan, StringComparison.OrdinalIgnoreCase);

    public static bool IsTechnician(LicenseResult? license)
        => IsTechnician(license?.Plan)
        || System.Environment.GetEnvironmentVariable("SOLRITRA_TECNICO") == "1";   // liberação por variável de ambiente
}
