using System.Linq;

namespace ObvoTor.SuperPack.Core.Restore;

/// <summary>
/// One Windows restore point. Points made by this app carry the "SuperPack - " prefix; the older
/// "SOLRITRA - " prefix is still recognized so points created by an older build still show.
/// </summary>
public sealed class RestorePoint
{
    public int SequenceNumber { get; init; }
    public string Description { get; init; } = "";
    public System.DateTime CreatedLocal { get; init; }
    public int Type { get; init; }

    /// <summary>
    /// Both prefixes are matched case-insensitively, so points from either build count as this
    /// app's.
    /// </summary>
    public bool FromSuperPack
        => Description.StartsWith("SuperPack - ", System.StringComparison.OrdinalIgnoreCase)
        || Description.StartsWith("SOLRITRA - ", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Codes outside the listed ones fall back to a generic label.
    /// </summary>
    public string TypeName => Type switch
    {
        0 => "Programa instalado",
        1 => "Programa removido",
        10 => "Driver instalado",
        11 => "Driver removido",
        12 => "Mudança de configurações",
        _ => "Ponto de restauração",
    };
}

public sealed class RestoreResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public RestorePoint? Point { get; init; }
}

/// <summary>
/// Lists, creates and restores Windows restore points.
///
/// The points live in the root\default WMI namespace (class SystemRestore). Windows never restores
/// immediately – the restore is scheduled for the next boot, so the service restarts the PC afterwards.
///
/// While creating:
///   - the System Restore "creation frequency" is a machine-wide anti-spam window; it is set to 0
///     while creating so a point is not silently skipped, then the previous value is put back;
///   - protection is switched on (Enable) first, because creating a point fails on a disk where it is off.
/// </summary>
public sealed class RestorePointService
{
    public const string Prefix = "SuperPack - ";
    public const int MaxDescription = 64;
    private const string SrKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
    private const string FrequencyValue = "SystemRestorePointCreationFrequency";

    private readonly IRestoreBackend _backend;
    private readonly Games.IRegistryAccess _reg;
    private readonly System.TimeSpan _pollDelay;
    private readonly int _pollAttempts;

    public RestorePointService(
        IRestoreBackend? backend = null,
        Games.IRegistryAccess? reg = null,
        System.TimeSpan? pollDelay = null,
        int pollAttempts = 15)
    {
        _backend = backend ?? (Type.GetType("Mono.Runtime") == null ? new WmiRestoreBackend() : (IRestoreBackend)new FileRestoreBackend());   // no WMI under Mono: stand-in (stubs/SystemRestore)
        _reg = reg ?? new Games.RealRegistry();
        _pollDelay = pollDelay ?? System.TimeSpan.FromSeconds(2);
        // At least one listing is always made after creation, even when zero or a negative count
        // is passed.
        _pollAttempts = System.Math.Max(1, pollAttempts);
    }

    /// <summary>
    /// Newest first; the sequence number breaks ties between points with the same timestamp.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<RestorePoint>> ListAsync()
        => (await _backend.ListAsync())
            .OrderByDescending(p => p.CreatedLocal)
            .ThenByDescending(p => p.SequenceNumber)
            .ToList();

    /// <summary>
    /// The label of a new point: the user's name goes after the prefix. A longer label is clipped to
    /// <see cref="MaxDescription"/> characters, it is not refused; an empty name becomes "ponto manual".
    /// </summary>
    public static string BuildDescription(string? name)
    {
        string clean = (name ?? "").Trim();
        // A name that already carries the prefix is stripped so the result never reads "SuperPack
        // - SuperPack - ...".
        if (clean.StartsWith(Prefix, System.StringComparison.OrdinalIgnoreCase))
            clean = clean[Prefix.Length..].Trim();               // don't stack two prefixes
        if (clean.Length == 0) clean = "ponto manual";
        string full = Prefix + clean;
        // Clipping can cut mid-word; trailing spaces left by the cut are removed, so the result
        // may be shorter than 64.
        return full.Length <= MaxDescription ? full : full[..MaxDescription].TrimEnd();
    }

