using System.Collections.Generic;
using CncController.Models.Cad;

namespace CncController.Models.Cam
{
    /// <summary>
    /// Művelet pályája: pontlista, nyitott vagy zárt.
    /// </summary>
    public sealed class Contour
    {
        public List<CadPoint> Points { get; } = new();
        public bool IsClosed { get; set; }

        /// <summary>
        /// Igaz, ha a vonallánc szöveg körvonalából származik.
        /// </summary>
        public bool IsFromOutlineText { get; set; }

        /// <summary>
        /// Előjeles terület; pozitív = CCW. Nyitott vagy 3 pontnál rövidebb láncra 0.
        /// </summary>
        public double SignedArea()
        {
            if (!IsClosed || Points.Count < 3) return 0;
            double sum = 0;
            for (int i = 0; i < Points.Count; i++)
            {
                var a = Points[i]; var b = Points[(i + 1) % Points.Count];
                sum += (b.X - a.X) * (b.Y + a.Y);
            }
            // Shoelace sum on (b.X−a.X)(b.Y+a.Y) is positive for clockwise rings, hence the
            // negation. Example: a unit square listed CCW gives +1.
            return -sum / 2.0;
        }

        /// <summary>
        /// Degenerate, open or zero-area chains count as not CCW.
        /// </summary>
        public bool IsCCW => SignedArea() > 0;

        /// <summary>Fordítsa az irányt (a pontlista körülfordítása).</summary>
        public void Reverse() => Points.Reverse();

        /// <summary>Pont a zárt láncon belül van-e (páros-páratlan metszésszabály).</summary>
        public bool Contains(CadPoint pt)
        {
            // Open chains and chains with fewer than 3 points contain nothing.
            if (!IsClosed || Points.Count < 3) return false;
            int n = Points.Count;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = Points[i]; var b = Points[j];
                // The straddle test guarantees a.Y ≠ b.Y before dividing, so horizontal edges
                // never divide by zero.
                if ((a.Y > pt.Y) != (b.Y > pt.Y) &&
                    pt.X < (b.X - a.X) * (pt.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }
    }
}
