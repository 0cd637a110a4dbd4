/*
 * Keeps named lists of tweak and service ids in one JSON file, together with a draft list and, for
 * each preset, which ids were applied. Every mutating method holds _gate, calls Load, edits the
 * returned data and calls Save, so each change is a full read-modify-write of the file. LoadAll
 * lays the built-in preset over the stored data on every read. Export and Import move single
 * presets in and out through a separate tagged JSON format.
 */
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Tweaks;

public sealed class TweakPresetStore
{
    public const int MaxName = 40;
    public const string FileKind = "solritra-preset";
    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Set when the file exists but cannot be read, or is malformed and cannot be backed up; while
    /// set, Save writes nothing, so the unread file is not replaced by the empty data Load
    /// returned.
    /// </summary>
    private bool _loadFailed;

    public TweakPresetStore(string path = null) { _path = path ?? System.IO.Path.Combine(SolritraInfo.ProgramDataDir, "history", "presets-otimizacoes.json"); }
    public string FilePath => _path;

    public TweakPresetData LoadAll()
    {
        var d = Load();
        // The stored built-in entry is dropped and rebuilt at index 0, so its ids always come from
        // TweakPresets.BuiltInAllIds; only its Applied list and timestamp carry over from the
        // file. The merged result is not saved.
        var built = d.Presets.FirstOrDefault(p => TweakPresets.IsBuiltIn(p.Name));
        if (built != null) d.Presets.Remove(built);
        d.Presets.Insert(0, new TweakPreset
        {
            Name = TweakPresets.BuiltInName,
            Ids = TweakPresets.BuiltInAllIds.ToList(),
            Applied = built?.Applied ?? new System.Collections.Generic.List<string>(),
            UpdatedUtc = built?.UpdatedUtc ?? default,
            BuiltIn = true,
        });
        return d;
    }

    public TweakPresetData Load()
    {
        lock (_gate)
        {
            // Reset on each call, so one later successful read lets Save write again.
            _loadFailed = false;
            try
            {
                if (System.IO.File.Exists(_path))
                    return JsonSerializer.Deserialize<TweakPresetData>(System.IO.File.ReadAllText(_path)) ?? new TweakPresetData();
            }
            catch (JsonException)
            {
                // A malformed file is copied aside first; if that fails, Save leaves the file alone.
                try { System.IO.File.Copy(_path, _path + ".bak", true); } catch { _loadFailed = true; }
            }
            catch { _loadFailed = true; }
            // A missing file or a malformed one that was backed up yields empty data; after a
            // successful backup, the next Save overwrites the malformed file.
            return new TweakPresetData();
        }
    }

