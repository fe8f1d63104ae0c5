using CncController.Models;

namespace CncController.Hardware;

/// <summary>What the machine back ends (GRBL, Mesa 7i96S, STB4100, LPT) have in common.</summary>
public interface ICncHardware : IDisposable
{
    /// <summary>Which back end this is.</summary>
    ConnectionType ConnectionType { get; }

    /// <summary>True while a device is connected.</summary>
    bool IsConnected { get; }

    /// <summary>True when no device answers and the back end runs simulated.</summary>
    bool IsSimulated { get; }

    /// <summary>Closes the connection to the device.</summary>
    void Disconnect();
}
