namespace ObvoTor.SuperPack.Core.Games;

/// <summary>O que havia num valor de registro antes de um ajuste mexer nele.</summary>
public sealed class BackupItem
{
    public bool Existed { get; set; }
    public long Number { get; set; }
    public string? Text { get; set; }
    public string Kind { get; set; } = "DWord";
}

/// <summary>Guarda o que era antes de mexer, para o "voltar ao padrão" devolver o que o jogador tinha.</summary>
public sealed class BackupStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public BackupStore(string? path = null) =>
        _path = path ?? Path.Combine(SolritraInfo.WorkDir, "..", "backups", "game-tweaks.json");

    private Dictionary<string, BackupItem> Load()
    {
        try
        {
            // A missing, unreadable or corrupt file counts as empty, and the next Save overwrites
            // it.
            return File.Exists(_path)
                ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, BackupItem>>(File.ReadAllText(_path)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    private void Save(Dictionary<string, BackupItem> d)
    {
        // GetFullPath resolves the ".." in the default path before the directory is taken.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(d, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// The key is "tweakId|hive|path|name", so two tweaks that touch the same value keep separate
    /// originals.
    /// </summary>
    private static string K(string tweakId, RegSetting s) => tweakId + "|" + s.Key;

    /// <summary>Guarda só a primeira vez: aplicar duas vezes não pode trocar o "original" pelo valor já alterado.</summary>
    public void Remember(string tweakId, RegSetting s, object? current)
    {
        // The lock serializes load, modify and save within this instance only.
        lock (_gate)
        {
            var d = Load();
            if (d.ContainsKey(K(tweakId, s))) return;
            var item = new BackupItem { Existed = current is not null, Kind = s.Kind.ToString() };
            if (current is not null)
            {
                // DWords are saved unsigned: an int -1 is recorded as 4294967295, which fits in
                // the long.
                if (s.Kind == RegKind.DWord) item.Number = (uint)Convert.ToInt32(current);
                else item.Text = Convert.ToString(current);
            }
            d[K(tweakId, s)] = item;
            Save(d);
        }
    }

    public BackupItem? Recall(string tweakId, RegSetting s)
    {
        lock (_gate)
        {
            return Load().TryGetValue(K(tweakId, s), out var it) ? it : null;
        }
    }

    public void Forget(string tweakId, RegSetting s)
    {
        lock (_gate)
        {
            var d = Load();
            if (d.Remove(K(tweakId, s))) Save(d);
        }
    }
}

/// <summary>Tudo o que um ajuste pode tocar, e nada além: registro de máquina, registro do jogador e prioridade da CPU.</summary>
public sealed class TweakContext
{
    public required IRegistryAccess Reg { get; init; }
    public required ICpuPriority Cpu { get; init; }
    public required BackupStore Backup { get; init; }

    /// <summary>Chamado depois que um ajuste que mexe no mouse é aplicado ou desfeito.</summary>
    public Action? AfterMouseChange { get; init; }
}
