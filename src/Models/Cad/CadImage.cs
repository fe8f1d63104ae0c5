namespace CncController.Models.Cad;

/// <summary>
/// A raster image placed on the drawing as a tracing background: a <see cref="Width"/> ×
/// <see cref="Height"/> mm rectangle whose lower-left corner is <see cref="Position"/>, turned by
/// <see cref="Rotation"/> (radians) about that corner. It has no cutting geometry.
/// </summary>
public sealed class CadImage : CadEntity
{
    public CadPoint Position { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    /// <summary>The picture as encoded image file bytes (PNG, JPEG …); null until loaded.</summary>
    public byte[]? Bitmap { get; set; }
    /// <summary>0 = invisible … 1 = opaque.</summary>
    public double Opacity { get; set; } = 1;
    /// <summary>Locked against picking and moving; the views draw it fainter.</summary>
    public bool IsLocked { get; set; }

    public CadImage(CadPoint position, double width, double height, double rotation = 0)
    { Position = position; Width = width; Height = height; Rotation = rotation; }

    /// <summary>Corners counter-clockwise from the lower-left one (<see cref="Position"/>).</summary>
    public CadPoint[] WorldCorners()
    {
        double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
        CadPoint At(double u, double v) => new(Position.X + u * c - v * s, Position.Y + u * s + v * c);
        return [At(0, 0), At(Width, 0), At(Width, Height), At(0, Height)];
    }

    /// <summary>Hit anywhere on the picture, not only on its frame.</summary>
    public override bool HitTest(CadPoint p, double tol)
    {
        double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
        double dx = p.X - Position.X, dy = p.Y - Position.Y;
        double u = dx * c + dy * s, v = -dx * s + dy * c;
        return u >= -tol && u <= Width + tol && v >= -tol && v <= Height + tol;
    }

    public override (double XMin, double YMin, double XMax, double YMax) GetBounds() => BoundsOf(WorldCorners());

    public override void Move(double dx, double dy) => Position = new CadPoint(Position.X + dx, Position.Y + dy);

    public override CadEntity Clone() =>
        new CadImage(Position, Width, Height, Rotation) { Bitmap = Bitmap, Opacity = Opacity, IsLocked = IsLocked };

    public override IEnumerable<CadPoint> GetSnapPoints() => WorldCorners();

    public override IReadOnlyList<CadPoint> GetGrips() => WorldCorners();

    /// <summary>Every corner grip moves the whole image so that the corner lands on <paramref name="p"/>.</summary>
    public override void MoveGrip(int index, CadPoint p)
    {
        var corners = WorldCorners();
        if (index < 0 || index >= corners.Length) return;
        Move(p.X - corners[index].X, p.Y - corners[index].Y);
    }
}