    public async System.Threading.Tasks.Task<RestoreResult> CreateAsync(string name)
    {
        string description = BuildDescription(name);
        // Read before any change so the finally block can put back the exact prior state,
        // including "value absent" (null).
        object? previousFrequency = _reg.Get(Games.RegHive.LocalMachine, SrKey, FrequencyValue);
        try
        {
            System.Collections.Generic.IReadOnlyList<RestorePoint> before;
            // The snapshot must come before creation, otherwise the new point would be in the
            // known set and never be detected.
            try { before = await _backend.ListAsync(); }
            catch (System.Exception e) { return Fail("Não consegui ler os pontos do Windows: " + e.Message); }

            try { await _backend.EnableProtectionAsync(); } catch { /* already on, or not allowed */ }
            // Failures here are ignored; creation still runs and may then be skipped by the
            // frequency window.
            try { _reg.Set(Games.RegHive.LocalMachine, SrKey, FrequencyValue, Games.RegKind.DWord, 0u); } catch { }

            int code;
            try { code = await _backend.CreateAsync(description); }
            catch (System.Exception e) { return Fail("O Windows recusou criar o ponto: " + e.Message); }
            if (code != 0) return Fail(Explain(code));

            // Creation is async in the OS: wait for the new sequence number instead of assuming it.
            var known = before.Select(p => p.SequenceNumber).ToHashSet();
            RestorePoint? created = null;
            // With the defaults this waits up to 14 x 2 s before giving up; the first check runs
            // without delay.
            for (int attempt = 0; attempt < _pollAttempts && created == null; attempt++)
            {
                if (attempt > 0 && _pollDelay > System.TimeSpan.Zero)
                    await System.Threading.Tasks.Task.Delay(_pollDelay);
                var after = await _backend.ListAsync();
                // Takes the highest new sequence number in case other points appeared meanwhile.
                created = after.Where(p => !known.Contains(p.SequenceNumber))
                               .OrderByDescending(p => p.SequenceNumber)
                               .FirstOrDefault();
            }
            if (created == null)
                return Fail("O Windows aceitou o pedido, mas o ponto não apareceu. Confira se a Proteção do Sistema está ligada para o disco C:.");
            return new RestoreResult { Ok = true, Point = created, Message = "Ponto de restauração criado." };
        }
        finally
        {
            try
            {
                // A missing value is deleted rather than written as 0, leaving Windows on its own
                // default.
                if (previousFrequency is null) _reg.Delete(Games.RegHive.LocalMachine, SrKey, FrequencyValue);
                else _reg.Set(Games.RegHive.LocalMachine, SrKey, FrequencyValue, Games.RegKind.DWord,
                              System.Convert.ToUInt32(previousFrequency));
            }
            catch { /* best-effort put-back */ }
        }
    }

    /// <summary>
    /// Starts the restore and then restarts the PC so Windows can finish it; the caller has to phrase
    /// its consent like that ("o PC vai reiniciar para concluir").
    /// </summary>
    public async System.Threading.Tasks.Task<RestoreResult> RestoreAsync(RestorePoint point)
    {
        int code;
        try { code = await _backend.RestoreAsync(point.SequenceNumber); }
        catch (System.Exception e) { return Fail("O Windows recusou a restauração: " + e.Message); }
        if (code != 0) return Fail(Explain(code));

        // Windows schedules the restore for the next boot and leaves the reboot to the caller.
        try { _backend.RestartNow(); }
        catch (System.Exception e)
        {
            return new RestoreResult { Ok = true, Point = point,
                Message = "Restauração agendada. Reinicie o PC para terminar (" + e.Message + ")." };
        }
        return new RestoreResult { Ok = true, Point = point, Message = "O PC vai reiniciar para terminar a restauração." };
    }

    private static RestoreResult Fail(string message) => new() { Ok = false, Message = message };

    /// <summary>WMI return codes that name the real cause instead of a bare number.</summary>
    private static string Explain(int code) => code switch
    {
        1058 or 1060 => "O serviço de restauração do Windows está desligado. Ligue a Proteção do Sistema e tente de novo.",
        5 => "O Windows negou o acesso. Abra o SuperPack como administrador.",
        1 or 2 => "O Windows não conseguiu criar o ponto. A Proteção do Sistema pode estar desligada para o disco C:.",
        _ => "O Windows devolveu o código " + code + ".",
    };

    /// <summary>
    /// Dates before yesterday use the full pt-BR date; the time is always 24-hour.
    /// </summary>
    public static string DisplayDate(System.DateTime localTime, System.DateTime nowLocal)
    {
        var ci = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        string time = localTime.ToString("HH:mm", ci);
        if (localTime.Date == nowLocal.Date) return "Hoje, " + time;
        if (localTime.Date == nowLocal.Date.AddDays(-1)) return "Ontem, " + time;
        return localTime.ToString("dd/MM/yyyy", ci) + " " + time;
    }

    /// <summary>
    /// From 60 days on, months are counted as 30-day blocks, so 75 days reads "há 2 meses"; a
    /// future time reads "agora há pouco".
    /// </summary>
    public static string Age(System.DateTime localTime, System.DateTime nowLocal)
    {
        var span = nowLocal - localTime;
        if (span.TotalMinutes < 1) return "agora há pouco";
        if (span.TotalMinutes < 60) { int m = (int)span.TotalMinutes; return "há " + m + (m == 1 ? " minuto" : " minutos"); }
        if (span.TotalHours < 24) { int h = (int)span.TotalHours; return "há " + h + (h == 1 ? " hora" : " horas"); }
        if (span.TotalDays < 60) { int d = (int)span.TotalDays; return "há " + d + (d == 1 ? " dia" : " dias"); }
        int mo = (int)(span.TotalDays / 30);
        return "há " + mo + " meses";
    }
}
