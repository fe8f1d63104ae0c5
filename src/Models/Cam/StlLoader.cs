/*
 * Reads an STL file into a StlModel, choosing between binary and ASCII parsing from the file's
 * size and opening bytes. Load reads the whole file at once, lets IsAscii pick a parser, names the
 * model after the file when the file gives no name, and recomputes bounds only after all triangles
 * are in. The binary parser reads fixed 50-byte records. The ASCII parser keeps the current
 * facet's normal and vertices and adds a triangle only when a facet closes with three vertices.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media.Media3D;

namespace CncController.Models.Cam
{
    /// <summary>Minimal binary/ASCII STL reader.</summary>
    public static class StlLoader
    {
        public static StlModel Load(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            StlModel m = IsAscii(bytes) ? ParseAscii(bytes) : ParseBinary(bytes);
            if (string.IsNullOrEmpty(m.Name)) m.Name = System.IO.Path.GetFileNameWithoutExtension(path);
            m.RecomputeBounds();
            return m;
        }

        // STLs are ambiguous (some binary files begin with "solid"). Cross-check the
    // declared triangle count against the physical byte size first — definitive for binary —
    // before falling back on the "solid" keyword heuristic. Short files defer to ASCII.
    private static bool IsAscii(byte[] bytes)
    {
        if (bytes.Length < 84) return true;
        // Example: a declared count of 2 needs exactly 84 + 2 * 50 = 184 bytes; the 50UL keeps a
        // huge declared count from overflowing.
        uint declaredTris = BitConverter.ToUInt32(bytes, 80);
        // Binary layout = 80-byte header + 4-byte tri count + 50 bytes/tri exactly.
        if (84 + declaredTris * 50UL == (uint)bytes.Length) return false;
        // Size is inconsistent with binary — only ASCII fits, and ASCII openers begin "solid".
        return bytes.Length >= 5 &&
               bytes[0] == 's' && bytes[1] == 'o' && bytes[2] == 'l' && bytes[3] == 'i' && bytes[4] == 'd';
    }

        private static StlModel ParseBinary(byte[] bytes)
        {
            var model = new StlModel();
            // A file too short for the header yields an empty model instead of throwing.
            if (bytes.Length < 84) return model;
            // 80-byte header at bytes[0..79]; uint32 tri count at offset 80..83.
            uint count = BitConverter.ToUInt32(bytes, 80);
            int o = 84;
            for (uint i = 0; i < count; i++)
            {
                // A truncated final record is dropped, and reading stops even if the header
                // promised more triangles.
                if (o + 50 > bytes.Length) break;
                // Each record holds the normal first, then three vertices, as little-endian floats
                // from BitConverter on the usual platforms.
                float nx = BitConverter.ToSingle(bytes, o);
                float ny = BitConverter.ToSingle(bytes, o + 4);
                float nz = BitConverter.ToSingle(bytes, o + 8);
                float x1 = BitConverter.ToSingle(bytes, o + 12), y1 = BitConverter.ToSingle(bytes, o + 16), z1 = BitConverter.ToSingle(bytes, o + 20);
                float x2 = BitConverter.ToSingle(bytes, o + 24), y2 = BitConverter.ToSingle(bytes, o + 28), z2 = BitConverter.ToSingle(bytes, o + 32);
                float x3 = BitConverter.ToSingle(bytes, o + 36), y3 = BitConverter.ToSingle(bytes, o + 40), z3 = BitConverter.ToSingle(bytes, o + 44);
                model.AddTriangle(
                    new Point3D(x1, y1, z1), new Point3D(x2, y2, z2), new Point3D(x3, y3, z3),
                    new Vector3D(nx, ny, nz));
                o += 50; // 12 floats + 2-byte attribute
            }
            return model;
        }

        private static StlModel ParseAscii(byte[] bytes)
        {
            var model = new StlModel();
            string txt = Encoding.ASCII.GetString(bytes);
            var inv = CultureInfo.InvariantCulture;
            using var sr = new StringReader(txt);
            string? line;
            Vector3D normal = new Vector3D();
            Point3D[] tri = new Point3D[3];
            // Counts vertices read since the last facet start; it is reset by both facet normal
            // and endfacet.
            int tri_idx = 0;
            while ((line = sr.ReadLine()) != null)
            {
                var t = line.Trim();
                if (t.Length == 0) continue;
                if (t.StartsWith("solid", StringComparison.OrdinalIgnoreCase))
                {
                    // Text after solid becomes the name; a bare solid leaves it empty, so Load
                    // falls back to the file name.
                    string? nm = t.Length > 5 ? t.Substring(5).Trim() : null;
                    if (!string.IsNullOrEmpty(nm)) model.Name = nm;
                }
                else if (t.StartsWith("facet normal", StringComparison.OrdinalIgnoreCase))
                {
                    // A null separator splits on any whitespace, so p[0] and p[1] are facet and
                    // normal, and the components follow.
                    var p = t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 5 &&
                        double.TryParse(p[2], NumberStyles.Float, inv, out double nx) &&
                        double.TryParse(p[3], NumberStyles.Float, inv, out double ny) &&
                        double.TryParse(p[4], NumberStyles.Float, inv, out double nz))
                        normal = new Vector3D(nx, ny, nz);
                    else normal = new Vector3D();
                    tri_idx = 0;
                }
                else if (t.StartsWith("vertex", StringComparison.OrdinalIgnoreCase))
                {
                    var p = t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 4 &&
                        double.TryParse(p[1], NumberStyles.Float, inv, out double x) &&
                        double.TryParse(p[2], NumberStyles.Float, inv, out double y) &&
                        double.TryParse(p[3], NumberStyles.Float, inv, out double z))
                    {
                        // Vertices beyond the third, and lines that fail to parse, are ignored.
                        if (tri_idx < 3) tri[tri_idx++] = new Point3D(x, y, z);
                    }
                }
                else if (t.StartsWith("endfacet", StringComparison.OrdinalIgnoreCase))
                {
                    // A facet with fewer than three valid vertices is dropped.
                    if (tri_idx == 3) model.AddTriangle(tri[0], tri[1], tri[2], normal);
                    tri_idx = 0;
                }
            }
            return model;
        }
    }
}
