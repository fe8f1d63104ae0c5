using CncController.Models;

namespace CncController.Motion;

/// <summary>
/// LookAhead sebességtervező — backward + forward pass.
///
/// Bemenet: teljes trajectory (MotionSegment lista), a kiinduló pozíció.
/// Minden szegmensre kiszámítja:
///   - Length, DirX/DirY/DirZ
///   - MaxSpeed (mm/s) = névleges feedrate, tengelyenkénti max feedrate-tel korlátozva
///   - EntrySpeed / ExitSpeed (mm/s): a csomóponti sebességek (path tolerance
///     alapján) és a tengelyenkénti gyorsulás szerint elérhető sebességek.
///
/// Backward pass: a kilépési sebességből visszafelé korlátozza a belépést;
/// Forward pass: a belépési sebességből előre korlátozza a kilépést.
/// </summary>
public static class LookAheadPlanner
{
    /// <summary>
    /// A szegmensek sebességprofiljának tervezése helyben (a lista elemeit felülírja).
    /// exactStop (G61) esetén minden csomópontnál teljes megállás.
    /// </summary>
    public static void Plan(IList<MotionSegment> segments, PinConfig config,
                            double rapidFeedRate, bool exactStop,
                            double startX, double startY, double startZ)
    {
        int n = segments.Count;
        // An empty list is left unchanged.
        if (n == 0) return;

        double accel = config.AccelMmPerSec2;
        // Floors acceleration at 1 mm/s² so the speed formulas never use zero or negative
        // acceleration.
        if (accel < 1.0) accel = 1.0;  // védelem nullával szembe

        // Path tolerance:
        // Exact Stop (G61) → tolerance=0 → minden csomópontnál teljes megállás.
        // Egyébként → config.PathTolerance (mm).
        double tolerance = exactStop ? 0.0 : config.PathTolerance;

        // Tengelyenkénti max feedrate (mm/s)
        double maxXmms = config.X.MaxFeedRate / 60.0;
        double maxYmms = config.Y.MaxFeedRate / 60.0;
        double maxZmms = config.Z.MaxFeedRate / 60.0;

        // Gyorsulás tengelyenként. Ha 0, akkor a fallback config accel-re.
        double axAccX = config.X.Accel > 0 ? config.X.Accel : accel;
        double axAccY = config.Y.Accel > 0 ? config.Y.Accel : accel;
        double axAccZ = config.Z.Accel > 0 ? config.Z.Accel : accel;

        // --- 1. Pass: MaxSpeed és Direction számítás per szegmens ---
        double prevX = startX, prevY = startY, prevZ = startZ;
        for (int i = 0; i < n; i++)
        {
            var seg = segments[i];
            double dx = seg.X - prevX, dy = seg.Y - prevY, dz = seg.Z - prevZ;
            double len = Math.Sqrt(dx*dx + dy*dy + dz*dz);
            seg.Length = len;

            // Zero-length segments keep their previous direction values and stay unlimited by axis
            // here; their reachable speed equals the start speed.
            if (len > 1e-9)
            {
                seg.DirX = dx / len;
                seg.DirY = dy / len;
                seg.DirZ = dz / len;
            }

            // Névleges feedrate (mm/s)
            double nominal = (seg.IsRapid ? rapidFeedRate : seg.FeedRate) / 60.0;

            // Axis limit: a segment iránya szerinti limit (vektorlimit)
            if (Math.Abs(seg.DirX) > 1e-9)
                nominal = Math.Min(nominal, maxXmms / Math.Abs(seg.DirX));
            if (Math.Abs(seg.DirY) > 1e-9)
                nominal = Math.Min(nominal, maxYmms / Math.Abs(seg.DirY));
            if (Math.Abs(seg.DirZ) > 1e-9)
                nominal = Math.Min(nominal, maxZmms / Math.Abs(seg.DirZ));

            seg.MaxSpeed = nominal;
            // Written back because the element may be a value type; changes to the copy would
            // otherwise be lost.
            segments[i] = seg;

            prevX = seg.X; prevY = seg.Y; prevZ = seg.Z;
        }

        // --- 2. Csomóponti (junction) sebességek ---
        // junction[i] = az (i-1). és az i. szegmens határán
        // junction[0] = 0 (indítás), junction[n] = 0 (stop)
        var junction = new double[n + 1];
        junction[0] = 0.0;
        junction[n] = 0.0;

        for (int i = 0; i < n - 1; i++)
        {
            // Exact Stop (G61) vagy path-tolerance 0 → minden junction 0 mm/s,
            // minden blokk végén megállás.
            if (exactStop || tolerance <= 0.0)
            {
                junction[i + 1] = 0.0;
                continue;
            }

            // Mindkét szegmens ív → full speed megy át.
            if (segments[i].IsArc && segments[i + 1].IsArc)
            {
                // Arc-to-arc transitions are assumed tangent and get no corner slowdown.
                junction[i + 1] = Math.Min(segments[i].MaxSpeed, segments[i + 1].MaxSpeed);
                continue;
            }

            double eff = EffectiveAccel(segments[i], axAccX, axAccY, axAccZ, accel);
            junction[i + 1] = ComputeJunctionSpeed(
                segments[i], segments[i + 1], eff, tolerance);
        }

        // Backward pass: a belépési sebesség legfeljebb annyi, amennyiről
        // a szegmens hosszán a kilépési sebességre le lehet lassítani
        for (int i = n - 1; i >= 0; i--)
        {
            var seg = segments[i];
            // Entry speed of the next segment comes from this same backward pass, so each segment
            // can only enter as fast as it can still decelerate to what follows.
            double succExit = (i + 1 < n) ? segments[i + 1].EntrySpeed : 0.0;
            double succ =Math.Min(junction[i + 1], succExit);
            seg.ExitSpeed = Math.Min(seg.MaxSpeed, succ);

            // Iránytól függő gyorsulás
            double eff = EffectiveAccel(seg, axAccX, axAccY, axAccZ, accel);

            // v² = v0² + 2*a*d
            double maxReach = MaxReachableSpeed(seg.ExitSpeed, eff, seg.Length);
            // Entry is also bounded by the junction at its start; junction[0] is 0, so the first
            // segment starts from rest.
            maxReach = Math.Min(maxReach, junction[i]);
            maxReach = Math.Min(maxReach, seg.MaxSpeed);
            seg.EntrySpeed = maxReach;

            segments[i] = seg;
        }

        // --- 3. Forward pass: minden EntrySpeed ellenőrzése + Exit biztosítása ---
        for (int i = 0; i < n; i++)
        {
            var seg = segments[i];

            // EntrySpeed ≤ junction[0] az első szegmensnél
            if (i == 0) seg.EntrySpeed = Math.Min(seg.EntrySpeed, junction[0]);

            double eff = EffectiveAccel(seg, axAccX, axAccY, axAccZ, accel);
            double maxExit = MaxReachableSpeed(seg.EntrySpeed, eff, seg.Length);
            // Forward limit: exit cannot exceed what acceleration from the entry speed allows over
            // the length, e.g. 0 mm/s entry, 100 mm/s², 2 mm gives 20 mm/s.
            seg.ExitSpeed = Math.Min(seg.ExitSpeed, maxExit);
            seg.ExitSpeed = Math.Min(seg.ExitSpeed, seg.MaxSpeed);
            segments[i] = seg;

            // Következő szegmens EntrySpeed: legfeljebb a mostani Exit
            // és a junction[i+1]
            if (i < n - 1)
            {
                var next = segments[i + 1];
                // Keeps the shared junction consistent: next entry never exceeds this segment's
                // final exit.
                double nextEntry = Math.Min(next.EntrySpeed, seg.ExitSpeed);
                nextEntry = Math.Min(nextEntry, junction[i + 1]);
                next.EntrySpeed = nextEntry;
                segments[i + 1] = next;
            }
        }
    }

