using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace CncController.Models.Cam
{
    /// <summary>Háromszöghálós modell (STL): háromszögek, befoglaló doboz, opcionális textúra.</summary>
    public sealed class StlModel
    {
        /// <summary>Egy háromszög három csúccsal és a fájlban megadott normálissal.</summary>
        public readonly record struct Triangle(Point3D V0, Point3D V1, Point3D V2, Vector3D Normal);

        public string? Name { get; set; }

        public List<Triangle> Triangles { get; } = new();

        /// <summary>Befoglaló doboz alsó sarka; <see cref="RecomputeBounds"/> frissíti.</summary>
        public Point3D Min { get; private set; }

        /// <summary>Befoglaló doboz felső sarka; <see cref="RecomputeBounds"/> frissíti.</summary>
        public Point3D Max { get; private set; }

        /// <summary>Textúra képe (kódolt képfájl bájtjai), ha van.</summary>
        public byte[]? TextureImage { get; set; }

        /// <summary>A textúra XY-téglalapja a modell koordinátáiban.</summary>
        public System.Windows.Rect TextureRect { get; set; }

        /// <summary>A textúra elhelyezési mátrixa.</summary>
        public Matrix3D TextureMatrix { get; set; } = Matrix3D.Identity;

        /// <summary>Adds a triangle; the bounds are not updated until <see cref="RecomputeBounds"/>.</summary>
        public void AddTriangle(Point3D v0, Point3D v1, Point3D v2, Vector3D normal)
            => Triangles.Add(new Triangle(v0, v1, v2, normal));

        /// <summary>Recomputes Min/Max over all vertices; an empty model gets zero bounds.</summary>
        public void RecomputeBounds()
        {
            if (Triangles.Count == 0) { Min = Max = new Point3D(); return; }
            double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
            double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
            foreach (var t in Triangles)
                foreach (var p in new[] { t.V0, t.V1, t.V2 })
                {
                    if (p.X < x0) x0 = p.X; if (p.X > x1) x1 = p.X;
                    if (p.Y < y0) y0 = p.Y; if (p.Y > y1) y1 = p.Y;
                    if (p.Z < z0) z0 = p.Z; if (p.Z > z1) z1 = p.Z;
                }
            Min = new Point3D(x0, y0, z0);
            Max = new Point3D(x1, y1, z1);
        }
    }
}
