using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace CncController.Models.Cam
{
    /// <summary>Triangle mesh model (STL): triangles, bounding box, optional texture.</summary>
    public sealed class StlModel
    {
        /// <summary>A triangle with its three vertices and the normal given in the file.</summary>
        public readonly record struct Triangle(Point3D V0, Point3D V1, Point3D V2, Vector3D Normal);

        public string? Name { get; set; }

        public List<Triangle> Triangles { get; } = new();

        /// <summary>Lower corner of the bounding box; updated by <see cref="RecomputeBounds"/>.</summary>
        public Point3D Min { get; private set; }

        /// <summary>Upper corner of the bounding box; updated by <see cref="RecomputeBounds"/>.</summary>
        public Point3D Max { get; private set; }

        /// <summary>Texture image (bytes of an encoded image file), if any.</summary>
        public byte[]? TextureImage { get; set; }

        /// <summary>XY rectangle of the texture in model coordinates.</summary>
        public System.Windows.Rect TextureRect { get; set; }

        /// <summary>Placement matrix of the texture.</summary>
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
