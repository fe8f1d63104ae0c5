using System;

namespace CncController.Models.Cam
{
    /// <summary>
    /// Top-view heightmap of an STL: a regular XY grid holding the Z of the topmost surface at each
    /// sample. Cell (r, c) spans MinX + c·Resolution … + Resolution (likewise in Y) and is sampled at
    /// its centre; where there is no geometry its Z is <see cref="Empty"/>.
    /// </summary>
    public sealed class StlHeightmap
    {
        /// <summary>Sentinel height of samples not covered by any triangle.</summary>
        public float Empty { get; } = float.MinValue;

        public double MinX { get; }
        public double MinY { get; }
        public double Resolution { get; }
        public int Nx { get; }
        public int Ny { get; }

        /// <summary>Heights, row-major: index r * Nx + c.</summary>
        public float[] Z { get; }

        /// <summary>A grid of given heights (the 3D finishing's waterline mask is traced through this).</summary>
        internal StlHeightmap(double minX, double minY, double resolution, int nx, int ny, float[] z)
        {
            MinX = minX; MinY = minY; Resolution = resolution; Nx = nx; Ny = ny; Z = z;
        }

        public StlHeightmap(StlModel stl, double resolution)
        {
            stl.RecomputeBounds();
            Resolution = resolution > 0 ? resolution : 0.5;
            MinX = stl.Min.X; MinY = stl.Min.Y;
            Nx = Math.Max(1, (int)Math.Ceiling((stl.Max.X - MinX) / Resolution - 1e-9));
            Ny = Math.Max(1, (int)Math.Ceiling((stl.Max.Y - MinY) / Resolution - 1e-9));
            Z = new float[Nx * Ny];
            Array.Fill(Z, Empty);

            foreach (var t in stl.Triangles)
            {
                var a = t.V0; var b = t.V1; var c = t.V2;
                // Twice the signed XY area; vertical triangles add nothing seen from above.
                double den = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
                if (Math.Abs(den) < 1e-12) continue;
                int c0 = Math.Max(0, (int)Math.Ceiling((Math.Min(a.X, Math.Min(b.X, c.X)) - MinX) / Resolution - 0.5 - 1e-9));
                int c1 = Math.Min(Nx - 1, (int)Math.Floor((Math.Max(a.X, Math.Max(b.X, c.X)) - MinX) / Resolution - 0.5 + 1e-9));
                int r0 = Math.Max(0, (int)Math.Ceiling((Math.Min(a.Y, Math.Min(b.Y, c.Y)) - MinY) / Resolution - 0.5 - 1e-9));
                int r1 = Math.Min(Ny - 1, (int)Math.Floor((Math.Max(a.Y, Math.Max(b.Y, c.Y)) - MinY) / Resolution - 0.5 + 1e-9));
                for (int r = r0; r <= r1; r++)
                    for (int col = c0; col <= c1; col++)
                    {
                        double px = MinX + (col + 0.5) * Resolution, py = MinY + (r + 0.5) * Resolution;
                        double u = ((b.Y - c.Y) * (px - c.X) + (c.X - b.X) * (py - c.Y)) / den;
                        double v = ((c.Y - a.Y) * (px - c.X) + (a.X - c.X) * (py - c.Y)) / den;
                        double w = 1 - u - v;
                        // Small tolerance so samples on a shared edge are claimed by a neighbour.
                        if (u < -1e-6 || v < -1e-6 || w < -1e-6) continue;
                        float z = (float)(u * a.Z + v * b.Z + w * c.Z);
                        int k = r * Nx + col;
                        if (z > Z[k]) Z[k] = z;
                    }
            }
        }
    }
}
