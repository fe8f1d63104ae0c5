namespace CncController.Models.Cad;

/// <summary>
/// Base of every 2D drawing element. Each entity gets a running <see cref="Id"/> (used by
/// constraints) and a <see cref="PersistentId"/> (used by CAM operations to find their geometry
/// again after a reload).
/// </summary>
public abstract class CadEntity
{
    private static int _nextId;

    /// <summary>Running number, unique in the process; constraints refer to entities by it.</summary>
    public int Id { get; private set; } = Interlocked.Increment(ref _nextId);
    /// <summary>Stable identity kept across clones made by <see cref="CloneWithBase"/>.</summary>
    public Guid PersistentId { get; internal set; } = Guid.NewGuid();

    /// <summary>Layer name; "0" is the DXF default layer.</summary>
    public string Layer { get; set; } = "0";
    public bool IsVisible { get; set; } = true;
    public bool IsSelected { get; set; }
    /// <summary>Entities sharing a group id move and nest together; null = not grouped.</summary>
    public Guid? GroupId { get; set; }
    /// <summary>Sketch plane the entity is drawn on; <see cref="Guid.Empty"/> = world XY.</summary>
    public Guid PlaneId { get; set; }
    /// <summary>Z level of the entity (mm); CAM adds it to the operation's top of stock.</summary>
    public double Z { get; set; }
    /// <summary>Cutting depth stored on the entity for CAM; 0 = use the operation's depth.</summary>
    public double Depth { get; set; }
    /// <summary>True when the cutting direction runs against the entity's own point order.</summary>
    public bool IsReversed { get; set; }

    /// <summary>True when <paramref name="p"/> lies within <paramref name="tol"/> of the entity.</summary>
    public abstract bool HitTest(CadPoint p, double tol);
    public abstract (double XMin, double YMin, double XMax, double YMax) GetBounds();
    public abstract void Move(double dx, double dy);
    /// <summary>Copy of the geometry only, as a new entity with its own identity.</summary>
    public abstract CadEntity Clone();
    /// <summary>True when the outline encloses an area.</summary>
    public virtual bool IsClosedShape(double tolerance = 0.001) => false;
    /// <summary>Points the cursor snaps to (ends, centres, corners …).</summary>
    public abstract IEnumerable<CadPoint> GetSnapPoints();
    /// <summary>Handles the user can drag; <see cref="MoveGrip"/> takes their index.</summary>
    public abstract IReadOnlyList<CadPoint> GetGrips();
    public abstract void MoveGrip(int index, CadPoint p);

    /// <summary>
    /// Full copy: geometry plus every base property, identity included (undo snapshots and
    /// trial transforms). Call <see cref="NewIdentity"/> on it to make a separate entity.
    /// </summary>
    public CadEntity CloneWithBase()
    {
        var c = Clone();
        c.Id = Id; c.PersistentId = PersistentId;
        c.Layer = Layer; c.IsVisible = IsVisible; c.IsSelected = IsSelected;
        c.GroupId = GroupId; c.PlaneId = PlaneId; c.Z = Z; c.Depth = Depth; c.IsReversed = IsReversed;
        return c;
    }

    /// <summary>Gives the entity a fresh <see cref="Id"/> and <see cref="PersistentId"/>.</summary>
    public void NewIdentity()
    {
        Id = Interlocked.Increment(ref _nextId);
        PersistentId = Guid.NewGuid();
    }

    /// <summary>Bounding box of a point set; an empty set gives a zero box at the origin.</summary>
    protected static (double XMin, double YMin, double XMax, double YMax) BoundsOf(IEnumerable<CadPoint> pts)
    {
        double xmin = double.MaxValue, ymin = double.MaxValue, xmax = double.MinValue, ymax = double.MinValue;
        foreach (var p in pts)
        {
            xmin = Math.Min(xmin, p.X); ymin = Math.Min(ymin, p.Y);
            xmax = Math.Max(xmax, p.X); ymax = Math.Max(ymax, p.Y);
        }
        return xmin > xmax ? (0, 0, 0, 0) : (xmin, ymin, xmax, ymax);
    }

    /// <summary>True when <paramref name="p"/> is within <paramref name="tol"/> of an edge of the chain.</summary>
    protected static bool HitChain(IReadOnlyList<CadPoint> pts, bool closed, CadPoint p, double tol)
    {
        int n = pts.Count;
        if (n == 1) return pts[0].DistanceTo(p) <= tol;
        for (int i = 0; i < (closed ? n : n - 1); i++)
            if (CadLine.SegmentDistance(p, pts[i], pts[(i + 1) % n]) <= tol) return true;
        return false;
    }
}
