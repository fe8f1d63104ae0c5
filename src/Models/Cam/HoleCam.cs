using CncController.Localization;
using CncController.Models.Cad;
using CncController.Models.Cad3D.Features;

namespace CncController.Models.Cam;

/// <summary>
/// 2.5D operations for a Hole feature of the 3D tree: a Drill when the hole is no wider than the
/// tool, else a Pocket, plus a Pocket for the counterbore; each cuts a circle centred on the hole
/// in world XY, from the face it is on.
/// </summary>
public static class HoleCam
{
    /// <summary>
    /// The hole's operations (the hole first, then its counterbore), each with its circle as
    /// geometry. Null when the hole is not on a Z face (its plane's normal is not +Z).
    /// <paramref name="throughDepth"/> is the depth of a through hole (Depth = 0).
    /// </summary>
    public static List<CamOperation>? Build(FeatureNode hole, ToolDefinition tool, double throughDepth)
    {
        var f = hole.Plane ?? [0, 0, 0, 0, 0, 1, 1, 0, 0];
        if (f[5] < 0.999) return null;
        // Frame [origin, normal, x axis]; its y axis is n × x.
        double u = hole.P("X", 0), v = hole.P("Y", 0);
        var c = new CadPoint(f[0] + f[6] * u + (f[4] * f[8] - f[5] * f[7]) * v,
                             f[1] + f[7] * u + (f[5] * f[6] - f[3] * f[8]) * v);
        double d = hole.P("D", 5), depth = hole.P("Depth", 10);
        var ops = new List<CamOperation>
        {
            Op(d <= tool.Diameter ? new DrillOperation() : new PocketOperation(), hole.Name, c, d, depth > 0 ? depth : throughDepth, f[2], tool),
        };
        double cboreD = hole.P("CBoreD", 0), cboreDepth = hole.P("CBoreDepth", 0);
        if (cboreD > d && cboreDepth > 0)
            ops.Add(Op(new PocketOperation(), $"{hole.Name} {Loc.Get("Ui_3DFuratFej")}", c, cboreD, cboreDepth, f[2], tool));
        return ops;
    }

    private static CamOperation Op(CamOperation op, string name, CadPoint c, double d, double depth, double top, ToolDefinition tool)
    {
        op.Name = name;
        op.Tool = tool;
        op.TopOfStock = top;
        op.TotalDepth = depth;
        op.Geometry = [new CadCircle(c, d / 2)];
        op.SnapshotGeometry();
        return op;
    }
}
