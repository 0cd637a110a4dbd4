/*
 * Turns per-game NVIDIA driver profile settings on and off through an INvidiaDrs session, and
 * keeps a JSON state file recording, for each exe name, which options SuperPack changed and what
 * each was before. Read and Status only open the driver database, find the profile linked to the
 * exe and compare its DWORD values with Options. Enable copies the driver database files first,
 * creates and links a profile when none exists, records the old value the first time an option is
 * touched, then writes, saves and reads back, removing a profile it just created if any step
 * fails. Disable restores the recorded values, or deletes the whole profile when SuperPack created
 * it and every recorded option is being removed. Each operation gets a fresh session from the
 * factory, disposes it at the end, and reloads the state file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Games;

public sealed class NvidiaGamePower
{
    /// <summary>Id da configuração "Energia da placa em desempenho máximo".</summary>
    public const uint PowerSetting = 274197361u;

    /// <summary>
    /// The value Status and Read treat as "Applied" for the power option.
    /// </summary>
    public const uint PreferMaximum = 1u;

    /// <summary>
    /// Called once per operation; each returned session lives only inside that operation's using
    /// block.
    /// </summary>
    private readonly Func<INvidiaDrs> _drs;
    private readonly string _statePath;
    private readonly string _drsDir;
    private readonly string _backupDir;

    public NvidiaGamePower(Func<INvidiaDrs>? drs = null, string? statePath = null, string? drsDir = null, string? backupDir = null)
    {
        _drs = drs ?? (() => new NvapiDrs());
        // The state file sits in the same backups folder that BackupDatabase fills.
        _statePath = statePath ?? Path.Combine(SolritraInfo.ProgramDataDir, "backups", "nvidia-jogos.json");
        // Read only by BackupDatabase, which copies the nvdrsdb*.bin files found here.
        _drsDir = drsDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NVIDIA Corporation", "Drs");
        _backupDir = backupDir ?? Path.Combine(SolritraInfo.ProgramDataDir, "backups");
    }

    /// <summary>Nome do .exe tirado do caminho de um jogo: é assim que o driver acha o jogo.</summary>
    public static string ExeName(string exePath)
        => Path.GetFileName((exePath ?? "").Trim().Trim('"'));

    /// <summary>Nome do perfil que o SuperPack cria.</summary>
    public static string ProfileNameFor(string gameName) => "SOLRITRA - " + (gameName ?? "").Trim();

    /// <summary>Os ajustes por jogo que a tela de detalhe mostra.</summary>
    public static readonly IReadOnlyList<NvOption> Options = new NvOption[]
    {
        new("power", "Energia da placa em desempenho máximo",
            "A placa não baixa o clock enquanto o jogo roda.",
            PowerSetting, PreferMaximum),
        new("latency", "Fila de quadros curta (menos atraso)",
            "A placa prepara só 1 quadro à frente: o que você faz aparece na tela mais cedo.",
            8102046u, 1u),
        new("texture", "Filtragem de textura em alto desempenho",
            "Texturas um pouco menos suavizadas, em troca de mais FPS em placas médias.",
            13510289u, 20u),
        new("vsync", "Sincronia vertical desligada",
            "Tira o atraso da sincronia, mas pode aparecer rasgo na imagem. Bom em jogo competitivo.",
            11041231u, 138504007u),
    };

    /// <summary>
    /// First throws on an unknown id. In Disable that exception is caught and returned as a
    /// failure.
    /// </summary>
    private static NvOption Opt(string id) => Options.First(o => o.Id == id);

    // ---------------- estado do SuperPack (o que cada um mudou e como era antes) ----------------

    private Dictionary<string, Entry> Load()
    {
        // Exe names are matched case-insensitively, so "Game.exe" and "game.exe" share one record.
        var result = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        // Any read or parse error leaves the dictionary empty, so an unreadable file behaves as if
        // SuperPack had changed nothing.
        try
        {
            if (File.Exists(_statePath))
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_statePath)) ?? new())
                {
                    var e = kv.Value;
                    e.Settings ??= new();
                    // An entry with no Settings has its top-level HadValue/Previous copied in as
                    // the "power" option, so older files keep working with the per-option logic.
                    if (e.Settings.Count == 0) // arquivo antigo: só tinha a energia, no formato antigo
                        e.Settings["power"] = new Prev { HadValue = e.HadValue, Previous = e.Previous };
                    result[kv.Key] = e;
                }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Write errors are swallowed; callers still report success for the driver change.
    /// </summary>
    private void Save(Dictionary<string, Entry> d)
    {
        try
        {
            // GetFullPath lets a relative state path still produce a parent folder to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_statePath))!);
            File.WriteAllText(_statePath, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Each call re-reads the state file from disk.
    /// </summary>
    public bool HasRecord(string exePath) => Load().ContainsKey(ExeName(exePath));

    public bool HasRecord(string exePath, string optionId)
        => Load().TryGetValue(ExeName(exePath), out var e) && e.Settings.ContainsKey(optionId);

    // ---------------- leitura dos ajustes que este perfil tem ----------------

    public GameOptionsResult Read(string exePath)
    {
        // ExeName trims spaces and surrounding quotes before taking the file name, so
        // "\"C:\\Jogos\\x.exe\" " gives "x.exe".
        var exe = ExeName(exePath);
        if (exe.Length == 0)
            return new GameOptionsResult { Message = "Este jogo não tem um programa (.exe) conhecido." };
        try
        {
            using var drs = _drs();
            if (!drs.Open(out var readError)) return new GameOptionsResult { Message = readError };
            var profile = drs.FindByExe(exe);
            var states = new Dictionary<string, GamePowerStatus>();
            foreach (var o in Options)
            {
                // An option counts only when the value is stored on this profile. Example: latency
                // at 1 gives Applied, 3 gives Other, and an inherited or absent value gives
                // NotApplied.
                var v = profile == null ? null : drs.GetDword(profile, o.Setting);
                states[o.Id] = v is not { OnProfile: true } ? GamePowerStatus.NotApplied
                    : v.Value == o.Value ? GamePowerStatus.Applied : GamePowerStatus.Other;
            }
            // Available is true even when no profile exists; every option is then NotApplied and
            // Message explains why.
            return new GameOptionsResult
            {
                Available = true,
                ProfileName = profile?.Name ?? "",
                States = states,
                Message = profile == null ? "O driver ainda não tem um perfil para este jogo." : "",
            };
        }
        catch (Exception ex)
        {
            return new GameOptionsResult { Message = "Não deu para ler os perfis da NVIDIA: " + ex.Message };
        }
    }

    /// <summary>
    /// Same lookup as Read, limited to the power option, with a readable message per state.
    /// </summary>
    public GamePowerResult Status(string exePath)
    {
        var exe = ExeName(exePath);
        if (exe.Length == 0)
            return new GamePowerResult { Status = GamePowerStatus.Unavailable, Message = "Este jogo não tem um programa (.exe) conhecido." };
        try
        {
            using var drs = _drs();
            if (!drs.Open(out var readError))
                return new GamePowerResult { Status = GamePowerStatus.Unavailable, Message = readError };
            var profile = drs.FindByExe(exe);
            if (profile == null)
                return new GamePowerResult { Status = GamePowerStatus.NotApplied, Message = "O driver ainda não tem um perfil para este jogo." };

            var setting = drs.GetDword(profile, PowerSetting);
            if (setting is { OnProfile: true } v)
            {
                return v.Value == PreferMaximum
                    ? new GamePowerResult { Status = GamePowerStatus.Applied, ProfileName = profile.Name, Ok = true, Message = "Energia em desempenho máximo só neste jogo." }
                    : new GamePowerResult { Status = GamePowerStatus.Other, ProfileName = profile.Name, Ok = true, Message = "O perfil do jogo tem outra opção de energia escolhida (valor " + v.Value + ")." };
            }
            // The profile exists but holds no power value of its own, so the driver's global
            // choice applies.
            return new GamePowerResult { Status = GamePowerStatus.NotApplied, ProfileName = profile.Name, Ok = true,
                Message = "O jogo segue a regra geral de energia do driver." };
        }
        catch (Exception ex)
        {
            return new GamePowerResult { Status = GamePowerStatus.Unavailable, Message = "Não deu para ler os perfis da NVIDIA: " + ex.Message };
        }
    }

    /// <summary>
    /// Shortcut for enabling only the power option.
    /// </summary>
    public GamePowerResult Apply(string gameName, string exePath) => Enable(gameName, exePath, Opt("power"));

    public GamePowerResult SetOption(string gameName, string exePath, string optionId, bool on)
    {
        // An unknown id throws here, outside any try, before the driver is opened.
        var opt = Options.FirstOrDefault(x => x.Id == optionId)
            ?? throw new ArgumentException("ajuste desconhecido: " + optionId);
        // Turning an option off goes through Disable and touches only that option's record.
        if (!on) return Disable(exePath, optionId);
        return Enable(gameName, exePath, opt);
    }

    /// <summary>
    /// A null option id makes Disable revert every recorded option for this exe.
    /// </summary>
    public GamePowerResult Undo(string exePath) => Disable(exePath, null);

    private GamePowerResult Enable(string gameName, string exePath, NvOption opt)
    {
        var exe = ExeName(exePath);
        if (exe.Length == 0)
            return Fail("Este jogo não tem um programa (.exe) conhecido: adicione o jogo de novo pela Biblioteca.");

        try
        {
            using var drs = _drs();
            if (!drs.Open(out var openError)) return Fail(openError);

            // The state is loaded after the driver opens, so a failed Open leaves it unread.
            var d = Load();
            var profile = drs.FindByExe(exe);
            var createdNow = false;

            // Rolls back only a profile created during this call, then saves the database; errors
            // during rollback are ignored. The state file is never saved on this path, so the new
            // record is dropped too.
            GamePowerResult Abort(string why)
            {
                if (createdNow) { try { drs.DeleteProfile(profile!); drs.Save(out _); } catch { } }
                return Fail(why);
            }

            // Runs before any change, so the copy reflects the database as it was, even if the
            // change later fails.
            BackupDatabase();

            if (profile == null)
            {
                // If creation returns null, a profile already carrying the SuperPack name is
                // looked up and reused.
                var created = drs.CreateProfile(ProfileNameFor(gameName));
                if (created == null)
                    created = drs.FindByName(ProfileNameFor(gameName));
                if (created == null)
                    return Fail("O driver da NVIDIA não deixou criar o perfil deste jogo.");
                // A profile that cannot be linked to the exe is deleted right away, before
                // createdNow is set.
                if (!drs.AddApplication(created, exe))
                {
                    drs.DeleteProfile(created);
                    return Fail("O driver da NVIDIA não deixou ligar o perfil ao programa do jogo.");
                }
                profile = created;
                createdNow = true;
                d[exe] = new Entry { Exe = exe, At = DateTime.Now, Created = true };
            }
            else if (!d.TryGetValue(exe, out var existing) || existing.Profile != profile.Name)
                d[exe] = new Entry { Exe = exe, At = DateTime.Now };
            var entry = d[exe];
            entry.Profile = profile.Name;

            // anota como o jogador tinha essa opção antes (na primeira vez que mexemos nela)
            if (!entry.Settings.ContainsKey(opt.Id))
            {
                var old = drs.GetDword(profile, opt.Setting);
                // HadValue is false when the value was inherited or missing; Previous is then 0
                // and Disable calls RestoreDefault.
                entry.Settings[opt.Id] = new Prev { HadValue = old is { OnProfile: true }, Previous = old?.Value ?? 0 };
            }

            // escreve SÓ esta opção no perfil do jogo
            if (!drs.SetDword(profile, opt.Setting, opt.Value)) return Abort("O driver da NVIDIA recusou a opção \"" + opt.Title + "\".");
            // The value is committed only when Save succeeds; both failures roll back through
            // Abort.
            if (!drs.Save(out var saveError)) return Abort(saveError);

            // confere lendo de volta o que o driver gravou
            var after = drs.GetDword(profile, opt.Setting);
            // A written value that does not read back as a profile value equal to the option's
            // Value is treated as a failure and rolled back.
            if (after is not { OnProfile: true } || after.Value != opt.Value)
                return Abort("O driver da NVIDIA disse que gravou, mas a opção não ficou. Nada foi mudado de propósito.");

            // The state file is written only after the driver value was verified.
            d[exe] = entry;
            Save(d);
            // For power the message uses a fixed phrase; other options use their Title.
            var what = opt.Id == "power" ? "Energia em desempenho máximo" : opt.Title;
            return new GamePowerResult
            {
                Ok = true,
                Status = GamePowerStatus.Applied,
                ProfileName = profile.Name,
                Message = (entry.Created ? "Criei o perfil \"" + profile.Name + "\" no driver. " : "Usei o perfil \"" + profile.Name + "\" do driver. ") +
                          what + " só neste jogo; o resto do PC continua como estava."
            };
        }
        catch (Exception ex)
        {
            return Fail("Não deu para mexer nos perfis da NVIDIA: " + ex.Message);
        }
    }

    /// <summary>Desfaz UM ajuste (optionId) ou todos (null).</summary>
    private GamePowerResult Disable(string exePath, string? optionId)
    {
        // No empty-name check: an empty exe name is not expected to be in the state, so it falls
        // into the "nothing changed" reply.
        var exe = ExeName(exePath);
        var d = Load();
        // With nothing recorded the call succeeds without opening the driver.
        if (!d.TryGetValue(exe, out var entry) || (optionId != null && !entry.Settings.ContainsKey(optionId)))
            return new GamePowerResult { Ok = true, Status = GamePowerStatus.NotApplied, Message = "O SuperPack não tinha mudado isso neste jogo." };
        try
        {
            using var drs = _drs();
            if (!drs.Open(out var openError)) return Fail(openError);
            // pelo nome guardado primeiro; se não achar, pelo .exe
            var profile = drs.FindByName(entry.Profile) ?? drs.FindByExe(exe);
            if (profile == null)
            {
                // A vanished profile clears the whole record for this exe, even when only one
                // option was being reverted.
                d.Remove(exe); Save(d);
                return new GamePowerResult { Ok = true, Status = GamePowerStatus.NotApplied, Message = "O perfil do jogo já não existe no driver." };
            }
            BackupDatabase();

            // o que vai ser desfeito: um ajuste ou todos
            var which = optionId != null ? new List<string> { optionId } : entry.Settings.Keys.ToList();
            // o SuperPack criou o perfil e todos os ajustes saem: apaga o perfil inteiro
            var deleteProfile = entry.Created && which.Count == entry.Settings.Count;

            bool ok = true;
            if (deleteProfile)
                ok = drs.DeleteProfile(profile);
            else
                foreach (var id in which) // cada ajuste volta do jeito que era antes
                {
                    var o = Opt(id);
                    var prev = entry.Settings[id];
                    // The &= keeps trying the remaining options after one refusal; if any fails,
                    // the state file is left untouched.
                    ok &= prev.HadValue ? drs.SetDword(profile, o.Setting, prev.Previous) : drs.RestoreDefault(profile, o.Setting);
                }
            if (!ok) return Fail("O driver da NVIDIA recusou desfazer.");
            // The state file changes only after the driver save succeeds.
            if (!drs.Save(out var saveError)) return Fail(saveError);

            // True when only "power" is being undone, either alone or because it was the only
            // recorded option.
            var alsoPower = which.All(s => s == "power");
            foreach (var id in which) entry.Settings.Remove(id);
            // A record with no options left is removed so HasRecord reports false.
            if (entry.Settings.Count == 0) d.Remove(exe);
            Save(d);
            return new GamePowerResult
            {
                Ok = true,
                Status = GamePowerStatus.NotApplied,
                ProfileName = entry.Profile,
                Message = deleteProfile ? "Desfeito: apaguei o perfil que o SuperPack criou."
                        : alsoPower ? "Desfeito: a energia do jogo voltou ao que era antes."
                        : optionId == null ? "Desfeito: os ajustes do jogo voltaram ao que eram antes."
                        : "Desfeito: o ajuste do jogo voltou ao que era antes."
            };
        }
        catch (Exception ex)
        {
            return Fail("Não deu para desfazer: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies the nvdrsdb*.bin files into a folder named with the current second; a second call in
    /// the same second reuses the folder and overwrites its files.
    /// </summary>
    private void BackupDatabase()
    {
        try
        {
            // With no driver folder nothing is copied; any other error is swallowed, so a failed
            // copy never blocks a change.
            if (!Directory.Exists(_drsDir)) return;
            var folder = Path.Combine(_backupDir, "nvidia-jogos-drs-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(folder);
            foreach (var f in Directory.GetFiles(_drsDir, "nvdrsdb*.bin"))
                File.Copy(f, Path.Combine(folder, Path.GetFileName(f)), true);
            // guarda só as 5 últimas pra não encher o disco
            foreach (var old in Directory.GetDirectories(_backupDir, "nvidia-jogos-drs-*").OrderByDescending(d => d).Skip(5))
                try { Directory.Delete(old, true); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Failures always carry Ok=false and Unavailable, whatever the real profile state is.
    /// </summary>
    private static GamePowerResult Fail(string msg) => new() { Ok = false, Status = GamePowerStatus.Unavailable, Message = msg };

    /// <summary>
    /// The old value of one option on the profile, as recorded before SuperPack first wrote it.
    /// </summary>
    private sealed class Prev
    {
        public bool HadValue { get; set; }
        public uint Previous { get; set; }
    }

    /// <summary>
    /// Top-level HadValue and Previous are only read when Load migrates old entries; current code
    /// keeps per-option values in Settings.
    /// </summary>
    private sealed class Entry
    {
        /// <summary>
        /// Set only when Enable created the profile; Disable then deletes the whole profile once
        /// its last recorded option is removed.
        /// </summary>
        public bool Created { get; set; }
        public bool HadValue { get; set; }
        public uint Previous { get; set; }
        public DateTime At { get; set; }
        public string Exe { get; set; } = "";
        public string Profile { get; set; } = "";
        public Dictionary<string, Prev> Settings { get; set; } = new();
    }
}
