namespace CncController.Models.Cad3D;

/// <summary>
/// A named sketch plane of the 3D view. CAD entities drawn on it carry its <see cref="Id"/> in
/// <see cref="Cad.CadEntity.PlaneId"/>. <see cref="Frame"/> is [origin x,y,z, normal x,y,z,
/// x axis x,y,z]; the plane's v axis is normal × x axis.
/// </summary>
public sealed class SketchPlane
{
    /// <summary>Ids of the built-in XZ and YZ planes; world XY is <see cref="Guid.Empty"/>.</summary>
    public static readonly Guid XzId = new("00000000-0000-0000-0000-0000000000a2");
    public static readonly Guid YzId = new("00000000-0000-0000-0000-0000000000a3");

    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public double[] Frame { get; set; } = [0, 0, 0, 0, 0, 1, 1, 0, 0];

    /// <summary>The world XY plane, the one entities without a plane lie on.</summary>
    public bool IsWorldXy => Id == Guid.Empty;

    /// <summary>One of the three world planes, which cannot be deleted.</summary>
    public bool IsBuiltIn => Id == Guid.Empty || Id == XzId || Id == YzId;

    /// <summary>The world XY, XZ and YZ planes through the origin, named as given.</summary>
    public static IEnumerable<SketchPlane> BuiltIns(string xy, string xz, string yz) =>
    [
        new SketchPlane { Id = Guid.Empty, Name = xy, Frame = [0, 0, 0, 0, 0, 1, 1, 0, 0] },
        new SketchPlane { Id = XzId, Name = xz, Frame = [0, 0, 0, 0, -1, 0, 1, 0, 0] },
        new SketchPlane { Id = YzId, Name = yz, Frame = [0, 0, 0, 1, 0, 0, 0, 1, 0] },
    ];
}
