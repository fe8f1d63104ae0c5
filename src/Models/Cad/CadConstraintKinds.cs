/*
 * Holds the constraint kinds of a 2D sketch, each a subclass of CadConstraint that refers to
 * entities by integer id. Every kind resolves its ids through Find and gets three results from
 * them. GetError gives a non-negative measure of how far the geometry is from the rule. Apply
 * edits entity coordinates in place so the rule holds. GetDisplayPosition gives the point where
 * the Label is drawn. When an id resolves to nothing or to an unhandled entity type, GetError
 * returns 0, Apply changes nothing and GetDisplayPosition returns the default point.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CncController.Models.Cad
{
    public sealed class VerticalConstraint : CadConstraint
    {
        public int LineId { get; }
        public override ConstraintType Type => ConstraintType.Vertical;
        public override string Label => "V";
        public VerticalConstraint(int lineId) { LineId = lineId; }
        public override double GetError(IReadOnlyList<CadEntity> entities)
        {
            // Error is the horizontal offset between the endpoints, so start (1,0) and end (4,5)
            // give 3.
            if (Find(entities, LineId) is CadLine l) return Math.Abs(l.End.X - l.Start.X);
            return 0;
        }
        public override void Apply(IReadOnlyList<CadEntity> entities)
        {
            if (Find(entities, LineId) is CadLine l)
            {
                // Both endpoints take the mean X and keep their own Y, so X values 1 and 4 both
                // become 2.5 and the line pivots about its midpoint.
                double mx = (l.Start.X + l.End.X) / 2;
                l.Start = new CadPoint(mx, l.Start.Y); l.End = new CadPoint(mx, l.End.Y);
            }
        }
        /// <summary>
        /// Label sits at the line midpoint.
        /// </summary>
        public override CadPoint GetDisplayPosition(IReadOnlyList<CadEntity> entities)
            => Find(entities, LineId) is CadLine l ? new CadPoint((l.Start.X + l.End.X) / 2, (l.Start.Y + l.End.Y) / 2) : default;
    }

    public sealed class CoincidentConstraint : CadConstraint
    {
        public int EntityA { get; }
        public int PointIndexA { get; }  // 0=start/pos/center
        public int EntityB { get; }
        /// <summary>
        /// Read with the same convention as PointIndexA: 0 picks a line's or arc's start, any other
        /// value its end, and points and circles ignore it.
        /// </summary>
        public int PointIndexB { get; }
        public override ConstraintType Type => ConstraintType.Coincident;
        public override string Label => "⊙";
        public CoincidentConstraint(int entityA, int ptA, int entityB, int ptB)
        { EntityA = entityA; PointIndexA = ptA; EntityB = entityB; PointIndexB = ptB; }

        /// <summary>
        /// Any index other than 0 selects the end point, and entity types without a case yield the
        /// default point.
        /// </summary>
        static CadPoint GetPt(CadEntity e, int idx) => e switch
        {
            CadLine l => idx == 0 ? l.Start : l.End,
            CadPointEntity p => p.Position,
            CadCircle c => c.Center,
            CadArc a => idx == 0 ? a.StartPoint : a.EndPoint,
            _ => default
        };
        /// <summary>
        /// Arcs have no case here, so when one side of the constraint is an arc Apply leaves that
        /// arc unchanged and moves only the other point.
        /// </summary>
        static void SetPt(CadEntity e, int idx, CadPoint pt)
        {
            switch (e)
            {
                case CadLine l: if (idx == 0) l.Start = pt; else l.End = pt; break;
                case CadPointEntity p: p.Position = pt; break;
                case CadCircle c: c.Center = pt; break;
            }
        }

        public override double GetError(IReadOnlyList<CadEntity> entities)
        {
            var ea = Find(entities, EntityA); var eb = Find(entities, EntityB);
            if (ea == null || eb == null) return 0;
            // Error is the straight distance between the two selected points.
            return GetPt(ea, PointIndexA).DistanceTo(GetPt(eb, PointIndexB));
        }
        public override void Apply(IReadOnlyList<CadEntity> entities)
        {
            var ea = Find(entities, EntityA); var eb = Find(entities, EntityB);
            if (ea == null || eb == null) return;
            var pa = GetPt(ea, PointIndexA); var pb = GetPt(eb, PointIndexB);
            // Both points move to their midpoint, each travelling half the gap: (0,0) and (2,4)
            // both become (1,2).
            var mid = new CadPoint((pa.X + pb.X) / 2, (pa.Y + pb.Y) / 2);
            SetPt(ea, PointIndexA, mid); SetPt(eb, PointIndexB, mid);
        }
        /// <summary>
        /// Label sits on entity A's selected point.
        /// </summary>
        public override CadPoint GetDisplayPosition(IReadOnlyList<CadEntity> entities)
        { var e = Find(entities, EntityA); return e != null ? GetPt(e, PointIndexA) : default; }
    }

    public sealed class ParallelConstraint : CadConstraint
    {
        public int LineA { get; }
        public int LineB { get; }
        public override ConstraintType Type => ConstraintType.Parallel;
        public override string Label => "∥";
        public ParallelConstraint(int lineA, int lineB) { LineA = lineA; LineB = lineB; }

        public override double GetError(IReadOnlyList<CadEntity> entities)
        {
            if (Find(entities, LineA) is CadLine a && Find(entities, LineB) is CadLine b)
            {
                // Both directions are unit vectors, so the cross product is the sine of the angle
                // between the lines. It is 0 for parallel or opposed lines and 1 for perpendicular
                // ones, whatever the lengths.
                var (adx, ady) = Normalize(a.End.X - a.Start.X, a.End.Y - a.Start.Y);
                var (bdx, bdy) = Normalize(b.End.X - b.Start.X, b.End.Y - b.Start.Y);
                return Math.Abs(adx * bdy - ady * bdx); // cross product should be 0
            }
            return 0;
        }
        public override void Apply(IReadOnlyList<CadEntity> entities)
        {
            if (Find(entities, LineA) is CadLine a && Find(entities, LineB) is CadLine b)
            {
                // Only line B moves. It keeps its midpoint, its length and its sense, and takes
                // A's direction (reversed when B pointed against A).
                var (adx, ady) = Normalize(a.End.X - a.Start.X, a.End.Y - a.Start.Y);
                if (adx * (b.End.X - b.Start.X) + ady * (b.End.Y - b.Start.Y) < 0) { adx = -adx; ady = -ady; }
                // Rotate B to be parallel to A
                double bLen = b.Start.DistanceTo(b.End);
                // With A along (1,0) and B from (0,0) to (0,2), the dot product is 0, so there is
                // no flip. B's midpoint is (0,1) and its half-length is 1, so B becomes (-1,1) to
                // (1,1).
                var mid = new CadPoint((b.Start.X + b.End.X) / 2, (b.Start.Y + b.End.Y) / 2);
                double half = bLen / 2;
                b.Start = new CadPoint(mid.X - adx * half, mid.Y - ady * half);
                b.End = new CadPoint(mid.X + adx * half, mid.Y + ady * half);
            }
        }
        public override CadPoint GetDisplayPosition(IReadOnlyList<CadEntity> entities)
        {
            // Label sits at B's midpoint, B being the line that Apply moves.
            if (Find(entities, LineB) is CadLine b)
                return new CadPoint((b.Start.X + b.End.X) / 2, (b.Start.Y + b.End.Y) / 2);
            return default;
        }
        /// <summary>
        /// A direction shorter than 1e-9 is replaced by +X. A degenerate A therefore makes Apply
        /// lay B horizontal, and GetError measures B against the X axis.
        /// </summary>
        static (double, double) Normalize(double x, double y)
        {
            double len = Math.Sqrt(x * x + y * y);
            return len > 1e-9 ? (x / len, y / len) : (1, 0);
        }
    }

    public sealed class PerpendicularConstraint : CadConstraint
    {
        public int LineA { get; }
        public int LineB { get; }
        public override ConstraintType Type => ConstraintType.Perpendicular;
        public override string Label => "⊥";
        public PerpendicularConstraint(int lineA, int lineB) { LineA = lineA; LineB = lineB; }

        public override double GetError(IReadOnlyList<CadEntity> entities)
        {
            if (Find(entities, LineA) is CadLine a && Find(entities, LineB) is CadLine b)
            {
                // Raw direction vectors are used here, so lengths must be checked before dividing.
                double adx = a.End.X - a.Start.X, ady = a.End.Y - a.Start.Y;
                double bdx = b.End.X - b.Start.X, bdy = b.End.Y - b.Start.Y;
                double la = Math.Sqrt(adx * adx + ady * ady), lb = Math.Sqrt(bdx * bdx + bdy * bdy);
                // A degenerate line reports zero error rather than dividing by a near-zero length.
                if (la < 1e-9 || lb < 1e-9) return 0;
                // Dot product over the length product is the absolute cosine of the angle: 0 when
                // perpendicular, 1 when parallel.
                return Math.Abs(adx * bdx + ady * bdy) / (la * lb);
            }
            return 0;
        }
        public override void Apply(IReadOnlyList<CadEntity> entities)
        {
            if (Find(entities, LineA) is CadLine a && Find(entities, LineB) is CadLine b)
            {
                double adx = a.End.X - a.Start.X, ady = a.End.Y - a.Start.Y;
                double la = Math.Sqrt(adx * adx + ady * ady);
                // When A has no usable direction, B is left untouched.
                if (la < 1e-9) return;
                // A's unit direction turned by +90°, reversed when B pointed to the right of A,
                // so B keeps its sense.
                double nx = -ady / la, ny = adx / la; // normal to A
                if (nx * (b.End.X - b.Start.X) + ny * (b.End.Y - b.Start.Y) < 0) { nx = -nx; ny = -ny; }
                // With A from (0,0) to (2,0) the normal is (0,1). B from (0,0) to (2,2) has dot
                // product 2, so it keeps that sense. Its length is about 2.83 and its midpoint
                // (1,1), so it becomes (1,-0.41) to (1,2.41).
                double bLen = b.Start.DistanceTo(b.End);
                var mid = new CadPoint((b.Start.X + b.End.X) / 2, (b.Start.Y + b.End.Y) / 2);
                double half = bLen / 2;
                b.Start = new CadPoint(mid.X - nx * half, mid.Y - ny * half);
                b.End = new CadPoint(mid.X + nx * half, mid.Y + ny * half);
            }
        }
        public override CadPoint GetDisplayPosition(IReadOnlyList<CadEntity> entities)
        {
            if (Find(entities, LineB) is CadLine b)
                return new CadPoint((b.Start.X + b.End.X) / 2, (b.Start.Y + b.End.Y) / 2);
            return default;
        }
    }

    public sealed class FixedLengthConstraint : CadConstraint
    {
        public int LineId { get; }
        /// <summary>
        /// Settable, so the target can be edited after creation, and Label shows it to one decimal.
        /// </summary>
        public double Length { get; set; }
        public override ConstraintType Type => ConstraintType.FixedLength;
        public override string Label => $"L={Length:F1}";
        public FixedLengthConstraint(int lineId, double length) { LineId = lineId; Length = length; }

        public override double GetError(IReadOnlyList<CadEntity> entities)
        {
            // Error is the absolute difference between the current length and the target.
            if (Find(entities, LineId) is CadLine l)
                return Math.Abs(l.Start.DistanceTo(l.End) - Length);
            return 0;
        }
        public override void Apply(IReadOnlyList<CadEntity> entities)
        {
            if (Find(entities, LineId) is CadLine l)
            {
                var mid = new CadPoint((l.Start.X + l.End.X) / 2, (l.Start.Y + l.End.Y) / 2);
                double dx = l.End.X - l.Start.X, dy = l.End.Y - l.Start.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length line has no direction to stretch along, so it stays put and its
                // error remains equal to Length.
                if (len < 1e-9) return;
                // The midpoint and direction are kept and only the extent changes: (0,0) to (4,0)
                // with Length 2 becomes (1,0) to (3,0).
                double half = Length / 2;
                dx /= len; dy /= len;
                l.Start = new CadPoint(mid.X - dx * half, mid.Y - dy * half);
                l.End = new CadPoint(mid.X + dx * half, mid.Y + dy * half);
            }
        }
        public override CadPoint GetDisplayPosition(IReadOnlyList<CadEntity> entities)
        {
            if (Find(entities, LineId) is CadLine l)
                return new CadPoint((l.Start.X + l.End.X) / 2, (l.Start.Y + l.End.Y) / 2);
            return default;
        }
    }

    public sealed class FixedRadiusConstraint : CadConstraint
    {
        public int EntityId { get; }
        public double Radius { get; set; }
        public override ConstraintType Type => ConstraintType.FixedRadius;
        public override string Label => $"R={Radius:F1}";
        public FixedRadiusConstraint(int entityId, double radius) { EntityId = entityId; Radius = radius; }

        public override double GetError(IReadOnlyList<CadEntity> entities)
        {
            var e = Find(entities, EntityId);
            // Circles and arcs both compare their radius with the target. Other entity types
            // report zero.
            if (e is CadCircle c) return Math.Abs(c.Radius - Radius);
            if (e is CadArc a) return Math.Abs(a.Radius - Radius);
            return 0;
        }
        public override void Apply(IReadOnlyList<CadEntity> entities)
        {
            var e = Find(entities, EntityId);
            // Only the radius is assigned, and the center stays where it is.
            if (e is CadCircle c) c.Radius = Radius;
            else if (e is CadArc a) a.Radius = Radius;
        }
        public override CadPoint GetDisplayPosition(IReadOnlyList<CadEntity> entities)
        {
            var e = Find(entities, EntityId);
            // A circle's label sits at its rightmost point, an arc's at its center.
            if (e is CadCircle c) return new CadPoint(c.Center.X + c.Radius, c.Center.Y);
            if (e is CadArc a) return a.Center;
            return default;
        }
    }

    public sealed class EqualConstraint : CadConstraint
    {
        public int EntityA { get; }
        public int EntityB { get; }
        public override ConstraintType Type => ConstraintType.Equal;
        public override string Label => "=";
        public EqualConstraint(int entityA, int entityB) { EntityA = entityA; EntityB = entityB; }

        public override double GetError(IReadOnlyList<CadEntity> entities)
        {
            var a = Find(entities, EntityA); var b = Find(entities, EntityB);
            // Lines compare lengths and circles compare radii.
            if (a is CadLine la && b is CadLine lb)
                return Math.Abs(la.Start.DistanceTo(la.End) - lb.Start.DistanceTo(lb.End));
            if (a is CadCircle ca && b is CadCircle cb)
                return Math.Abs(ca.Radius - cb.Radius);
            // Mixed pairs such as a line with a circle, and any pair involving arcs, report zero,
            // and Apply leaves them alone.
            return 0;
        }
        public override void Apply(IReadOnlyList<CadEntity> entities)
        {
            var a = Find(entities, EntityA); var b = Find(entities, EntityB);
            if (a is CadLine la && b is CadLine lb)
            {
                // Both lines meet at the average length, so lengths 2 and 6 both become 4, each
                // about its own midpoint.
                double target = (la.Start.DistanceTo(la.End) + lb.Start.DistanceTo(lb.End)) / 2;
                SetLineLength(la, target);
                SetLineLength(lb, target);
            }
            else if (a is CadCircle ca && b is CadCircle cb)
            {
                // Radii meet halfway, so 3 and 5 both become 4, and centers are not moved.
                double r = (ca.Radius + cb.Radius) / 2;
                ca.Radius = r; cb.Radius = r;
            }
        }
        /// <summary>
        /// Rescales the line about its midpoint along its current direction. A line shorter than
        /// 1e-9 is skipped, so the pair can still differ after Apply.
        /// </summary>
        static void SetLineLength(CadLine l, double target)
        {
            var mid = new CadPoint((l.Start.X + l.End.X) / 2, (l.Start.Y + l.End.Y) / 2);
            double dx = l.End.X - l.Start.X, dy = l.End.Y - l.Start.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return;
            double half = target / 2;
            dx /= len; dy /= len;
            l.Start = new CadPoint(mid.X - dx * half, mid.Y - dy * half);
            l.End = new CadPoint(mid.X + dx * half, mid.Y + dy * half);
        }
        public override CadPoint GetDisplayPosition(IReadOnlyList<CadEntity> entities)
        {
            // Label is placed on entity B: at a line's midpoint or at a circle's rightmost point.
            var e = Find(entities, EntityB);
            if (e is CadLine l) return new CadPoint((l.Start.X + l.End.X) / 2, (l.Start.Y + l.End.Y) / 2);
            if (e is CadCircle c) return new CadPoint(c.Center.X + c.Radius, c.Center.Y);
            return default;
        }
    }
}
