// Stand-in for the bridge to the OpenCASCADE (OCCT) 3D kernel, which is not part of this build.
// No kernel is loaded: IsAvailable is false, the file filters gain no STEP/IGES/BREP formats, and
// only STL files load (through StlLoader, which needs no kernel); other formats are refused.
using System.IO;
using CncController.Localization;
using CncController.Models.Cam;

namespace CncController.Models.Cad3D;

/// <summary>Bridge to the OCCT kernel (stand-in without the kernel, see the top of the file).</summary>
public static class OcctBridge
{
    /// <summary>True when the kernel is loaded; never in the stand-in.</summary>
    public static bool IsAvailable => false;

    /// <summary>Kernel version; empty without the kernel.</summary>
    public static string Version => string.Empty;

    /// <summary>Adds the formats the kernel reads to an open-file filter; without it, unchanged.</summary>
    public static string ExtendFileFilter(string filter) => filter;

    /// <summary>Loads a mesh file: STL directly, other formats need the kernel and throw.</summary>
    public static StlModel LoadMeshFile(string path) => LoadAsMesh(path, null, 0);

    /// <summary>
    /// Loads a file as a mesh, meshing B-rep formats at <paramref name="tolerance"/> (mm).
    /// <paramref name="format"/> is the file format (e.g. "stl"); null takes it from the extension.
    /// Without the kernel only STL loads; other formats throw <see cref="NotSupportedException"/>.
    /// </summary>
    public static StlModel LoadAsMesh(string path, string? format, double tolerance)
    {
        string ext = format ?? Path.GetExtension(path).TrimStart('.');
        if (!ext.Equals("stl", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException(Loc.Get("Ui_OcctNemElerheto"));
        return StlLoader.Load(path);
    }
}
