// STAND-IN for Windows System Restore (WMI root\default:SystemRestore), which Mono does not have
// (ManagementObjectSearcher throws NotImplementedException). Belongs to the Core library. It keeps the
// points in a JSON file, so list/create/restore run through RestorePointService; a restore only records
// the chosen point in the file (nothing is rolled back) and the restart goes to shutdown.exe as on Windows.
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Restore;

public sealed class FileRestoreBackend : IRestoreBackend
{
    private sealed class Data
    {
        public List<RestorePoint> Points { get; set; } = new();
        public int? RestoreAtBoot { get; set; }
    }

    private readonly string _path;

    public FileRestoreBackend(string? path = null)
        => _path = path ?? Path.Combine(SolritraInfo.ProgramDataDir, "pontos-de-restauracao.json");

    private Data Load() => File.Exists(_path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(_path)) ?? new() : new();

    private void Save(Data d)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(d));
    }

    public Task<IReadOnlyList<RestorePoint>> ListAsync() => Task.FromResult<IReadOnlyList<RestorePoint>>(Load().Points);

    public Task EnableProtectionAsync() => Task.CompletedTask;

    public Task<int> CreateAsync(string description)
    {
        var d = Load();
        d.Points.Add(new RestorePoint
        {
            SequenceNumber = d.Points.Count == 0 ? 1 : d.Points.Max(p => p.SequenceNumber) + 1,
            Description = description, CreatedLocal = DateTime.Now, Type = 12,
        });
        Save(d);
        return Task.FromResult(0);
    }

    public Task<int> RestoreAsync(int sequenceNumber)
    {
        var d = Load();
        if (d.Points.All(p => p.SequenceNumber != sequenceNumber)) return Task.FromResult(1);
        d.RestoreAtBoot = sequenceNumber;
        Save(d);
        return Task.FromResult(0);
    }

    public void RestartNow() => new WmiRestoreBackend().RestartNow();
}
