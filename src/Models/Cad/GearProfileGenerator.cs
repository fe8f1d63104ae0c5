/*
 * Builds closed outlines of toothed drive parts as CadPolyline point lists: involute spur gears,
 * roller-chain style sprockets and timing-belt pulleys, each centred on a given point. Each
 * generator computes the geometry of one tooth or groove and repeats it around the circle in steps
 * of 2π/z. It then skips any point within a small distance of the previously kept point before
 * closing the polyline. The belt pulley path first looks the profile name up in _profileMapping
 * and _toothProfiles. A hit routes to the template generator, whose outer radius comes from
 * ComputePulleyOD; a miss falls back to building the groove from the BeltProfile dimensions. The
 * static tables at the end are read-only lookups that these calls share.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CncController.Models.Cad
{
    /// <summary>
    /// Stateless: every member is static, and the only shared data are the readonly tables at the
    /// end, which no method writes.
    /// </summary>
    public static class GearProfileGenerator
    {
        /// <summary>
        /// Builds one tooth as (radius, angle) pairs centred on angle zero: left root side, left
        /// flank up, tip, right flank down, right root side. It then copies the tooth z times with
        /// a root arc between copies. Example with module 2, 20 teeth and 20°: pitch radius 20,
        /// base radius about 18.79, tip 22, root 17.5. Because that root lies inside the base
        /// circle, a fillet curve replaces the lowest involute samples. Angles are radians;
        /// involutePoints sets the flank sampling density.
        /// </summary>
        public static CadPolyline GenerateInvoluteGear(double module, int teethCount, double pressureAngleDeg, double centerX, double centerY, int involutePoints = 20)
        {
            // Involute function tan φ − φ. A flank point at roll parameter φ has radius rBase /
            // cos φ and angle −tau + inv φ on the left flank, or tau − inv φ on the right.
            double InvAngle(double fc) => Math.Tan(fc) - fc;
            double mod = module;
            int z = teethCount;
            double alpha = pressureAngleDeg * Math.PI / 180.0;

            double rPitch = mod * z / 2.0;
            double rBase = rPitch * Math.Cos(alpha);
            double rTip = rPitch + mod;
            // Root lies 1.25 modules below the pitch radius. The 0.5 floor keeps it positive for
            // tiny gears: module 1 with 2 teeth gives −0.25 before the clamp.
            double rRoot = rPitch - 1.25 * mod;
            if (rRoot < 0.5) rRoot = 0.5;

            // Half the angular tooth width at the base circle. π/(2z) is a quarter of the angular
            // pitch, and adding inv(α) carries it from the pitch circle down to the base circle.
            // Example: π/40 + 0.0149 ≈ 0.0934 rad.
            double tau = Math.PI / (2.0 * z) + InvAngle(alpha);

            // Roll parameter at which the flank reaches the tip circle; Math.Min keeps the acos
            // argument at most 1 despite rounding. Example: acos(18.79/22) ≈ 0.548 rad.
            double beta = Math.Acos(Math.Min(rBase / rTip, 1.0));
            // When the root circle is outside the base circle, flanks start on the root circle.
            // Otherwise they start on the base circle at parameter 0, since the involute is not
            // defined inside it.
            double ins = rRoot > rBase ? Math.Acos(Math.Min(rBase/rRoot,1.0)) : 0;

            double angularPitch = 2 * Math.PI / z;
            double filletDepth = 0.38 * mod; 
            double filletAngle = 0.0;
            int filletN = 0;
            // True whenever the root circle is inside the base circle. It selects the fillet path,
            // and it is reset below if the fillet would be too narrow.
            bool isUndercut = rRoot < rBase;

            if (isUndercut)
            {
                // Each fillet may take at most 40% of half the angular gap between neighbouring
                // teeth at the base, so the two fillets of one gap cannot overlap. Example:
                // (0.1571 − 0.0934)·0.4 ≈ 0.0255 rad.
                double filletLimit = (angularPitch / 2.0 - tau) * 0.4;
                // A depth of 0.38 modules is turned into an angle at the root radius, then capped
                // by the limit. In the example, min(0.76/17.5 ≈ 0.0434, 0.0255) = 0.0255.
                filletAngle = Math.Min(filletDepth / rRoot, filletLimit);
                // A fillet under 0.001 rad is dropped and the plain involute path is used. The
                // flank then starts on the base circle, and a straight segment links it to the
                // root arc on the smaller root circle.
                if (filletAngle < 0.001) { filletAngle = 0; isUndercut = false; }
                filletN = Math.Max(8, involutePoints / 2);
            }

            // Number of lowest involute samples the fillet replaces: a fifth of involutePoints,
            // clamped to 2..involutePoints/3, which gives 4 for 20. Math.Clamp throws when its
            // maximum is below its minimum, so this path needs involutePoints of at least 6.
            int involN = isUndercut ? Math.Clamp(involutePoints/5, 2, involutePoints/3) : 0;
            // One tooth in polar form relative to its own centre line. Points are stored in travel
            // order, and the final polyline uses that order directly.
            var profile = new List<(double r, double ang)>();

            if (isUndercut)
            {
                // Roll parameter of the involute point where the fillet ends,
                // involN/involutePoints of the way from ins to beta. In the example that is about
                // 0.110 rad at radius ≈ 18.91.
                double invRi = (double)involN / involutePoints * (beta - ins) + ins;
                double rPadded = rBase / Math.Cos(invRi);
                double angPadded = -tau + InvAngle(invRi);
                // The fillet starts on the root circle, filletAngle further from the tooth centre
                // than the flank's base-circle angle −tau.
                double angFillet = -tau - filletAngle;
                // dr and ht are the derivatives of the radius and the polar angle with respect to
                // the roll parameter. tx and ty are then the Cartesian tangent of the left flank
                // in the direction of growing radius, so the fillet meets the flank without a
                // kink.
                double dr = rBase * Math.Sin(invRi) / (Math.Cos(invRi) * Math.Cos(invRi));
                double ht = Math.Tan(invRi) * Math.Tan(invRi);
                double tx = dr * Math.Cos(angPadded) - rPadded * ht * Math.Sin(angPadded);
                double ty = dr * Math.Sin(angPadded) + rPadded * ht * Math.Cos(angPadded);
                // The left fillet runs from root to flank and emits its root point (isRootStart
                // true). Its last sample equals involute sample involN, so the loop below starts
                // at involN + 1.
                GenerateBezierFillet(profile, filletN, rRoot, angFillet, rPadded, angPadded, tx, ty, true);
                for (int k = involN+1; k <= involutePoints; k++)
                {
                    double inv = ins + (double)k/involutePoints*(beta - ins);
                    profile.Add((rBase/Math.Cos(inv), -tau+InvAngle(inv)));
                }
            }
            else
            {
                // Without a fillet the whole flank is sampled: involutePoints + 1 points from ins
                // to beta.
                for (int k = 0; k <= involutePoints; k++)
                {
                    double inv = ins + (double)k/involutePoints*(beta-ins);
                    profile.Add((rBase/Math.Cos(inv), -tau+InvAngle(inv)));
                }
            }

            // The tip arc's end points are the flank ends at beta. Only the tipN interior points
            // are added, at fractions k/(tipN+1), because the flank loops supply both ends.
            // Example: tipN 6 gives 1/7..6/7.
            double tipLeftA  = -tau + InvAngle(beta);
            double tipRightA = tau - InvAngle(beta);
            int tipN = Math.Max(3, involutePoints/3);
            for (int k = 1; k <= tipN; k++)
            {
                double f = (double)k/(tipN+1);
                profile.Add((rTip, tipLeftA + f*(tipRightA - tipLeftA)));
            }

            // The right side mirrors the left with its angles negated. It is walked from tip to
            // root so the outline keeps one direction.
            if (isUndercut)
            {
                double invRi = (double)involN/involutePoints*(beta-ins)+ins;
                double rPadded = rBase/Math.Cos(invRi);
                double angPadded = tau - InvAngle(invRi);
                double angFillet = tau + filletAngle;
                // The loop runs down to involN inclusive, so the junction point is added here. The
                // fillet below therefore starts at k = 1 to avoid repeating it.
                for (int k = involutePoints; k >= involN; k--)
                {
                    double inv = ins + (double)k/involutePoints*(beta-ins);
                    profile.Add((rBase/Math.Cos(inv), tau-InvAngle(inv)));
                }
                double drR = rBase * Math.Sin(invRi) / (Math.Cos(invRi) * Math.Cos(invRi));
                double htR = Math.Tan(invRi) * Math.Tan(invRi);
                // Tangent of the mirrored flank, negated so it points along the descent towards
                // the root. That is the direction GenerateBezierFillet expects at its start point.
                double txR = -drR * Math.Cos(angPadded) - rPadded * htR * Math.Sin(angPadded);
                double tyR = -drR * Math.Sin(angPadded) + rPadded * htR * Math.Cos(angPadded);
                // The right fillet starts at the junction and ends on the root circle at tau +
                // filletAngle.
                GenerateBezierFillet(profile, filletN, rPadded, angPadded, rRoot, angFillet, txR, tyR, false);
            }
            else
            {
                for (int k = involutePoints; k >= 0; k--)
                {
                    double inv = ins + (double)k/involutePoints*(beta-ins);
                    profile.Add((rBase/Math.Cos(inv), tau-InvAngle(inv)));
                }
            }

            // The last profile angle is the root end of the right side, and the first is the root
            // end of the left side. Each gap's root arc joins the first of these to the second of
            // the next tooth.
            double profileStart = profile[profile.Count-1].ang;
            double profileEnd = profile[0].ang;

            var points = new List<CadPoint>();
            for(int t = 0; t < z; t++)
            {
                // Tooth t is the profile rotated by t angular pitches; teeth are emitted
                // counterclockwise in order.
                double currentBaseAngle = t * angularPitch;
                foreach(var seg in profile)
                    points.Add(Polar(seg.r, currentBaseAngle + seg.ang, centerX, centerY));

                double midLeftA  = currentBaseAngle + profileStart;
                // Adding a full angular pitch to the first profile angle reaches the next tooth's
                // left side. For the last tooth this points at the first tooth plus 2π, and the
                // closed polyline joins the two.
                double midRightA = currentBaseAngle + angularPitch + profileEnd;
                // Only interior root-arc points are added (k/(rootN+1)), since both ends already
                // exist as profile points; with 20 involute points rootN is 10.
                int rootN = Math.Max(4, involutePoints/2);
                for (int k=1; k<=rootN; k++)
                {
                    double f = (double)k/(rootN+1);
                    points.Add(Polar(rRoot, midLeftA + f*(midRightA-midLeftA), centerX, centerY));
                }
            }

            var filtered = new List<CadPoint>{points[0]};
            // Points closer than 0.001 to the last kept point are skipped, which removes the
            // repeats produced where profile pieces and root arcs join. The first point is always
            // kept.
            for(int i=1;i<points.Count;i++) if(points[i].DistanceTo(filtered[filtered.Count-1])>0.001) filtered.Add(points[i]);
            return new CadPolyline(filtered, isClosed:true);
        }

        /// <summary>
        /// Samples a quadratic Bezier from (r0, ang0) to (r1, ang1) and appends the samples to
        /// profile as polar pairs. Its end tangents are the root circle's tangent and the given
        /// flank tangent. isRootStart true puts the root end first and emits the start point; false
        /// puts the root end last and skips the start point, which the caller already added.
        /// </summary>
        private static void GenerateBezierFillet(List<(double r, double ang)> profile, int filletN,
            double r0, double ang0, double r1, double ang1,
            double txInv, double tyInv, bool isRootStart)
        {
            double px0 = r0 * Math.Cos(ang0), py0 = r0 * Math.Sin(ang0);
            double px1 = r1 * Math.Cos(ang1), py1 = r1 * Math.Sin(ang1);
            // The root-circle tangent belongs to whichever end point lies on the root.
            double radAng = isRootStart ? ang0 : ang1;
            // Counterclockwise circle tangent at that angle. It is already unit length, so mainly
            // the flank tangent needs normalizing. Normalization is skipped for near-zero vectors
            // to avoid dividing by zero.
            double txRad = -Math.Sin(radAng), tyRad = Math.Cos(radAng);
            double lenR = Math.Sqrt(txRad*txRad + tyRad*tyRad);
            double lenI = Math.Sqrt(txInv*txInv + tyInv*tyInv);
            if (lenR > 1e-10) { txRad /= lenR; tyRad /= lenR; }
            if (lenI > 1e-10) { txInv /= lenI; tyInv /= lenI; }

            double txEnd, tyEnd, txEntry, tyEntry;
            // tEnd becomes the tangent at the start point and tEntry the tangent at the end point,
            // whichever curve each comes from.
            if (isRootStart) { txEnd = txRad; tyEnd = tyRad; txEntry = txInv; tyEntry = tyInv; }
            else             { txEnd = txInv; tyEnd = tyInv; txEntry = txRad; tyEntry = tyRad; }

            double ex = px1 - px0, ey = py1 - py0;
            // Cramer's rule solves p0 + tERoot·tEnd = p1 − tEInv·tEntry for where the two tangent
            // lines cross. A denom near zero means the tangents are parallel.
            double denom = txEnd * tyEntry - tyEnd * txEntry;
            bool haveControl = false;
            double cpx = 0, cpy = 0;
            if (Math.Abs(denom) > 1e-10)
            {
                double tERoot = (ex * tyEntry - ey * txEntry) / denom;
                double tEInv  = (txEnd * ey - tyEnd * ex) / denom;
                // The crossing becomes the Bezier control point only if it lies ahead of the start
                // along its tangent and behind the end along its tangent. Otherwise the fillet is
                // a straight segment between the ends.
                if (tERoot > 0 && tEInv > 0)
                {
                    cpx = px0 + tERoot * txEnd;
                    cpy = py0 + tERoot * tyEnd;
                    haveControl = true;
                }
            }

            // Starting at k = 1 skips the start point when profile already holds it (the
            // right-side junction).
            int startK = isRootStart ? 0 : 1;
            for (int k = startK; k <= filletN; k++)
            {
                double t = (double)k / filletN;
                double px, py;
                if (haveControl)
                {
                    double u = 1.0 - t;
                    // Quadratic Bernstein weights (1−t)², 2(1−t)t and t². At t = 0 the sample is
                    // p0, at t = 1 it is p1.
                    double a = u * u, b = 2.0 * u * t, c2 = t * t;
                    px = a * px0 + b * cpx + c2 * px1;
                    py = a * py0 + b * cpy + c2 * py1;
                }
                else
                {
                    px = px0 + (px1 - px0) * t;
                    py = py0 + (py1 - py0) * t;
                }
                double pr = Math.Sqrt(px * px + py * py);
                // Atan2 returns an angle in (−π, π], relative to the tooth centre. The caller
                // later adds the tooth's base angle.
                double pa = Math.Atan2(py, px);
                profile.Add((pr, pa));
            }
        }

        /// <summary>
        /// Cartesian point at radius r and angle (radians) around (cx, cy); angles that differ by
        /// 2π give the same point.
        /// </summary>
        private static CadPoint Polar(double r, double angle, double cx, double cy) =>
            new CadPoint(cx + r * Math.Cos(angle), cy + r * Math.Sin(angle));

        /// <summary>
        /// Builds N seats on roller centres at radius R; each seat is an inward-facing arc of
        /// radius r around the roller centre. Two segments join each seat, via a point at radius rr
        /// halfway to the next roller, to the next seat's start. Tooth counts below 9 are raised to
        /// 9.
        /// </summary>
        public static CadPolyline GenerateSprocket(double pitch, int teethCount, double rollerDiameter, double centerX, double centerY, int arcPoints = 16)
        {
            int N = Math.Max(teethCount, 9);
            double P = pitch;
            double D = rollerDiameter;

            // Radius on which adjacent roller centres are one pitch apart as a chord. Example:
            // pitch 12.7 and 10 teeth give 12.7 / sin 18° / 2 ≈ 20.55.
            double R = P / Math.Sin(Math.PI / N) / 2.0;
            // Seat radius, slightly larger than half the roller diameter: 8.51 gives 0.505·8.51 +
            // 0.069·∛8.51 ≈ 4.44.
            double r = 0.505 * D + 0.069 * Math.Cbrt(D);
            // Radius of the points between seats, and the limit the connecting samples are clamped
            // to: 12.7·(0.6 + cot 18°)/2 ≈ 23.35.
            double rr = P * (0.6 + 1 / Math.Tan(Math.PI / N)) / 2.0;

            var points = new List<CadPoint>();

            for (int i = 0; i < N; i++)
            {
                double toothCenterAngle = 2.0 * Math.PI * i / N;
                double rollerCenterAngle = toothCenterAngle;

                double rcX = centerX + R * Math.Cos(rollerCenterAngle);
                double rcY = centerY + R * Math.Sin(rollerCenterAngle);

                // Half-angle of the seat arc: asin(P/4r), with the argument capped at 1 and the
                // result raised to at least 0.2 rad. With 12.7 and 4.44 it is asin(0.715) ≈ 0.80
                // rad. It depends only on P and r, so every tooth gets the same value.
                double looseFit = Math.Asin(Math.Min(P / (2.0 * r * 2.0), 1.0));
                if (looseFit < 0.2) looseFit = 0.2;

                // Adding π turns the arc to face the sprocket centre; the arc runs from +looseFit
                // to −looseFit around that direction.
                double t_start = rollerCenterAngle + Math.PI + looseFit;
                double t_end = rollerCenterAngle + Math.PI - looseFit;

                // 1. Görbe: a görgőülék íve a görgő középpontja körül
                for (int j = 0; j <= arcPoints / 2; j++)
                {
                    // arcPoints / 2 is integer division, so the default 16 gives 9 arc samples
                    // including both ends.
                    double t = (double)j / (arcPoints / 2);
                    // AngleDiff returns the signed shortest turn, here −2·looseFit. The arc
                    // therefore sweeps clockwise through the inward direction, from the
                    // numerically larger t_start.
                    double angle = t_start + t * AngleDiff(t_start, t_end);
                    double px = rcX + r * Math.Cos(angle);
                    double py = rcY + r * Math.Sin(angle);
                    points.Add(new CadPoint(px, py));
                }

                // 2. Görbe: átmenet a görgőülék végétől a csúcspontig

                // Csúcspont: két görgőülék között, félosztásnyi szögnél
                double tp = 2.0 * Math.PI * (i + 0.5) / N;
                // P2 is the seat's end; P3 lies at radius rr on the bisector between this roller
                // and the next.
                var P2 = new CadPoint(rcX + r * Math.Cos(t_end), rcY + r * Math.Sin(t_end)); // végpont 
                var P3 = new CadPoint(centerX + rr * Math.Cos(tp), centerY + rr * Math.Sin(tp)); // csúcspont

                int curveN = arcPoints / 2;
                for (int j = 1; j <= curveN; j++)
                {
                    double t = (double)j / curveN;
                    // The control point equals the end point P3, so each sample lies on the
                    // straight segment P2–P3 at fraction 1 − (1 − t)². Samples are spread wider
                    // near P2 and bunched near P3.
                    double bx = Math.Pow(1 - t, 2) * P2.X + 2 * (1 - t) * t * P3.X + Math.Pow(t, 2) * P3.X;
                    double by = Math.Pow(1 - t, 2) * P2.Y + 2 * (1 - t) * t * P3.Y + Math.Pow(t, 2) * P3.Y;

                    // Korlátozás a rr sugárra
                    if (Math.Sqrt(Math.Pow(bx - centerX, 2) + Math.Pow(by - centerY, 2)) > rr)
                    {
                        // A sample farther than rr from the centre is moved radially back onto the
                        // rr circle.
                        double a = Math.Atan2(by - centerY, bx - centerX);
                        bx = centerX + rr * Math.Cos(a);
                        by = centerY + rr * Math.Sin(a);
                    }
                    points.Add(new CadPoint(bx, by));
                }

                // A következő rollerCenter középpontja (i+1-edik)
                double rcX2 = centerX + R * Math.Cos(2.0 * Math.PI * ((i + 1) % N) / N);
                // The modulo makes the last tooth use roller 0, closing the ring.
                double rcY2 = centerY + R * Math.Sin(2.0 * Math.PI * ((i + 1) % N) / N);

                // 3. Görbe: a csúcspont és a következő görgőülék kezdete közötti átmenet
                var P6 = new CadPoint(rcX2 + r * Math.Cos(2.0 * Math.PI * ((i + 1) % N) / N + Math.PI + looseFit), rcY2 + r * Math.Sin(2.0 * Math.PI * ((i + 1) % N) / N + Math.PI + looseFit));

                // Second segment, from P3 to P6, the start of the next seat arc. The same
                // end-point-as-control form places its samples on a straight line. P6 reappears as
                // the next tooth's first arc point, and the filter removes that repeat.
                for (int j = 1; j <= curveN; j++)
                {
                    double t = (double)j / curveN;
                    double bx = Math.Pow(1 - t, 2) * P3.X + 2 * (1 - t) * t * P6.X + Math.Pow(t, 2) * P6.X;
                    double by = Math.Pow(1 - t, 2) * P3.Y + 2 * (1 - t) * t * P6.Y + Math.Pow(t, 2) * P6.Y;

                    // Korlátozás a rr sugárra
                    if (Math.Sqrt(Math.Pow(bx - centerX, 2) + Math.Pow(by - centerY, 2)) > rr)
                    {
                        double a = Math.Atan2(by - centerY, bx - centerX);
                        bx = centerX + rr * Math.Cos(a);
                        by = centerY + rr * Math.Sin(a);
                    }
                    points.Add(new CadPoint(bx, by));
                }
            }

            // Drops points within 0.001 of the last kept one; the outline is closed by the
            // polyline flag, not by repeating the first point.
            var filtered = new List<CadPoint> { points[0] };
            for (int i = 1; i < points.Count; i++)
                if (points[i].DistanceTo(filtered[filtered.Count - 1]) > 0.001) filtered.Add(points[i]);

            return new CadPolyline(filtered, isClosed: true);
        }

        /// <summary>
        /// Uses a stored groove template when profile.Name has one; otherwise approximates the
        /// groove from the profile's depth and widths at the pitch radius. Tooth counts below 6 are
        /// raised to 6. Entries in BeltProfiles whose names have no _profileMapping key, such as
        /// T20, AT10, AT20, H, XH and XXH, always take the approximation.
        /// </summary>
        public static CadPolyline GenerateTimingBeltPulley(BeltProfile profile, int teethCount, double centerX, double centerY, int pointsPerTooth = 12)
        {
            int z = Math.Max(teethCount, 6);
            double pitch = profile.Pitch;

            // Kidolgozott fogprofil-sablon, ha a profilhoz tartozik ilyen
            if (_profileMapping.TryGetValue(profile.Name, out string? toothKey)
                && _toothProfiles.TryGetValue(toothKey, out var toothProfile))
            {
                // The template key is passed on, not the profile name, so ComputePulleyOD picks
                // its formula by template key.
                return GenerateFromToothProfile(toothKey, toothProfile, z, pitch, centerX, centerY, pointsPerTooth);
            }

            // Fallback: ha nincs a profilhoz kidolgozott fogprofil-sablon, a horony méreteiből közelítünk:
            double Rpitch = (z * pitch) / (2.0 * Math.PI);
            // Pitch radius: 20 teeth of pitch 20 give 400/2π ≈ 63.66. The groove bottom Ro lies
            // GrooveDepth below that, floored at 1.
            double Ro = Rpitch - profile.GrooveDepth;
            if (Ro < 1.0) Ro = 1.0;

            // The half groove widths become angles at their own radii. For T20 that is 4.65/63.66
            // ≈ 0.073 rad at the top and 2.5/58.66 ≈ 0.043 rad at the bottom. grooveHalfAngleExit
            // is their difference, the angular run of one side wall.
            double grooveHalfTop = (profile.GrooveWidthTop / 2.0) / Rpitch;
            double grooveHalfBot = (profile.GrooveWidthBot / 2.0) / Ro;
            double grooveHalfAngleExit() => grooveHalfTop - grooveHalfBot;

            double angularPitch = 2.0 * Math.PI / z;
            var points = new List<CadPoint>();

            for (int i = 0; i < z; i++)
            {
                double toothCenterAngle = i * angularPitch;
                // Groove i is centred on toothCenterAngle. The land arc on the pitch circle runs
                // from the previous groove's right edge to this groove's left edge, with gearSteps
                // + 1 points (5 for the default 12).
                double leftAngle = toothCenterAngle - angularPitch + grooveHalfTop;
                double rightAngle = toothCenterAngle - grooveHalfTop;

                int gearSteps = Math.Max(2, pointsPerTooth / 3);
                for (int k = 0; k <= gearSteps; k++)
                {
                    double ta = (double)k / gearSteps;
                    points.Add(Polar(Rpitch, leftAngle + ta * (rightAngle - leftAngle), centerX, centerY));
                }

                // IsCurvilinear only tests Ra; the curved groove below reads Rr for its shape.
                if (profile.IsCurvilinear)
                {
                    double rt = profile.GrooveWidthTop / 2.0;
                    double rb = profile.GrooveWidthBot / 2.0;
                    double hg = profile.GrooveDepth;
                    double ra = profile.Rr;

                    // Radius of a circle that rises by ra over the half-width rb: (rb² +
                    // ra²)/(2ra). For S14M: (2.69² + 1.19²)/2.38 ≈ 3.64. It is floored at rb so
                    // the square root below stays real out to rb.
                    double r2 = (rb * rb + ra * ra) / (2.0 * ra);
                    if (r2 < rb) r2 = rb;
                    
                    // The bottom arc's centre lies r2 outward from Ro, so the arc touches Ro at
                    // the groove centre line.
                    double centerOffsetFromRo = Ro + r2;
                    // Wall slope is depth over top half-width (5.30/4.2 ≈ 1.26 for S14M); cosT
                    // holds sqrt(1 + slope²) ≈ 1.61.
                    double slope = hg / rt;
                    double cosT = Math.Sqrt(1.0 + slope * slope);
                    
                    // A horonyfenék íve és az egyenes oldalfal találkozási pontja
                    double junctionX = r2 * slope / cosT;
                    // Point where the bottom arc meets the wall, as a lateral offset and a radius:
                    // about 2.85 and Ro + 1.38 for S14M. Both values are then clamped into the
                    // groove's range.
                    double junctionY = centerOffsetFromRo - (r2 / cosT);

                    if (junctionX > rt) junctionX = rt;
                    if (junctionY < Ro) junctionY = Ro;

                    // The groove is sampled densely, at least 33 points, across its full top
                    // width. deltaAngle equals grooveHalfTop, so the first and last samples
                    // coincide with the neighbouring land-arc ends.
                    int arcSteps = Math.Max(32, pointsPerTooth * 5);
                    double deltaAngle = rt / Rpitch;
                    for (int k = 0; k <= arcSteps; k++)
                    {
                        double t = (double)k / arcSteps;
                        double x = -deltaAngle + t * 2.0 * deltaAngle;
                        // Lateral offset in length units, measured along the pitch arc.
                        double absX = x * Rpitch;
                        double absAbsX = Math.Abs(absX);

                        double yRel;
                        if (absAbsX <= junctionX)
                        {
                            double yRad2 = r2 * r2 - absX * absX;
                            // Inside the junction the radius follows the lower part of the r2
                            // circle; a non-positive square-root argument falls back to Ro.
                            yRel = yRad2 > 0 ? centerOffsetFromRo - Math.Sqrt(yRad2) : Ro;
                        }
                        else
                        {
                            double dx = rt - junctionX;
                            // Outside the junction the radius rises linearly from junctionY to
                            // Rpitch at |offset| = rt. When the wall span is 0.001 or less, the
                            // point jumps straight to Rpitch.
                            double tLin = dx > 1e-3 ? (absAbsX - junctionX) / dx : 1.0;
                            if (tLin > 1.0) tLin = 1.0;
                            yRel = junctionY + (Rpitch - junctionY) * tLin;
                        }
                        // The (offset, radius) pair is placed as a polar point, so the wall is
                        // straight in those coordinates rather than in the plane.
                        points.Add(Polar(yRel, toothCenterAngle + x, centerX, centerY));
                    }
                }
                else
                {
                    // Trapezoid groove: left wall, bottom and right wall, each interpolating
                    // radius and angle linearly.
                    int arcSteps = Math.Max(2, pointsPerTooth / 3);
                    for (int k = 0; k <= arcSteps; k++)
                    {
                        double t = (double)k / arcSteps;
                        // The left wall moves from −grooveHalfTop at Rpitch to −grooveHalfBot at
                        // Ro.
                        double fa = toothCenterAngle - grooveHalfTop + t * (grooveHalfTop - grooveHalfBot);
                        double r = Rpitch - t * (Rpitch - Ro);
                        points.Add(Polar(r, fa, centerX, centerY));
                    }
                    int bottomSteps = Math.Max(2, pointsPerTooth / 3);
                    // Only interior bottom points (k = 1..bottomSteps−1) are added, since the
                    // walls supply both ends.
                    for (int k = 1; k < bottomSteps; k++)
                    {
                        double t = (double)k / bottomSteps;
                        double x = toothCenterAngle - grooveHalfBot + t * (2.0 * grooveHalfBot);
                        points.Add(Polar(Ro, x, centerX, centerY));
                    }
                    for (int k = 0; k <= arcSteps; k++)
                    {
                        double t = (double)k / arcSteps;
                        // The right wall mirrors the left, from +grooveHalfBot at Ro out to
                        // +grooveHalfTop at Rpitch, which is where the next land arc begins.
                        double x = toothCenterAngle + grooveHalfBot + t * grooveHalfAngleExit();
                        double r = Ro + t * (Rpitch - Ro);
                        points.Add(Polar(r, x, centerX, centerY));
                    }
                }
            }

            // This filter uses a 0.01 threshold, coarser than the 0.001 of the other generators.
            var filtered = new List<CadPoint> { points[0] };
            for (int i = 1; i < points.Count; i++)
                if (points[i].DistanceTo(filtered[filtered.Count - 1]) > 0.01) filtered.Add(points[i]);

            return new CadPolyline(filtered, isClosed: true);
        }

        // --- Közös segédfüggvények ---

        private static double AngleDiff(double from, double to)
        {
            // Wraps the difference by whole turns into [−π, π], giving the signed shortest
            // rotation; from 3.9 to 2.3 gives −1.6.
            double d = to - from;
            while (d > Math.PI) d -= 2 * Math.PI;
            while (d < -Math.PI) d += 2 * Math.PI;
            return d;
        }

        // --- Szíjtárcsa átmérő-számítás ---

        private static double RootDiamPLO(int teeth, double pitch, double plo)
        {
            // Pitch diameter z·p/π minus twice plo. Example for key T10 with 20 teeth: 63.66 −
            // 1.86 ≈ 61.80.
            return 2.0 * (teeth * pitch / (2.0 * Math.PI) - plo);
        }

        /// <summary>
        /// Computes the diameter from the tooth count alone and ignores the pitch. Example for T5
        /// with 20 teeth: 20^1.064 ≈ 24.23, so 1.591·24.23/(0.6523 + 24.23)·20 ≈ 30.99.
        /// </summary>
        private static double RootDiamCurveFit(int teeth, double b, double c, double d)
        {
            // b, c, d görbeillesztési paraméterek (Dp = c * z^d / (b + z^d) * z)
            double z_pow_d = Math.Pow(teeth, d);
            return c * z_pow_d / (b + z_pow_d) * teeth;
        }

        internal static double ComputePulleyOD(string nameOrKey, int teeth, double pitch)
        {
            // Ha tábla nevet kaptunk, alakítjuk át sablon kulcssá
            string key = _profileMapping.TryGetValue(nameOrKey, out string? mapped) ? mapped : nameOrKey;
            // The name is first translated through _profileMapping, so both profile names and
            // template keys are accepted. Any key without a case gets the plain pitch diameter
            // z·p/π.
            return key switch
            {
                "MXL" => RootDiamPLO(teeth, pitch, 0.254),
                "XL" => RootDiamPLO(teeth, pitch, 0.254),
                "L" => RootDiamPLO(teeth, pitch, 0.381),
                "T2.5" => RootDiamCurveFit(teeth, 0.7467, 0.796, 1.026),
                "T5" => RootDiamCurveFit(teeth, 0.6523, 1.591, 1.064),
                "T10" => RootDiamPLO(teeth, pitch, 0.93),
                "AT5" => RootDiamCurveFit(teeth, 0.6523, 1.591, 1.064),
                "GT2_2mm" => RootDiamPLO(teeth, pitch, 0.254),
                "GT2_3mm" => RootDiamPLO(teeth, pitch, 0.381),
                "GT2_5mm" => RootDiamPLO(teeth, pitch, 0.5715),
                "HTD_3mm" => RootDiamPLO(teeth, pitch, 0.381),
                "HTD_5mm" => RootDiamPLO(teeth, pitch, 0.5715),
                "HTD_8mm" => RootDiamPLO(teeth, pitch, 0.6858),
                _ => teeth * pitch / Math.PI
            };
        }

        // --- Szíjtárcsa generálás fogprofil-sablonokból ---

        private static CadPolyline GenerateFromToothProfile(
            string toothKey, (double x, double y)[] toothProfile,
            int z, double pitch,
            double centerX, double centerY, int pointsPerTooth)
        {
            // Lays a stored groove template around the circle, with the outer radius taken from
            // ComputePulleyOD. The template sits in a frame whose centre line is radial and whose
            // depth origin is the chord at edgeDist from the centre. This puts its depth-0 end
            // points on the outer circle. Expects a non-empty template.
            double Ro_out = ComputePulleyOD(toothKey, z, pitch) / 2.0;

            // A profil szélső pontjának oldalirányú távolsága a horony középvonalától
            double gapX = Math.Abs(toothProfile[0].x);

            // A horony szélének távolsága a középponttól a középvonal mentén
            double inner = Ro_out * Ro_out - gapX * gapX;
            // Flooring the squared distance at 1 keeps the root real when a template is wider than
            // the pulley. The template edge then no longer lands exactly on the outer circle.
            if (inner < 1.0) inner = 1.0;
            double edgeDist = Math.Sqrt(inner);

            double angularPitch = 2.0 * Math.PI / z;
            // Example for profile M with 20 teeth: outer radius 6.112 and gapX 0.747 give edgeDist
            // ≈ 6.07 and halfGapAngle ≈ 0.123 rad.
            double halfGapAngle = Math.Atan2(gapX, edgeDist);
            var points = new List<CadPoint>();

            for (int t = 0; t < z; t++)
            {
                double toothCenterAngle = t * angularPitch;

                // Fog ívszélek (előző horony vége és a mostani horony eleje)
                double leftAngle  = toothCenterAngle - angularPitch + halfGapAngle;
                // Land arc on the outer circle from the previous groove's end to this groove's
                // start, with arcN + 1 points (7 for the default 12).
                double rightAngle = toothCenterAngle - halfGapAngle;

                // Fogfej íve a külső körön
                int arcN = Math.Max(3, pointsPerTooth / 2);
                for (int k = 0; k <= arcN; k++)
                {
                    double ta = (double)k / arcN;
                    points.Add(Polar(Ro_out, leftAngle + ta * (rightAngle - leftAngle), centerX, centerY));
                }

                // Horony a fogprofil-sablon pontjai alapján
                for (int k = 0; k < toothProfile.Length; k++)
                {
                    var (dx, dy) = toothProfile[k];
                    // Depth is measured inward from the chord, so the radial coordinate in the
                    // local frame is edgeDist − dy, floored at 0.5.
                    double yRel = edgeDist - dy;
                    // Guard: ha yRel<=0 (túl mélyen), akkor clipeljük a sugarat 0.5-re
                    if (yRel < 0.5) yRel = 0.5;
                    double yAbs = Math.Sqrt(dx * dx + yRel * yRel);
                    // The local (dx, yRel) becomes a radius and an angle offset, and positive dx
                    // turns counterclockwise. Templates listed from negative to positive x
                    // therefore run in the same direction as the land arcs. Their depth-0 first
                    // and last points land at ∓halfGapAngle, the land-arc ends, and the filter
                    // removes those repeats.
                    double xAngle = Math.Atan2(dx, yRel);
                    points.Add(Polar(yAbs, toothCenterAngle + xAngle, centerX, centerY));
                }
            }

            // Same 0.001 repeat filter as the gear and sprocket paths.
            var filtered = new List<CadPoint> { points[0] };
            for (int i = 1; i < points.Count; i++)
                if (points[i].DistanceTo(filtered[filtered.Count - 1]) > 0.001) filtered.Add(points[i]);

            return new CadPolyline(filtered, isClosed: true);
        }

        // --- Szíjtárcsa generálás ---

        public sealed record BeltProfile(
            string Name,
            string Family,
            double Pitch,
            double GrooveDepth,
            double GrooveWidthTop,
            double GrooveWidthBot,
            double Ra,
            double Rr
        )
        {
            /// <summary>
            /// Selects the curved groove in the fallback; in BeltProfiles that covers the first
            /// eleven entries, the ones with nonzero Ra.
            /// </summary>
            public bool IsCurvilinear => Ra > 0;
        }

        /// <summary>
        /// 24 built-in profiles, each with name, family label, pitch, groove depth, top and bottom
        /// groove widths, Ra and Rr. GenerateTimingBeltPulley looks the name up in _profileMapping,
        /// so renaming an entry can change which generator path it takes.
        /// </summary>
        public static readonly BeltProfile[] BeltProfiles =
        [
            new("M", "Metrikus HTD", 2.0, 0.76, 1.2, 0.8, 0.58, 0.17),
            new("S2M", "Metrikus S/GT", 2.0, 0.76, 1.2, 0.8, 0.58, 0.17),
            new("S3M", "Metrikus S/GT", 3.0, 1.22, 1.8, 1.1, 0.87, 0.26),
            new("S5M", "Metrikus S/GT", 5.0, 2.06, 3.05, 1.95, 1.49, 0.46),
            new("S8M", "Metrikus S/GT", 8.0, 3.36, 4.88, 3.05, 2.41, 0.74),
            new("S14M", "Metrikus S/GT", 14.0, 5.30, 8.40, 5.38, 4.0, 1.19),
            new("2MGT", "MGT", 2.0, 0.76, 1.2, 0.8, 0.58, 0.17),
            new("3MGT", "MGT", 3.0, 1.22, 1.8, 1.1, 0.87, 0.26),
            new("5MGT", "MGT", 5.0, 2.06, 3.05, 1.95, 1.49, 0.46),
            new("8MGT", "MGT", 8.0, 3.54, 5.15, 3.3, 2.57, 0.79),
            new("14MGT", "MGT", 14.0, 6.02, 9.2, 5.94, 4.55, 1.35),
            new("T2.5", "T (trapéz)", 2.5, 0.70, 1.15, 0.6, 0.0, 0.0),
            new("T5", "T (trapéz)", 5.0, 1.20, 2.3, 1.2, 0.0, 0.0),
            new("T10", "T (trapéz)", 10.0, 2.50, 4.66, 2.44, 0.0, 0.0),
            new("T20", "T (trapéz)", 20.0, 5.00, 9.30, 5.0, 0.0, 0.0),
            new("AT5", "AT (trapéz)", 5.0, 1.20, 2.65, 1.35, 0.0, 0.0),
            new("AT10", "AT (trapéz)", 10.0, 2.50, 5.30, 2.7, 0.0, 0.0),
            new("AT20", "AT (trapéz)", 20.0, 5.00, 10.60, 5.4, 0.0, 0.0),
            new("MXL", "Collos", 2.032, 0.51, 0.94, 0.51, 0.0, 0.0),
            new("XL", "Collos", 5.08, 1.27, 2.34, 1.3, 0.0, 0.0),
            new("L", "Collos", 9.525, 1.91, 4.65, 2.41, 0.0, 0.0),
            new("H", "Collos", 12.7, 2.29, 6.12, 3.05, 0.0, 0.0),
            new("XH", "Collos", 22.225, 6.35, 11.18, 6.35, 0.0, 0.0),
            new("XXH", "Collos", 31.75, 9.53, 16.0, 9.53, 0.0, 0.0),
        ];

        // --- Fogprofil-sablonok ---

        /// <summary>
        /// A profilname-kulcsok hozzárendelése belső sablon-kulcsokhoz.
        /// </summary>
        private static readonly Dictionary<string, string> _profileMapping = new()
        {
            // Metrikus HTD / GT sorozat -> GT2 / HTD sablon
            ["M"]        = "GT2_2mm",
            ["S2M"]      = "GT2_2mm",
            ["S3M"]      = "GT2_3mm",
            ["S5M"]      = "GT2_5mm",
            ["S8M"]      = "HTD_8mm",

            // MGT szinkronszíjak: ugyanazokat a GT2 / HTD sablonokat használják
            ["2MGT"]     = "GT2_2mm",
            ["3MGT"]     = "GT2_3mm",
            ["5MGT"]     = "GT2_5mm",
            ["8MGT"]     = "HTD_8mm",

            // Trapéz formájú szimmetrikus
            ["T2.5"]     = "T2.5",
            ["T5"]       = "T5",
            ["T10"]      = "T10",
            ["AT5"]      = "AT5",

            // Collos
            ["MXL"]      = "MXL",
            ["XL"]       = "XL",
            ["L"]        = "L",
        };

        /// <summary>
        /// Horonyprofilok: x = oldalirányú eltolás a horony középvonalától, y = mélység a horony szélétől befelé.
        /// </summary>
        private static readonly Dictionary<string, (double x, double y)[]> _toothProfiles = new()
        {
            // Collos MXL
            ["MXL"] = [
                (-0.660421, 0), (-0.621898, 0.006033), (-0.587714, 0.023037), (-0.560056, 0.049424),
                (-0.541182, 0.083609), (-0.417357, 0.424392), (-0.398413, 0.458752), (-0.370649, 0.48514),
                (-0.336324, 0.502074), (-0.297744, 0.508035), (0.297744, 0.508035), (0.336268, 0.502074),
                (0.370452, 0.48514), (0.39811, 0.458752), (0.416983, 0.424392), (0.540808, 0.083609),
                (0.559752, 0.049424), (0.587516, 0.023037), (0.621841, 0.006033), (0.660421, 0)
            ],
            // Collos XL
            ["XL"] = [
                (-1.525411, 0), (-1.41777, 0.015495), (-1.320712, 0.059664), (-1.239661, 0.129034),
                (-1.180042, 0.220133), (-0.793044, 1.050219), (-0.733574, 1.141021), (-0.652507, 1.210425),
                (-0.555366, 1.254759), (-0.447675, 1.270353), (0.447675, 1.270353), (0.555366, 1.254759),
                (0.652507, 1.210425), (0.733574, 1.141021), (0.793044, 1.050219), (1.180042, 0.220133),
                (1.239711, 0.129034), (1.320844, 0.059664), (1.417919, 0.015495), (1.525411, 0)
            ],
            // Collos L
            ["L"] = [
                (-2.6797, 0), (-2.600907, 0.006138), (-2.525342, 0.024024), (-2.45412, 0.052881),
                (-2.388351, 0.091909), (-2.329145, 0.140328), (-2.277614, 0.197358), (-2.234875, 0.262205),
                (-2.202032, 0.334091), (-1.75224, 1.57093), (-1.719538, 1.642815), (-1.676883, 1.707663),
                (-1.62542, 1.764693), (-1.566256, 1.813112), (-1.500512, 1.85214), (-1.4293, 1.880997),
                (-1.353742, 1.898883), (-1.274949, 1.905021), (1.275281, 1.905021), (1.354056, 1.898883),
                (1.429576, 1.880997), (1.500731, 1.85214), (1.566411, 1.813112), (1.625508, 1.764693),
                (1.676919, 1.707663), (1.719531, 1.642815), (1.752233, 1.57093), (2.20273, 0.334091),
                (2.235433, 0.262205), (2.278045, 0.197358), (2.329455, 0.140328), (2.388553, 0.091909),
                (2.454233, 0.052881), (2.525384, 0.024024), (2.600904, 0.006138), (2.6797, 0)
            ],
            // Metrikus T2.5
            ["T2.5"] = [(-0.839258, 0), (-0.770246, 0.021652), (-0.726369, 0.079022), (-0.529167, 0.620889), (-0.485025, 0.67826), (-0.416278, 0.699911), (0.416278, 0.699911), (0.484849, 0.67826), (0.528814, 0.620889), (0.726369, 0.079022), (0.770114, 0.021652), (0.839258, 0)],
            // Metrikus T5
            ["T5"] = [(-1.632126, 0), (-1.568549, 0.004939), (-1.507539, 0.019367), (-1.450023, 0.042686), (-1.396912, 0.074224), (-1.349125, 0.113379), (-1.307581, 0.159508), (-1.273186, 0.211991), (-1.246868, 0.270192), (-1.009802, 0.920362), (-0.983414, 0.978433), (-0.949018, 1.030788), (-0.907524, 1.076798), (-0.859829, 1.115847), (-0.80682, 1.147314), (-0.749402, 1.170562), (-0.688471, 1.184956), (-0.624921, 1.189895), (0.624971, 1.189895), (0.688622, 1.184956), (0.749607, 1.170562), (0.807043, 1.147314), (0.860055, 1.115847), (0.907754, 1.076798), (0.949269, 1.030788), (0.9837, 0.978433), (1.010193, 0.920362), (1.246907, 0.270192), (1.273295, 0.211991), (1.307726, 0.159508), (1.349276, 0.113379), (1.397039, 0.074224), (1.450111, 0.042686), (1.507589, 0.019367), (1.568563, 0.004939), (1.632126, 0)],
            // Metrikus T10
            ["T10"] = [(-3.06511, 0), (-2.971998, 0.007239), (-2.882718, 0.028344), (-2.79859, 0.062396), (-2.720931, 0.108479), (-2.651061, 0.165675), (-2.590298, 0.233065), (-2.539962, 0.309732), (-2.501371, 0.394759), (-1.879071, 2.105025), (-1.840363, 2.190052), (-1.789939, 2.266719), (-1.729114, 2.334109), (-1.659202, 2.391304), (-1.581518, 2.437387), (-1.497376, 2.47144), (-1.408092, 2.492545), (-1.314979, 2.499784), (1.314979, 2.499784), (1.408091, 2.492545), (1.497371, 2.47144), (1.581499, 2.437387), (1.659158, 2.391304), (1.729028, 2.334109), (1.789791, 2.266719), (1.840127, 2.190052), (1.878718, 2.105025), (2.501018, 0.394759), (2.539726, 0.309732), (2.59015, 0.233065), (2.650975, 0.165675), (2.720887, 0.108479), (2.798571, 0.062396), (2.882713, 0.028344), (2.971997, 0.007239), (3.06511, 0)],
            // Metrikus AT5
            ["AT5"] = [(-2.134129, 0), (-2.058023, 0.005488), (-1.984595, 0.021547), (-1.914806, 0.047569), (-1.849614, 0.082947), (-1.789978, 0.127073), (-1.736857, 0.179338), (-1.691211, 0.239136), (-1.653999, 0.305859), (-1.349199, 0.959203), (-1.286933, 1.054635), (-1.201914, 1.127346), (-1.099961, 1.173664), (-0.986896, 1.18992), (0.986543, 1.18992), (1.099614, 1.173664), (1.201605, 1.127346), (1.286729, 1.054635), (1.349199, 0.959203), (1.653646, 0.305859), (1.690859, 0.239136), (1.73651, 0.179338), (1.789644, 0.127073), (1.849305, 0.082947), (1.914539, 0.047569), (1.984392, 0.021547), (2.057906, 0.005488), (2.134129, 0)],
            // GT2 és HTD profilok
            ["GT2_2mm"] = [(-0.747183, 0), (-0.648009, 0.037218), (-0.598311, 0.130528), (-0.578605, 0.238423), (-0.547291, 0.343077), (-0.504797, 0.443762), (-0.451556, 0.53975), (-0.358229, 0.636924), (-0.2484, 0.707276), (-0.127259, 0.750044), (0, 0.76447), (0.127259, 0.750044), (0.2484, 0.707276), (0.358229, 0.636924), (0.451556, 0.53975), (0.504649, 0.443762), (0.547158, 0.343077), (0.578556, 0.238423), (0.598311, 0.130528), (0.647876, 0.037218), (0.747183, 0)],
            ["GT2_3mm"] = [(-1.155171, 0), (-1.065317, 0.016448), (-0.989057, 0.062001), (-0.93297, 0.130969), (-0.90364, 0.217664), (-0.863705, 0.408181), (-0.800056, 0.591388), (-0.713587, 0.765004), (-0.60519, 0.926747), (-0.469751, 1.032548), (-0.320719, 1.108119), (-0.162625, 1.153462), (0, 1.168577), (0.162625, 1.153462), (0.320719, 1.108119), (0.469751, 1.032548), (0.60519, 0.926747), (0.713587, 0.765004), (0.800056, 0.591388), (0.863705, 0.408181), (0.90364, 0.217664), (0.932921, 0.130969), (0.988924, 0.062001), (1.065168, 0.016448), (1.155171, 0)],
            ["GT2_5mm"] = [(-1.975908, 0), (-1.797959, 0.03212), (-1.646634, 0.121224), (-1.534534, 0.256431), (-1.474258, 0.426861), (-1.446911, 0.570808), (-1.411774, 0.712722), (-1.368964, 0.852287), (-1.318597, 0.989189), (-1.260788, 1.123115), (-1.195654, 1.25375), (-1.12331, 1.380781), (-1.043869, 1.503892), (-0.935264, 1.612278), (-0.817959, 1.706414), (-0.693181, 1.786237), (-0.562151, 1.851687), (-0.426095, 1.9027), (-0.286235, 1.939214), (-0.143795, 1.961168), (0, 1.9685), (0.143796, 1.961168), (0.286235, 1.939214), (0.426095, 1.9027), (0.562151, 1.851687), (0.693181, 1.786237), (0.817959, 1.706414), (0.935263, 1.612278), (1.043869, 1.503892), (1.123207, 1.380781), (1.195509, 1.25375), (1.26065, 1.123115), (1.318507, 0.989189), (1.368956, 0.852287), (1.411872, 0.712722), (1.447132, 0.570808), (1.474611, 0.426861), (1.534583, 0.256431), (1.646678, 0.121223), (1.798064, 0.03212), (1.975908, 0)],
            ["HTD_3mm"] = [(-1.135062, 0), (-1.048323, 0.015484), (-0.974284, 0.058517), (-0.919162, 0.123974), (-0.889176, 0.206728), (-0.81721, 0.579614), (-0.800806, 0.653232), (-0.778384, 0.72416), (-0.750244, 0.792137), (-0.716685, 0.856903), (-0.678005, 0.918199), (-0.634505, 0.975764), (-0.586483, 1.029338), (-0.534238, 1.078662), (-0.47807, 1.123476), (-0.418278, 1.16352), (-0.355162, 1.198533), (-0.289019, 1.228257), (-0.22015, 1.25243), (-0.148854, 1.270793), (-0.07543, 1.283087), (-0.000176, 1.28905), (0.075081, 1.283145), (0.148515, 1.270895), (0.219827, 1.252561), (0.288716, 1.228406), (0.354879, 1.19869), (0.418018, 1.163675), (0.477831, 1.123623), (0.534017, 1.078795), (0.586276, 1.029452), (0.634307, 0.975857), (0.677809, 0.91827), (0.716481, 0.856953), (0.750022, 0.792167), (0.778133, 0.724174), (0.800511, 0.653236), (0.816857, 0.579614), (0.888471, 0.206728), (0.919014, 0.123974), (0.974328, 0.058517), (1.048362, 0.015484), (1.135062, 0)],
            ["HTD_5mm"] = [(-1.89036, 0), (-1.741168, 0.02669), (-1.61387, 0.100806), (-1.518984, 0.21342), (-1.467026, 0.3556), (-1.427162, 0.960967), (-1.398568, 1.089602), (-1.359437, 1.213531), (-1.310296, 1.332296), (-1.251672, 1.445441), (-1.184092, 1.552509), (-1.108081, 1.653042), (-1.024167, 1.746585), (-0.932877, 1.832681), (-0.834736, 1.910872), (-0.730271, 1.980701), (-0.62001, 2.041713), (-0.504478, 2.09345), (-0.384202, 2.135455), (-0.259708, 2.167271), (-0.131524, 2.188443), (-0.000176, 2.198511), (0.131296, 2.188504), (0.259588, 2.167387), (0.384174, 2.135616), (0.504527, 2.093648), (0.620123, 2.04194), (0.730433, 1.980949), (0.834934, 1.911132), (0.933097, 1.832945), (1.024398, 1.746846), (1.108311, 1.653291), (1.184308, 1.552736), (1.251865, 1.445639), (1.310455, 1.332457), (1.359552, 1.213647), (1.39863, 1.089664), (1.427162, 0.960967), (1.467026, 0.3556), (1.518984, 0.21342), (1.61387, 0.100806), (1.741168, 0.02669), (1.89036, 0)],
            ["HTD_8mm"] = [(-3.301471, 0), (-3.16611, 0.012093), (-3.038062, 0.047068), (-2.919646, 0.10297), (-2.813182, 0.177844), (-2.720989, 0.269734), (-2.645387, 0.376684), (-2.588694, 0.496739), (-2.553229, 0.627944), (-2.460801, 1.470025), (-2.411413, 1.691917), (-2.343887, 1.905691), (-2.259126, 2.110563), (-2.158035, 2.30575), (-2.041518, 2.490467), (-1.910478, 2.66393), (-1.76582, 2.825356), (-1.608446, 2.973961), (-1.439261, 3.10896), (-1.259169, 3.22957), (-1.069074, 3.335006), (-0.869878, 3.424485), (-0.662487, 3.497224), (-0.447804, 3.552437), (-0.226732, 3.589341), (-0.000176, 3.607153), (0.226511, 3.589461), (0.447712, 3.552654), (0.66252, 3.497516), (0.870027, 3.424833), (1.069329, 3.33539), (1.259517, 3.229973), (1.439687, 3.109367), (1.608931, 2.974358), (1.766344, 2.825731), (1.911018, 2.664271), (2.042047, 2.490765), (2.158526, 2.305998), (2.259547, 2.110755), (2.344204, 1.905821), (2.411591, 1.691983), (2.460801, 1.470025), (2.553229, 0.627944), (2.588592, 0.496739), (2.645238, 0.376684), (2.720834, 0.269734), (2.81305, 0.177844), (2.919553, 0.10297), (3.038012, 0.047068), (3.166095, 0.012093), (3.301471, 0)]
        };
    }
}
