/*
 * Mutable record of controller state: position, modal settings, spindle, offsets, reference
 * points, probe result and canned-cycle parameters. Setters only store values. Each of the four
 * events fires only when code in the same assembly calls the matching Raise method, so callers
 * must update the related properties first and raise afterwards.
 */
namespace CncController.Models
{
    public sealed class MachineState
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public bool IsAbsolute { get; set; } = true;
        public double FeedRate { get; set; } = 300.0;
        public bool FeedPerRev { get; set; }

        public double SpindleSpeed { get; set; }
        public bool SpindleCW { get; set; } = true;

        public bool CssActive { get; set; }
        public double SurfaceSpeed { get; set; }
        public double MaxSpindleSpeed { get; set; }

        public int MotionMode { get; set; } = 0;
        public bool SpindleOn { get; set; }
        public bool CoolantOn { get; set; }
        public bool ToolLengthCompActive { get; set; }
        public double ToolOffsetX { get; set; }
        public double ToolOffsetY { get; set; }
        public double ToolOffsetZ { get; set; }
        public int ActiveToolNumber { get; set; }
        public int CutterCompSide { get; set; }
        public double CutterCompRadius { get; set; }
        public int PathMode { get; set; } = 64;
        public double PathTolerance { get; set; } = 0.05;
        public bool CAxisMode { get; set; }
        public double CPosition { get; set; }
        public bool AAxisMode { get; set; }
        public double A { get; set; }

        public int CoordSystem { get; set; } = 54;

        /// <summary>
        /// Five rows of three values, allocated once per instance and shared by reference with any
        /// clone.
        /// </summary>
        public double[,] WorkOffsets { get; set; } = new double[5, 3];

        public event System.Action<int>? CoordSystemChanged;

        internal void RaiseCoordSystemChanged()
        {
            // Reports the CoordSystem value at the moment of the call, so it must be assigned
            // before this is invoked.
            CoordSystemChanged?.Invoke(CoordSystem);
        }

        public event System.Action<int, int, double>? WorkOffsetChanged;

        internal void RaiseWorkOffsetChanged(int coordSystem, int axis, double value)
        {
            WorkOffsetChanged?.Invoke(coordSystem, axis, value);
        }

        public double StepsPerMmX { get; set; } = 200.0;
        public double StepsPerMmY { get; set; } = 200.0;
        public double StepsPerMmZ { get; set; } = 200.0;

        public bool IsRunning { get; set; }

        public double G92OffsetX { get; set; }
        public double G92OffsetY { get; set; }
        public double G92OffsetZ { get; set; }

        public event System.Action<double, double, double>? G92OffsetChanged;

        internal void RaiseG92OffsetChanged()
        {
            // Passes all three G92 offsets together, read when the method runs.
            G92OffsetChanged?.Invoke(G92OffsetX, G92OffsetY, G92OffsetZ);
        }

        public double G28X { get; set; }
        public double G28Y { get; set; }
        public double G28Z { get; set; }

        public double G30X { get; set; }
        public double G30Y { get; set; }
        public double G30Z { get; set; }

        public int RetractMode { get; set; } = 99;

        public bool ProbeTripped { get; set; }
        public double ProbeX { get; set; }
        public double ProbeY { get; set; }
        public double ProbeZ { get; set; }

        public event System.Action<bool, double, double, double>? ProbeCompleted;

        internal void RaiseProbeCompleted()
        {
            // Sends the stored trip flag and coordinates; ProbeTripped and ProbeX/Y/Z must be set
            // before raising.
            ProbeCompleted?.Invoke(ProbeTripped, ProbeX, ProbeY, ProbeZ);
        }

        public int CannedCycleCode { get; set; }
        public double CannedR { get; set; }
        public double CannedZ { get; set; }
        public double CannedF { get; set; }
        public double CannedQ { get; set; }
        public double CannedP { get; set; }
        public double CannedInitialZ { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy. Value properties become independent, but
        /// WorkOffsets is the same array in both objects and the event fields keep the original
        /// subscribers. Writing an offset through the clone therefore changes the original, and a
        /// clone raising an event notifies the original's listeners.
        /// </summary>
        public MachineState Clone() => (MachineState)MemberwiseClone();
    }
}
