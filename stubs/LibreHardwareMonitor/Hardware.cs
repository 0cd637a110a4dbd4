// Stand-in for the LibreHardwareMonitor library (LibreHardwareMonitor.Hardware): only the members SuperPack calls.
// It reads what this machine exposes: CPU load (/proc/stat), clocks (/proc/cpuinfo), memory (/proc/meminfo),
// disk activity (/proc/diskstats) and temperatures from /sys/class/hwmon and /sys/class/thermal where present.
using System.Globalization;
using System.IO;

namespace LibreHardwareMonitor.Hardware;

public enum SensorType { Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level, Factor, Data, SmallData, Throughput, Energy }

public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Network, Cooler, EmbeddedController, Psu, Battery }

public sealed class Identifier
{
    private readonly string _path;
    public Identifier(string path) => _path = path;
    public override string ToString() => _path;
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    float? Max { get; }
    Identifier Identifier { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public sealed class Computer
{
    private readonly List<IHardware> _hardware = new();
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }
    public IList<IHardware> Hardware => _hardware;

    public void Open()
    {
        _hardware.Clear();
        if (IsCpuEnabled) _hardware.Add(new Cpu());
        if (IsMemoryEnabled) _hardware.Add(new Memory());
        // The physical disks: the block devices backed by a device (not loop, ram or zram).
        if (IsStorageEnabled)
            foreach (var dev in Directory.GetDirectories("/sys/block").Where(d => Directory.Exists(Path.Combine(d, "device"))))
                _hardware.Add(new Storage(Path.GetFileName(dev)));
    }

    public void Close() => _hardware.Clear();

    public sealed class Sensor : ISensor
    {
        public Sensor(string hw, string name, SensorType type, int index)
        {
            Name = name; SensorType = type;
            Identifier = new Identifier("/" + hw + "/" + type.ToString().ToLowerInvariant() + "/" + index);
        }
        public string Name { get; }
        public SensorType SensorType { get; }
        private float? _value;
        public float? Value { get => _value; set { _value = value; if (value > Max || Max is null) Max = value; } }
        public float? Max { get; private set; }
        public Identifier Identifier { get; }
    }

    public abstract class Device : IHardware
    {
        protected readonly List<Sensor> List = new();
        public abstract HardwareType HardwareType { get; }
        public string Name { get; protected set; } = "";
        public ISensor[] Sensors => List.ToArray();
        public IHardware[] SubHardware => Array.Empty<IHardware>();
        public abstract void Update();

        protected Sensor Get(string hw, string name, SensorType type)
        {
            var s = List.Find(x => x.Name == name && x.SensorType == type);
            if (s == null) List.Add(s = new Sensor(hw, name, type, List.Count(x => x.SensorType == type)));
            return s;
        }

        protected static string[] Lines(string path) { try { return File.ReadAllLines(path); } catch { return Array.Empty<string>(); } }
        protected static string Text(string path) { try { return File.ReadAllText(path).Trim(); } catch { return ""; } }
        protected static float? Num(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    public sealed class Cpu : Device
    {
        private long _idle, _total;

        public Cpu() => Name = Lines("/proc/cpuinfo").Where(l => l.StartsWith("model name")).Select(l => l.Split(':')[1].Trim()).FirstOrDefault() ?? "CPU";

        public override HardwareType HardwareType => HardwareType.Cpu;

        public override void Update()
        {
            // Total load from /proc/stat between two updates (idle + iowait counted as idle).
            var f = Lines("/proc/stat").FirstOrDefault(l => l.StartsWith("cpu "))?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
            if (f is { Length: >= 5 })
            {
                long idle = f[3] + f[4], total = f.Sum();
                if (_total > 0 && total > _total) Get("cpu", "CPU Total", SensorType.Load).Value = (float)(100.0 * (1 - (double)(idle - _idle) / (total - _total)));
                _idle = idle; _total = total;
            }
            int core = 1;
            foreach (var l in Lines("/proc/cpuinfo").Where(l => l.StartsWith("cpu MHz")))
                Get("cpu", "Core #" + core++, SensorType.Clock).Value = Num(l.Split(':')[1].Trim());
            // Package temperature: hwmon coretemp/k10temp/zenpower, else the x86_pkg_temp thermal zone.
            foreach (var dir in Dirs("/sys/class/hwmon"))
                if (Text(Path.Combine(dir, "name")) is "coretemp" or "k10temp" or "zenpower" && Num(Text(Path.Combine(dir, "temp1_input"))) is { } t)
                { Get("cpu", "CPU Package", SensorType.Temperature).Value = t / 1000f; return; }
            foreach (var dir in Dirs("/sys/class/thermal"))
                if (Text(Path.Combine(dir, "type")) is "x86_pkg_temp" or "cpu-thermal" or "acpitz" && Num(Text(Path.Combine(dir, "temp"))) is { } t)
                { Get("cpu", "CPU Package", SensorType.Temperature).Value = t / 1000f; return; }
        }

        private static string[] Dirs(string root) { try { return Directory.GetDirectories(root); } catch { return Array.Empty<string>(); } }
    }

    public sealed class Memory : Device
    {
        public Memory() => Name = "Generic Memory";

        public override HardwareType HardwareType => HardwareType.Memory;

        public override void Update()
        {
            float Kb(string key) => Num(Lines("/proc/meminfo").FirstOrDefault(l => l.StartsWith(key + ":"))?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1] ?? "") ?? 0;
            float total = Kb("MemTotal"), avail = Kb("MemAvailable");
            if (total <= 0) return;
            Get("ram", "Memory", SensorType.Load).Value = (total - avail) / total * 100f;
            Get("ram", "Memory Used", SensorType.Data).Value = (total - avail) / 1048576f;
            Get("ram", "Memory Available", SensorType.Data).Value = avail / 1048576f;
        }
    }

    public sealed class Storage : Device
    {
        private readonly string _dev;
        private long _busyMs, _at;

        public Storage(string dev)
        {
            _dev = dev;
            Name = Text("/sys/block/" + dev + "/device/model") is { Length: > 0 } model ? model : dev;
        }

        public override HardwareType HardwareType => HardwareType.Storage;

        public override void Update()
        {
            // "Total Activity": the share of time the disk was busy between two updates (io_ticks, the 10th counter).
            var f = Lines("/proc/diskstats").Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .FirstOrDefault(x => x.Length > 12 && x[2] == _dev);
            if (f is null) return;
            long busy = long.Parse(f[12]), at = System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
            if (_at > 0 && at > _at) Get("hdd", "Total Activity", SensorType.Load).Value = (float)Math.Min(100.0, 100.0 * (busy - _busyMs) / (at - _at));
            _busyMs = busy; _at = at;
        }
    }
}
