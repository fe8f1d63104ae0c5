/*
 * Drives one parallel-port output pin with a software PWM signal whose duty cycle tracks a
 * requested spindle RPM. SetRpm maps the RPM to a 0–1 duty cycle and starts a background loop on
 * first use. The loop reads that duty cycle each period and toggles the pin, timing each phase
 * with Stopwatch ticks. Stop clears the running flag, waits for the loop, then forces the pin
 * inactive.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CncController.Models;

namespace CncController.Hardware;

/// <summary>
/// Generates PWM on a dedicated parallel port pin for spindle speed control.
///
/// The PWM thread is restricted to all CPU cores except the highest-numbered one.
/// </summary>
public sealed class SpindlePwm : IDisposable
{
    private readonly LptPort _port;
    private readonly PinConfig _config;
    private volatile bool _running;
    private double _dutyCycle;
    private double _requestedRpm;
    private Thread? _thread;

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentThread();

    [DllImport("kernel32.dll")]
    private static extern IntPtr SetThreadAffinityMask(IntPtr hThread, IntPtr mask);

    public double CurrentRpm => Volatile.Read(ref _requestedRpm);
    public double DutyCycle => Volatile.Read(ref _dutyCycle);
    public bool IsRunning => _running;

    /// <summary>Physical pin number used for PWM; falls back to the spindle pin when none is set.</summary>
    private int PwmPin => _config.SpindlePwmPin >= 0 ? _config.SpindlePwmPin : _config.SpindlePin;

    public SpindlePwm(LptPort port, PinConfig config)
    {
        _port = port;
        _config = config;
    }

    public void SetRpm(double rpm)
    {
        if (rpm <= 0)
        {
            Stop();
            return;
        }

        // The RPM is linearly scaled between min and max, e.g. min 1000, max 24000, rpm 12500
        // gives (12500−1000)/23000 = 0.5. A zero-width range yields 0.
        rpm = Math.Clamp(rpm, _config.SpindleMinRpm, _config.SpindleMaxRpm);
        _requestedRpm = rpm;

        var range = _config.SpindleMaxRpm - _config.SpindleMinRpm;
        _dutyCycle = range > 0 ? (rpm - _config.SpindleMinRpm) / range : 0.0;
        _dutyCycle = Math.Clamp(_dutyCycle, 0, 1);

        if (!_running)
            Start();
    }

    /// <summary>
    /// Waits up to 500 ms for the loop to exit before resetting state and driving the pin to its
    /// inactive level.
    /// </summary>
    public void Stop()
    {
        _running = false;
        _thread?.Join(500);
        _thread = null;
        _requestedRpm = 0;
        _dutyCycle = 0;
        SetPinLevel(false);
    }

    private void Start()
    {
        if (_running) return;
        _running = true;
        _thread = new Thread(PwmLoop)
        {
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal,
            Name = "SpindlePWM"
        };
        _thread.Start();
    }

    private void PwmLoop()
    {
        // -- Restrict PWM to all CPU cores except the highest-numbered one --
        try
        {
            int cores = Environment.ProcessorCount;
            if (cores > 1)
            {
                // With 8 cores this is (1<<7)−1 = 0x7F, selecting CPUs 0–6.
                long affinityMask = ((long)1 << (cores - 1)) - 1; // All CPUs except the last
                SetThreadAffinityMask(GetCurrentThread(), (IntPtr)affinityMask);
            }
        }
        catch { /* Affinity not critical */ }

        double freq = Stopwatch.Frequency;

        while (_running)
        {
            // Frequency is reread every period, so config changes apply on the next cycle. Values
            // below 1 Hz are raised to 1 to keep the period finite.
            double freqHz = _config.SpindlePwmFrequency;
            if (freqHz < 1) freqHz = 1;

            var duty = Volatile.Read(ref _dutyCycle);
            // E.g. a 10 MHz Stopwatch at 1 kHz gives 10000 ticks, and duty 0.25 splits this into
            // 2500 on and 7500 off. At duty 1 the off phase is skipped and the pin stays active.
            var periodTicks = (long)(freq / freqHz);
            var onTicks = (long)(periodTicks * duty);
            var offTicks = periodTicks - onTicks;

            if (onTicks > 0)
            {
                SetPinLevel(true);
                SpinWait(onTicks);
            }

            if (offTicks > 0)
            {
                SetPinLevel(false);
                SpinWait(offTicks);
            }
        }
    }

    private void SetPinLevel(bool active)
    {
        _port.SetOutputPin(PwmPin, _config.InvertPwm ? !active : active);
    }

    private static void SpinWait(long ticks)
    {
        var deadline = Stopwatch.GetTimestamp() + ticks;
        var freq = Stopwatch.Frequency;
        // Sleeps in 1 ms steps until within freq/500 ticks (2 ms) of the deadline, then busy-spins
        // for precision.
        var msThreshold = freq / 500L;
        while (Stopwatch.GetTimestamp() + msThreshold < deadline)
        {
            Thread.Sleep(1);
        }
        while (Stopwatch.GetTimestamp() < deadline)
        {
            Thread.SpinWait(1);
        }
    }

    public void Dispose() => Stop();
}
