// STAND-IN for the Windows performance counters of the "Memory" category that RealMemoryCleaner reads (Standby Cache
// Core, Normal Priority and Reserve Bytes): Mono has none of them. Belongs to the Core library, in the namespace of its
// caller, where it is found before System.Diagnostics. The standby list is the page cache here (Active(file) +
// Inactive(file) in /proc/meminfo, as the GlobalMemoryStatusEx stand-in in stubs/native counts it), all of it at
// normal priority. Compiled only off Windows (Compile.props): a Windows build reads the real counters.
namespace ObvoTor.SuperPack.Core.Games;

internal sealed class PerformanceCounter : IDisposable
{
    private readonly string _counter;

    public PerformanceCounter(string categoryName, string counterName, bool readOnly)
    {
        if (categoryName != "Memory") throw new InvalidOperationException("Category does not exist.");
        _counter = counterName;
    }

    public float NextValue() => _counter switch
    {
        "Standby Cache Normal Priority Bytes" => (Kb("Active(file)") + Kb("Inactive(file)")) * 1024f,
        "Standby Cache Core Bytes" or "Standby Cache Reserve Bytes" => 0,
        _ => throw new InvalidOperationException("Counter '" + _counter + "' does not exist in the specified Category."),
    };

    private static long Kb(string key) =>
        long.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith(key + ":")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);

    public void Dispose() { }
}
