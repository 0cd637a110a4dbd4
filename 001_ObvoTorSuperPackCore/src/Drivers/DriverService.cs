/*
 * Lists Windows devices and their drivers, searches Windows Update for driver updates, installs
 * one chosen update and exports the current drivers, all by running PowerShell or DISM through the
 * injected ICommandRunner. Each PowerShell script prints one compressed JSON object, which is
 * parsed into DriverDevice, DriverUpdate or ServiceChange records. Scan chains the steps:
 * inventory, then switching on the update services, then searching and matching updates, and
 * finally restoring the services in a finally block. Service changes are written to StatePath, so
 * RestorePending can undo them later if restoring never ran.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Formatacao;
using ObvoTor.SuperPack.Core.Tools;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Drivers;

public sealed class DriverService
{
    /// <summary>
    /// Only these service names are switched on by TurnOnServices, and only these names are
    /// accepted by RestoreServices, so other names found in a saved state file are ignored.
    /// </summary>
    public static readonly string[] WuServices = { "wuauserv", "bits", "cryptsvc" };

    private readonly ICommandRunner _runner;
    private readonly string _baseDir;
    /// <summary>
    /// Clock used to classify driver age and to name export folders. The default calls DateTime.Now
    /// on every use, so a long-lived instance keeps seeing the current time.
    /// </summary>
    private readonly Func<DateTime> _now;

    public DriverService(ICommandRunner runner, string? baseDir = null, Func<DateTime>? now = null)
    {
        _runner = runner;
        // The base directory holds both servicos.json and the "antes" export folders.
        _baseDir = baseDir ?? Path.Combine(SolritraInfo.ProgramDataDir, "drivers");
        _now = now ?? (() => DateTime.Now);
    }

    public string StatePath => Path.Combine(_baseDir, "servicos.json");

    /// <summary>
    /// Signed-driver data is joined to each PnP entity by DeviceID. A device with no signed driver
    /// still appears, with empty provider and version and an empty date.
    /// </summary>
    private const string InventoryScript =
        "$sig = @{}\n" +
        "foreach ($s in (Get-CimInstance Win32_PnPSignedDriver)) { if ($s.DeviceID) { $sig[$s.DeviceID] = $s } }\n" +
        "$list = foreach ($d in (Get-CimInstance Win32_PnPEntity)) {\n" +
        "  $s = $sig[$d.DeviceID]\n" +
        "  $date = ''\n" +
        "  if ($s -and $s.DriverDate) { $date = ([datetime]$s.DriverDate).ToString('yyyy-MM-dd') }\n" +
        "  $hw = @(); if ($d.HardwareID) { $hw = @($d.HardwareID) }\n" +
        "  [pscustomobject]@{ name = \"$($d.Name)\"; cls = \"$($d.PNPClass)\"; id = \"$($d.DeviceID)\"; err = [int]$d.ConfigManagerErrorCode; hw = $hw; prov = \"$($s.DriverProviderName)\"; ver = \"$($s.DriverVersion)\"; date = $date }\n" +
        "}\n" +
        "[pscustomobject]@{ devices = @($list) } | ConvertTo-Json -Compress -Depth 4";

    public List<DriverDevice> Inventory(out string error)
    {
        error = "";
        // The timeout is 180000 ms, which is three minutes.
        var r = FormatPs.Run(_runner, FormatPs.Guard(InventoryScript), 180000);
        if (FormatPs.Failed(r))
        {
            error = FormatPs.ErrorText(r);
            return new List<DriverDevice>();
        }
        // A missing or non-array "devices" field is reported as an error. A real empty inventory
        // instead returns an empty list with an empty error.
        if (FormatPs.Json(r.Output) is not JsonElement root
            || !root.TryGetProperty("devices", out var arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            error = "O Windows devolveu a lista de dispositivos num formato inesperado.";
            return new List<DriverDevice>();
        }

        // The clock is read once, so every device in this pass is classified against the same
        // moment.
        var today = _now();
        var list = new List<DriverDevice>();
        foreach (var el in arr.EnumerateArray())
        {
            var id = FormatPs.Str(el, "id");
            // Entries without a DeviceID are skipped, because the ID is the device's key.
            if (id.Length == 0) continue;
            var d = new DriverDevice
            {
                Name = FormatPs.Str(el, "name"),
                DeviceClass = FormatPs.Str(el, "cls"),
                DeviceId = id,
                ErrorCode = FormatPs.Int(el, "err"),
                Provider = FormatPs.Str(el, "prov"),
                Version = FormatPs.Str(el, "ver"),
                Date = ParseDate(FormatPs.Str(el, "date")),
            };
            // "hw" is accepted either as an array or as a lone string, and empty strings are
            // dropped in both cases.
            if (el.TryGetProperty("hw", out var hw))
            {
                if (hw.ValueKind == JsonValueKind.Array)
                {
                    foreach (var h in hw.EnumerateArray())
                        if (h.ValueKind == JsonValueKind.String && h.GetString()!.Length > 0)
                            d.HardwareIds.Add(h.GetString()!);
                }
                else if (hw.ValueKind == JsonValueKind.String && hw.GetString()!.Length > 0)
                {
                    d.HardwareIds.Add(hw.GetString()!);
                }
            }
            // Fallback name: a device with no name but class "Net" is shown as "Net". With neither
            // a name nor a class, it gets the generic label.
            if (d.Name.Length == 0) d.Name = d.DeviceClass.Length > 0 ? d.DeviceClass : "Dispositivo desconhecido";
            DriverClassifier.Classify(d, today);
            list.Add(d);
        }
        return list;
    }

    private static DateTime? ParseDate(string s)
    {
        // Only an exact yyyy-MM-dd string is accepted. Anything else, including an empty string,
        // yields null.
        if (!DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return null;
        // Years up to 1990 count as no date: "1990-05-01" gives null, while "1991-01-01" is kept.
        return d.Year <= 1990 ? null : d;
    }

    /// <summary>
    /// Asks for driver updates that are neither installed nor hidden. The UpdateID and revision of
    /// each are what Install later uses to find the same update again.
    /// </summary>
    private const string SearchScript =
        "$s = New-Object -ComObject Microsoft.Update.Session\n" +
        "$r = $s.CreateUpdateSearcher().Search(\"IsInstalled=0 and Type='Driver' and IsHidden=0\")\n" +
        "$o = foreach ($u in $r.Updates) {\n" +
        "  $date = ''; if ($u.DriverVerDate) { $date = ([datetime]$u.DriverVerDate).ToString('yyyy-MM-dd') }\n" +
        "  [pscustomobject]@{ id = \"$($u.Identity.UpdateID)\"; rev = [int]$u.Identity.RevisionNumber; title = \"$($u.Title)\"; cls = \"$($u.DriverClass)\"; mfr = \"$($u.DriverManufacturer)\"; model = \"$($u.DriverModel)\"; hw = \"$($u.DriverHardwareID)\"; date = $date; size = [long]$u.MaxDownloadSize }\n" +
        "}\n" +
        "[pscustomobject]@{ updates = @($o) } | ConvertTo-Json -Compress -Depth 4";

    public List<DriverUpdate> SearchUpdates(out string error)
    {
        error = "";
        // The timeout is 600000 ms, ten minutes, because the online search can be slow.
        var r = FormatPs.Run(_runner, FormatPs.Guard(SearchScript), 600000);
        if (FormatPs.Failed(r))
        {
            // Failure text goes through Explain, so known Windows Update codes reach the user as
            // plain sentences.
            error = Explain(FormatPs.ErrorText(r));
            return new List<DriverUpdate>();
        }
        if (FormatPs.Json(r.Output) is not JsonElement root
            || !root.TryGetProperty("updates", out var arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            error = "O Windows Update respondeu de um jeito que não entendi.";
            return new List<DriverUpdate>();
        }
        var list = new List<DriverUpdate>();
        foreach (var el in arr.EnumerateArray())
        {
            var id = FormatPs.Str(el, "id");
            // Updates without an ID are skipped, because Install could not address them.
            if (id.Length == 0) continue;
            list.Add(new DriverUpdate
            {
                Id = id,
                Revision = FormatPs.Int(el, "rev"),
                Title = FormatPs.Str(el, "title"),
                DeviceClass = FormatPs.Str(el, "cls"),
                Manufacturer = FormatPs.Str(el, "mfr"),
                Model = FormatPs.Str(el, "model"),
                HardwareId = FormatPs.Str(el, "hw"),
                Date = ParseDate(FormatPs.Str(el, "date")),
                SizeBytes = FormatPs.Long(el, "size"),
            });
        }
        return list;
    }

    /// <summary>Troca erros numéricos do Windows por frases comuns. O original
    /// continua junto, porque o usuário pode mandar para o suporte.</summary>
    public static string Explain(string? raw)
    {
        var s = raw ?? "";
        // The first matching group of code substrings wins. Text that matches none is returned
        // unchanged, and null becomes an empty string. For example, text containing "80070005"
        // becomes the administrator sentence with the original text appended in parentheses.
        if (s.Contains("80072EE7", StringComparison.OrdinalIgnoreCase)
            || s.Contains("80072EFD", StringComparison.OrdinalIgnoreCase)
            || s.Contains("8024402C", StringComparison.OrdinalIgnoreCase)
            || s.Contains("80072EE2", StringComparison.OrdinalIgnoreCase))
            return "Sem conexão com o Windows Update. Confira a internet e tente de novo. (" + s + ")";
        if (s.Contains("80070422", StringComparison.OrdinalIgnoreCase))
            return "O serviço do Windows Update está desligado e não consegui ligar. (" + s + ")";
        if (s.Contains("8024001E", StringComparison.OrdinalIgnoreCase)
            || s.Contains("80240438", StringComparison.OrdinalIgnoreCase))
            return "O Windows Update não está disponível agora (serviço ocupado ou bloqueado por uma política). (" + s + ")";
        if (s.Contains("80070005", StringComparison.OrdinalIgnoreCase))
            return "Acesso negado: abra o SuperPack como administrador. (" + s + ")";
        return s;
    }

    /// <summary>
    /// UPDID and REVNUM are placeholders that Install replaces. A download ResultCode other than 2
    /// or 3 throws. The printed code, hr and reboot fields are read back by Install.
    /// </summary>
    private const string InstallScript =
        "$s = New-Object -ComObject Microsoft.Update.Session\n" +
        "$r = $s.CreateUpdateSearcher().Search(\"UpdateID='UPDID' and RevisionNumber=REVNUM\")\n" +
        "if ($r.Updates.Count -eq 0) { throw 'O Windows Update não oferece mais esse driver.' }\n" +
        "$u = $r.Updates.Item(0)\n" +
        "if (-not $u.EulaAccepted) { $u.AcceptEula() }\n" +
        "$c = New-Object -ComObject Microsoft.Update.UpdateColl\n" +
        "[void]$c.Add($u)\n" +
        "$d = $s.CreateUpdateDownloader(); $d.Updates = $c\n" +
        "$dr = $d.Download()\n" +
        "if ($dr.ResultCode -ne 2 -and $dr.ResultCode -ne 3) { throw ('Falha ao baixar o driver (código ' + $dr.ResultCode + ', ' + ('0x{0:X8}' -f $dr.HResult) + ').') }\n" +
        "$i = $s.CreateUpdateInstaller(); $i.Updates = $c\n" +
        "$ir = $i.Install()\n" +
        "[pscustomobject]@{ code = [int]$ir.ResultCode; hr = ('0x{0:X8}' -f $ir.HResult); reboot = [bool]$ir.RebootRequired } | ConvertTo-Json -Compress";

    public List<ServiceChange> TurnOnServices(out string error)
    {
        error = "";
        // Each name is quoted by FormatPs.Quote and joined with commas, forming the PowerShell
        // array literal that replaces NAMES.
        var names = string.Join(",", WuServices.Select(FormatPs.Quote));
        // A service absent from the system is skipped. A disabled one is set to Manual and a
        // stopped one is started. Only services actually touched are reported, with their original
        // start mode and running state, so they can be put back.
        var script =
            ("$changed = @()\n" +
            "foreach ($n in @(NAMES)) {\n" +
            "  $s = Get-CimInstance Win32_Service -Filter (\"Name='\" + $n + \"'\")\n" +
            "  if (-not $s) { continue }\n" +
            "  $wasRunning = ($s.State -eq 'Running')\n" +
            "  $mode = \"$($s.StartMode)\"\n" +
            "  $did = $false\n" +
            "  if ($mode -eq 'Disabled') { Set-Service -Name $n -StartupType Manual; $did = $true }\n" +
            "  if (-not $wasRunning) { Start-Service -Name $n -ErrorAction SilentlyContinue; $did = $true }\n" +
            "  if ($did) { $changed += [pscustomobject]@{ name = $n; mode = $mode; running = $wasRunning } }\n" +
            "}\n" +
            "[pscustomobject]@{ changed = @($changed) } | ConvertTo-Json -Compress -Depth 4")
            .Replace("NAMES", names);

        var r = FormatPs.Run(_runner, FormatPs.Guard(script), 120000);
        if (FormatPs.Failed(r))
        {
            error = FormatPs.ErrorText(r);
            return new List<ServiceChange>();
        }
        var list = new List<ServiceChange>();
        // Unparsable output is not treated as an error here: the list simply stays empty.
        if (FormatPs.Json(r.Output) is JsonElement root && root.TryGetProperty("changed", out var arr)
            && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
                list.Add(new ServiceChange
                {
                    Name = FormatPs.Str(el, "name"),
                    Mode = FormatPs.Str(el, "mode"),
                    WasRunning = FormatPs.Bool(el, "running"),
                });
        }
        // The state is saved right away, before any search, so an interrupted scan still leaves a
        // record for RestorePending. An empty list deletes the file instead.
        SaveChanges(list);
        return list;
    }

    public bool RestoreServices(IReadOnlyCollection<ServiceChange> changes)
    {
        // With nothing to undo, any stale state file is removed and the call succeeds.
        if (changes.Count == 0)
        {
            ClearChanges();
            return true;
        }
        var sb = new StringBuilder();
        foreach (var c in changes.Where(c => WuServices.Contains(c.Name, StringComparer.OrdinalIgnoreCase)))
        {
            // Start mode "Auto" maps to Automatic, "Disabled" stays Disabled, and any other value
            // becomes Manual. For example, {bits, Auto, WasRunning=false} gives Stop-Service bits,
            // then Set-Service bits -StartupType Automatic.
            var mode = c.Mode.Equals("Disabled", StringComparison.OrdinalIgnoreCase) ? "Disabled"
                     : c.Mode.Equals("Auto", StringComparison.OrdinalIgnoreCase) ? "Automatic" : "Manual";
            // Only services that were stopped before are stopped again. Ones that were already
            // running keep running.
            if (!c.WasRunning) sb.Append($"Stop-Service -Name {FormatPs.Quote(c.Name)} -Force -ErrorAction SilentlyContinue; ");
            sb.Append($"Set-Service -Name {FormatPs.Quote(c.Name)} -StartupType {mode}; ");
        }
        // If every change was filtered out, a no-op "$null" script still runs, so that success
        // clears the state file.
        var r = FormatPs.Run(_runner, FormatPs.Guard(sb.Length == 0 ? "$null" : sb.ToString()), 120000);
        // State is cleared only on success, so a failed restore can be retried later through
        // RestorePending.
        if (!FormatPs.Failed(r)) ClearChanges();
        return !FormatPs.Failed(r);
    }

    public bool RestorePending()
    {
        var p = LoadChanges();
        // Nothing pending counts as success, and no PowerShell runs.
        return p.Count == 0 || RestoreServices(p);
    }

    /// <summary>
    /// The state file is read again on every access.
    /// </summary>
    public List<ServiceChange> PendingChanges => LoadChanges();

    private void SaveChanges(List<ServiceChange> list)
    {
        try
        {
            // An empty list removes the old state file instead of writing an empty array.
            if (list.Count == 0) { ClearChanges(); return; }
            Directory.CreateDirectory(_baseDir);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(list));
        }
        catch
        {
            // Sem estado salvo, o pior caso é o Windows Update ficar ligado.
        }
    }

    private List<ServiceChange> LoadChanges()
    {
        try
        {
            if (!File.Exists(StatePath)) return new List<ServiceChange>();
            // A missing, unreadable or corrupt file gives an empty list, which means nothing is
            // pending.
            return JsonSerializer.Deserialize<List<ServiceChange>>(File.ReadAllText(StatePath)) ?? new List<ServiceChange>();
        }
        catch
        {
            return new List<ServiceChange>();
        }
    }

    private void ClearChanges()
    {
        try { if (File.Exists(StatePath)) File.Delete(StatePath); }
        catch
        {
        }
    }

    /// <summary>
    /// Progress messages go to say, when one is given. TotalDevices counts only devices that
    /// DriverClassifier.IsPhysical accepts, while Devices keeps all of them.
    /// </summary>
    public DriverScan Scan(Action<string>? say = null)
    {
        var scan = new DriverScan();
        say?.Invoke("Listando os dispositivos do PC…");
        var devices = Inventory(out var invErr);
        scan.InventoryError = invErr;
        scan.Devices.AddRange(devices);
        scan.TotalDevices = devices.Count(d => DriverClassifier.IsPhysical(d.DeviceId));
        // An inventory error ends the scan before any service is touched.
        if (invErr.Length > 0) return scan;

        say?.Invoke("Conferindo o Windows Update…");
        var changed = TurnOnServices(out var svcErr);
        scan.ServicesTurnedOn.AddRange(changed.Select(c => c.Name));

        try
        {
            say?.Invoke("Procurando drivers novos no Windows Update… (pode levar de 1 a 3 minutos)");
            var updates = SearchUpdates(out var searchErr);
            if (searchErr.Length > 0)
            {
                // A service error is appended only when the search also fails; a service error on
                // its own does not stop the search.
                scan.SearchError = svcErr.Length > 0 ? searchErr + " (" + svcErr + ")" : searchErr;
            }
            else
            {
                // SearchDone and matching happen only after a successful search, so a failed
                // search leaves the devices unmatched.
                scan.SearchDone = true;
                DriverClassifier.Match(scan.Devices, updates, scan.OtherUpdates);
            }
        }
        finally
        {
            // Os serviços voltam ao estado de antes, ligado ou não.
            RestoreServices(changed);
        }
        return scan;
    }

    public DriverInstallResult Install(DriverUpdate update)
    {
        // The Id must be 8 to 40 hex digits or hyphens before it is pasted into the script text.
        // Anything else fails without running PowerShell.
        if (!System.Text.RegularExpressions.Regex.IsMatch(update.Id, "^[0-9a-fA-F-]{8,40}$"))
            return new DriverInstallResult { Message = "Identificador de driver inválido." };
        // The revision is formatted with the invariant culture, so the digits in the search filter
        // don't depend on the user's locale.
        var script = InstallScript.Replace("UPDID", update.Id).Replace("REVNUM", update.Revision.ToString(CultureInfo.InvariantCulture));
        // The timeout is 1800000 ms, thirty minutes, to cover both the download and the install.
        var r = FormatPs.Run(_runner, FormatPs.Guard(script), 1800000);
        if (FormatPs.Failed(r))
            return new DriverInstallResult { Message = Explain(FormatPs.ErrorText(r)) };
        if (FormatPs.Json(r.Output) is not JsonElement root)
            return new DriverInstallResult { Message = "O Windows Update não disse se instalou." };

        var code = FormatPs.Int(root, "code");
        var reboot = FormatPs.Bool(root, "reboot");
        // Install ResultCode 2 is success and 3 is success with a warning; both pass on the reboot
        // flag. Code 5 is reported as interrupted, and any other code is shown together with its
        // HRESULT.
        return code switch
        {
            2 => new DriverInstallResult { Ok = true, RebootRequired = reboot, Message = reboot ? "Instalado. Reinicie o PC para terminar." : "Instalado." },
            3 => new DriverInstallResult { Ok = true, RebootRequired = reboot, Message = "Instalado, com avisos do Windows." + (reboot ? " Reinicie o PC para terminar." : "") },
            5 => new DriverInstallResult { Message = "A instalação foi interrompida." },
            _ => new DriverInstallResult { Message = "O Windows não conseguiu instalar (código " + code + ", " + FormatPs.Str(root, "hr") + ")." },
        };
    }

    public (bool Ok, string Path, long Bytes, string Error) ExportCurrent()
    {
        // Each export gets its own "antes\yyyyMMdd-HHmmss" folder under the base directory,
        // stamped with the injected clock.
        var dir = Path.Combine(_baseDir, "antes", _now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        try { Directory.CreateDirectory(dir); }
        catch (Exception e) { return (false, dir, 0, "Não consegui criar a pasta da cópia: " + e.Message); }
        // The timeout is 1200000 ms, twenty minutes. The destination is quoted so paths with
        // spaces stay one argument.
        var r = _runner.Run("dism.exe", "/online /export-driver /destination:\"" + dir + "\"", 1200000);
        // A timeout or a nonzero exit both fail. The ExitCode is reported as it stands, even on a
        // timeout.
        if (r.TimedOut || r.ExitCode != 0)
            return (false, dir, 0, "O DISM não conseguiu copiar os drivers (código " + r.ExitCode + ").");
        long bytes = 0;
        // The size total is best effort: if enumeration fails, bytes stays 0 and the export is
        // still reported as successful.
        try { bytes = new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch
        {
        }
        return (true, dir, bytes, "");
    }
}
