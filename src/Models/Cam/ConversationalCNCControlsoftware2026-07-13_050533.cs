/*
 * Defines the parameter models for lathe operations: a two-axis point in the Z/X plane and one
 * sealed subclass of LatheOperation per cutting operation. Each subclass holds settable properties
 * with default values and overrides TypeName with a fixed display string. No toolpath is computed
 * in these types. Threading is the only operation with derived logic, choosing its depth from an
 * explicit value or from the pitch.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using Path = System.IO.Path;

#pragma warning disable CS8618, CS8600, CS8601, CS8602, CS8604

namespace CncController.Models.Cam
{
    public struct LathePoint {
        public double Z { get; set; }
        public double X { get; set; }
        public LathePoint(double z, double x) { Z = z; X = x; }
        /// <summary>
        /// Returns the straight-line distance over both axes, so (Z0, X0) to (Z3, X4) gives 5.
        /// </summary>
        public double DistanceTo(LathePoint other) {
            double dz = Z - other.Z, dx = X - other.X;
            return Math.Sqrt(dz*dz + dx*dx);
        }
        /// <summary>
        /// Formats each axis to three decimals, so Z -1.5 and X 20 print as (Z-1.500, X20.000).
        /// </summary>
        public override string ToString() => $"(Z{Z:F3}, X{X:F3})";
    }

    public sealed class LatheRoughingOperation : LatheOperation {
        public LatheRoughingStrategy Strategy { get; set; }
        public double DepthOfCut { get; set; } = 1.0;
        public double FinishAllowance { get; set; } = 0.2;
        public bool WithFinish { get; set; } = true;
        public ValleyCompensationAlgorithm ValleyAlgorithm { get; set; }
        public override string TypeName => "Nagyolás";
    }

    public sealed class LatheFinishingOperation : LatheOperation {
        public int SpringPasses { get; set; } = 0;
        public ValleyCompensationAlgorithm ValleyAlgorithm { get; set; }
        public override string TypeName => "Simítás";
    }

    public sealed class LatheThreadingOperation : LatheOperation {
        public double Pitch { get; set; } = 1.5;
        public double EndZ { get; set; } = -30;
        public double MajorDiameter { get; set; } = 20;
        public int NumberOfPasses { get; set; } = 6;
        public double ThreadAngle { get; set; } = 60;
        public int SpringPasses { get; set; } = 2;
        public double ThreadFirstCut { get; set; } = 0.3;
        public double ThreadDepth { get; set; } = 0;
        /// <summary>
        /// Has no initializer, so threading starts at Z 0 and runs toward EndZ, which defaults to
        /// -30.
        /// </summary>
        public double StartZ { get; set; }
        public bool IsInternal { get; set; }
        public double Taper { get; set; } = 0;

        /// <summary>
        /// Any ThreadDepth of zero or below falls back to a pitch-based depth, so the default pitch
        /// of 1.5 gives 0.6134 × 1.5 = 0.9201.
        /// </summary>
        public double EffectiveThreadDepth => ThreadDepth > 0 ? ThreadDepth : 0.6134 * Pitch;
        public override string TypeName => "Menetvágás";
    }

    public sealed class LatheGroovingOperation : LatheOperation {
        public double GrooveZ { get; set; } = -10;
        public double GrooveWidth { get; set; } = 0;
        public double TargetDiameter { get; set; } = 10;
        public double PeckDepth { get; set; } = 1.0;
        public override string TypeName => "Beszúrás";
    }

    public sealed class LatheFacingOperation : LatheOperation {
        public double FromDiameter { get; set; } = 50;
        /// <summary>
        /// Has no initializer, so facing defaults to running from diameter 50 down to 0.
        /// </summary>
        public double ToDiameter { get; set; }
        public double TotalDepth { get; set; } = 1.0;
        public double DepthPerPass { get; set; } = 0.5;
        public override string TypeName => "Homlokesztergálás";
    }

    public sealed class LatheDrillingOperation : LatheOperation {
        public double DrillDiameter { get; set; } = 5;
        public double TotalDepth { get; set; } = 20;
        public double PeckDepth { get; set; } = 3.0;
        /// <summary>
        /// Has no initializer and starts at 0, unlike PeckDepth, which defaults to 3.
        /// </summary>
        public double TapPeckDepth { get; set; }
        public override string TypeName => "Fúrás";
    }

    public sealed class LatheBoringRoughingOperation : LatheOperation {
        public LatheRoughingStrategy Strategy { get; set; }
        public double BoreDiameter { get; set; } = 10;
        public double DepthOfCut { get; set; } = 0.5;
        public double FinishAllowance { get; set; } = 0.1;
        public bool WithFinish { get; set; } = true;
        public override string TypeName => "Belső nagyolás";
    }
}
