using System.Diagnostics;
using CncController.Models;

namespace CncController.Hardware;

/// <summary>
/// Spindle speed and index from the encoder input (PinConfig.SpindleEncoderBit, EncoderPulsesPerRev
/// pulses a revolution, InvertEncoder). A polling thread counts rising edges of the input; every
/// EncoderPulsesPerRev-th edge is a revolution (index). RPM comes from the time of the last
/// revolution's pulses and drops to 0 when no pulse comes for two seconds.
/// </summary>
public sealed class SpindleEncoder : IDisposable
{
    private readonly LptPort _port;
    private readonly PinConfig _config;
    private volatile bool _running;
    private Thread? _thread;
    private double _rpm;
    private long _indexCount;

    public SpindleEncoder(LptPort port, PinConfig config)
    {
        _port = port;
        _config = config;
    }

    public bool IsRunning => _running;

    /// <summary>Measured spindle speed in 1/min; 0 when stopped or unknown.</summary>
    public double Rpm => Volatile.Read(ref _rpm);

    /// <summary>Revolutions (index events) counted since Start.</summary>
    internal long IndexCount => Interlocked.Read(ref _indexCount);

    public void Start()
    {
        if (_running || _config.SpindleEncoderBit < 0) return;
        _running = true;
        _thread = new Thread(Poll) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "SpindleEncoder" };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        _thread?.Join(500);
        _thread = null;
        Volatile.Write(ref _rpm, 0.0);
    }

    private void Poll()
    {
        long freq = Stopwatch.Frequency;
        long timeout = 2 * freq;
        bool last = Read();
        int pulses = 0;
        long revStart = 0, lastEdge = Stopwatch.GetTimestamp();
        while (_running)
        {
            bool level = Read();
            long now = Stopwatch.GetTimestamp();
            if (level && !last)
            {
                lastEdge = now;
                int ppr = Math.Max(1, _config.EncoderPulsesPerRev);
                if (++pulses >= ppr)
                {
                    pulses = 0;
                    if (revStart != 0) Volatile.Write(ref _rpm, 60.0 * freq / (now - revStart));
                    revStart = now;
                    Interlocked.Increment(ref _indexCount);
                }
            }
            last = level;
            if (now - lastEdge > timeout)
            {
                Volatile.Write(ref _rpm, 0.0);
                revStart = 0;
            }
            Thread.SpinWait(50);
        }
    }

    private bool Read() => _port.ReadInputPin(_config.SpindleEncoderBit, _config.InvertEncoder);

    public void Dispose() => Stop();
}