    /// <summary>
    /// Effektív gyorsulás a szegmens irányából:
    /// effective_accel = min{ fallback, accX/|dirX|, accY/|dirY|, accZ/|dirZ| }
    /// Ha az eredmény nem pozitív, a fallback értéket adja.
    /// </summary>
    private static double EffectiveAccel(MotionSegment seg, double axAccX, double axAccY, double axAccZ, double fallback)
    {
        double eff = fallback;
        if (Math.Abs(seg.DirX) > 1e-9) eff = Math.Min(eff, axAccX / Math.Abs(seg.DirX));
        if (Math.Abs(seg.DirY) > 1e-9) eff = Math.Min(eff, axAccY / Math.Abs(seg.DirY));
        if (Math.Abs(seg.DirZ) > 1e-9) eff = Math.Min(eff, axAccZ / Math.Abs(seg.DirZ));
        // Returns the fallback when no direction component is set, as on zero-length segments.
        return eff > 0 ? eff : fallback;
    }

    /// <summary>
    /// Legnagyobb sebesség, amelyet 'accel' gyorsulással és 'distance' távon
    /// elérhetünk 'startSpeed'-ről: v² = v0² + 2*a*d
    /// </summary>
    private static double MaxReachableSpeed(double startSpeed, double accel, double distance)
    {
        // From rest with 500 mm/s² over 1 mm: sqrt(0 + 1000) ≈ 31.6 mm/s.
        return Math.Sqrt(startSpeed * startSpeed + 2.0 * accel * distance);
    }