    public void Save(TweakPresetData data)
    {
        lock (_gate)
        {
            if (_loadFailed) return;
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
                System.IO.File.WriteAllText(_path, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }

    public static List<string> Clean(IEnumerable<string> ids)
    {
        var known = new HashSet<string>(TweakCatalog.All.Select(t => t.Id));
        // Keeps ids that the tweak catalog knows or that pass as service ids, drops repeats and
        // keeps first-seen order: with a and b known, input a, x, b, a gives a, b.
        return ids.Where(i => known.Contains(i) || TweakPresets.IsValidServiceId(i)).Distinct().ToList();
    }

    /// <summary>
    /// Returns null when the trimmed name is usable. Otherwise it returns the message for the first
    /// check that fails, in this order: empty, over 40 characters, the built-in name, characters
    /// not allowed in file names.
    /// </summary>
    public static string ValidateName(string name)
    {
        var n = (name ?? "").Trim();
        if (n.Length == 0) return "Dê um nome ao preset.";
        if (n.Length > MaxName) return "O nome pode ter no máximo " + MaxName + " letras.";
        if (TweakPresets.IsBuiltIn(n)) return "Esse nome é do preset que vem com o SuperPack. Escolha outro.";
        if (n.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) return "O nome não pode ter / \\ : * ? \" < > |.";
        return null;
    }

    public void SetDraft(IEnumerable<string> ids, string fromName = "")
    {
        lock (_gate)
        {
            // Load and Save take _gate again on the same thread, which the reentrant lock allows,
            // so the draft edit cannot interleave with another writer.
            var d = Load();
            d.Draft = Clean(ids);
            d.DraftName = fromName;
            Save(d);
        }
    }

    /// <summary>
    /// Goes through LoadAll, so the built-in preset is found even when the file has no entry for
    /// it; names are trimmed and compared without case.
    /// </summary>
    public TweakPreset Get(string name) => LoadAll().Presets.FirstOrDefault(p => p.Name.Equals(name.Trim(), StringComparison.CurrentCultureIgnoreCase));

    public TweakPreset SaveAs(string name, IEnumerable<string> ids)
    {
        lock (_gate)
        {
            var n = name.Trim();
            // The built-in preset cannot be overwritten; the caller gets it back unchanged and
            // nothing is saved.
            if (TweakPresets.IsBuiltIn(n)) return Get(n);
            var d = Load();
            var existing = d.Presets.FirstOrDefault(p => p.Name.Equals(n, StringComparison.CurrentCultureIgnoreCase));
            var preset = new TweakPreset { Name = n, Ids = Clean(ids), Applied = existing?.Applied ?? new List<string>(), UpdatedUtc = DateTime.UtcNow };
            // Replacing in place keeps the old entry's list position and Applied history, while
            // the name takes the new spelling.
            if (existing != null) d.Presets[d.Presets.IndexOf(existing)] = preset; else d.Presets.Add(preset);
            Save(d);
            return preset;
        }
    }

    public bool Delete(string name)
    {
        lock (_gate)
        {
            if (TweakPresets.IsBuiltIn(name)) return false;
            var d = Load();
            var n = d.Presets.RemoveAll(p => p.Name.Equals(name.Trim(), StringComparison.CurrentCultureIgnoreCase));
            // A draft that came from the deleted preset loses its name, but this reaches disk only
            // when a preset was actually removed.
            if (d.DraftName.Equals(name.Trim(), StringComparison.CurrentCultureIgnoreCase)) d.DraftName = "";
            if (n > 0) Save(d);
            return n > 0;
        }
    }

    public bool Rename(string name, string newName)
    {
        lock (_gate)
        {
            if (TweakPresets.IsBuiltIn(name)) return false;
            var d = Load();
            var p = d.Presets.FirstOrDefault(x => x.Name.Equals(name.Trim(), StringComparison.CurrentCultureIgnoreCase));
            if (p == null || ValidateName(newName) != null) return false;
            var n = newName.Trim();
            // The reference check lets a rename change only letter case, such as abc to ABC,
            // without colliding with itself.
            if (d.Presets.Any(x => !ReferenceEquals(x, p) && x.Name.Equals(n, StringComparison.CurrentCultureIgnoreCase))) return false;
            if (d.DraftName.Equals(p.Name, StringComparison.CurrentCultureIgnoreCase)) d.DraftName = n;
            p.Name = n;
            Save(d);
            return true;
        }
    }

    public void RecordApplied(string name, IEnumerable<string> ids)
    {
        lock (_gate)
        {
            var d = Load();
            var p = d.Presets.FirstOrDefault(x => x.Name.Equals(name.Trim(), StringComparison.CurrentCultureIgnoreCase));
            // LoadAll only builds the built-in preset in memory, so the first recorded apply
            // creates the stored entry that keeps its history.
            if (p == null && TweakPresets.IsBuiltIn(name))
            {
                p = new TweakPreset { Name = TweakPresets.BuiltInName, Ids = TweakPresets.BuiltInAllIds.ToList(), UpdatedUtc = DateTime.UtcNow };
                d.Presets.Add(p);
            }
            if (p == null) return;
            // Union in order without repeats: Applied a plus ids b, a gives a, b.
            p.Applied = p.Applied.Concat(ids).Distinct().ToList();
            Save(d);
        }
    }

    public void RemoveApplied(string name, IEnumerable<string> ids)
    {
        lock (_gate)
        {
            var d = Load();
            var p = d.Presets.FirstOrDefault(x => x.Name.Equals(name.Trim(), StringComparison.CurrentCultureIgnoreCase));
            if (p == null || p.Applied.Count == 0) return;
            var gone = new HashSet<string>(ids);
            p.Applied = p.Applied.Where(i => !gone.Contains(i)).ToList();
            Save(d);
        }
    }

    public bool Export(string name, string file)
    {
        var p = Get(name);
        if (p == null) return false;
        try
        {
            // titulos runs parallel to ajustes. Each id gets its catalog tweak title; a service id
            // falls back to the curated service title, then to the bare service name; any other id
            // falls back to the id itself.
            var doc = new Dictionary<string, object>
            {
                ["tipo"] = FileKind,
                ["versao"] = 1,
                ["nome"] = p.Name,
                ["ajustes"] = p.Ids,
                ["titulos"] = p.Ids.Select(i =>
                    TweakCatalog.All.FirstOrDefault(t => t.Id == i)?.Title
                    ?? (TweakPresets.IsService(i)
                        ? WindowsServices.Catalog.FirstOrDefault(x => x.Name.Equals(TweakPresets.ServiceName(i), StringComparison.OrdinalIgnoreCase))?.Title ?? TweakPresets.ServiceName(i)
                        : i)).ToList(),
            };
            var full = System.IO.Path.GetFullPath(file);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
            System.IO.File.WriteAllText(file, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            return true;
        }
        catch { return false; }
    }

    public PresetImport Import(string file)
    {
        try
        {
            using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(file));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("tipo", out var k) || k.GetString() != FileKind || !root.TryGetProperty("ajustes", out var a) || a.ValueKind != JsonValueKind.Array)
                return new PresetImport { Error = "Este arquivo não é um preset do SuperPack." };
            // Non-string array items are dropped before cleaning; unknown lists every distinct raw
            // id that Clean rejected, so the caller can report them.
            var raw = a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()).ToList();
            var clean = Clean(raw);
            var unknown = raw.Distinct().Except(clean).ToList();
            if (clean.Count == 0) return new PresetImport { Error = "O preset não tem nenhum ajuste que este SuperPack conheça.", Unknown = unknown };
            // The built-in name is accepted here only so the suffix loop below turns it into "SOLRITRA
            // OTIMIZAÇÃO (2)".
            var name = root.TryGetProperty("nome", out var nm) && nm.ValueKind == JsonValueKind.String && (ValidateName(nm.GetString()) == null || TweakPresets.IsBuiltIn(nm.GetString()))
                ? nm.GetString().Trim() : System.IO.Path.GetFileNameWithoutExtension(file);
            // If the file name itself is not a valid name, for example because it is too long or
            // has disallowed characters, a fixed name is used instead.
            if (ValidateName(name) != null && !TweakPresets.IsBuiltIn(name)) name = "Preset importado";
            lock (_gate)
            {
                var d = Load();
                var n = name;
                // Appends (2), (3) and so on until the name is neither built-in nor taken:
                // importing Jogos when Jogos and Jogos (2) exist yields Jogos (3).
                for (var i = 2; TweakPresets.IsBuiltIn(n) || d.Presets.Any(p => p.Name.Equals(n, StringComparison.CurrentCultureIgnoreCase)); i++) n = name + " (" + i + ")";
                var preset = new TweakPreset { Name = n, Ids = clean, UpdatedUtc = DateTime.UtcNow };
                d.Presets.Add(preset);
                Save(d);
                return new PresetImport { Preset = preset, Unknown = unknown };
            }
        }
        catch (Exception)
        {
            return new PresetImport { Error = "Não consegui ler o arquivo." };
        }
    }
}
