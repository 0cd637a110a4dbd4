/*
 * A disposable source that returns a list of sensor readings on each Read call.
 */
namespace ObvoTor.SuperPack.Core.Technician;

public interface ITechSensorSource : IDisposable
{
    IReadOnlyList<TechReading> Read();
}