    /// <summary>
    /// Kanyar-junction sebessége path tolerance alapján:
    /// 
    ///   cosθ = dot(u, v)             (u = előző szegmens iránya, v = következő)
    ///   R_junction = tolerance × cos(θ/2) / (1 − cos(θ/2))
    ///   v_centr ≤ sqrt(accel × R) — centripetális-gyorsulási korlát a sarkon
    /// 
    /// Közel egyenes folytatásnál a két szegmens MaxSpeed-jének minimuma,
    /// közel visszafordulásnál 0.
    /// </summary>
    private static double ComputeJunctionSpeed(MotionSegment current, MotionSegment next, double accel, double tolerance)
    {
        double cosTheta = current.DirX * next.DirX +
                          current.DirY * next.DirY +
                          current.DirZ * next.DirZ;

        // Lebegőpontos pontatlanság elleni védelem
        if (cosTheta > 1.0) cosTheta = 1.0;
        if (cosTheta < -1.0) cosTheta = -1.0;

        // θ ≈ 0 (egyenes folytatás) → nincs centripetális gyorsulás igény
        if (cosTheta > 0.9999) return Math.Min(current.MaxSpeed, next.MaxSpeed);
        // θ ≈ 180° (visszafelé) → 0
        if (cosTheta < -0.99) return 0.0;

        // félszög: θ/2
        double theta = Math.Acos(cosTheta) / 2.0;
        double sinHalfA = Math.Sin(theta);
        if (sinHalfA < 1e-6) return Math.Min(current.MaxSpeed, next.MaxSpeed);

        // Junction sugár:
        //   R_jump = tolerance × cos(θ/2) / (1 − cos(θ/2))
        double cosHalfA = Math.Cos(theta);
        double denom = 1.0 - cosHalfA;
        if (denom < 1e-12) return Math.Min(current.MaxSpeed, next.MaxSpeed);

        // Wider turns give a smaller radius; with tolerance 0.01 mm and a 90° turn, cos(45°) ≈
        // 0.707 gives R ≈ 0.024 mm and, at 500 mm/s², about 3.5 mm/s.
        double jumpRadius = tolerance * cosHalfA / denom;
        double vCentr = Math.Sqrt(accel * jumpRadius);
        double vTarget = Math.Min(current.MaxSpeed, next.MaxSpeed);
        return Math.Min(vCentr, vTarget);
    }
}
