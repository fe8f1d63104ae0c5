namespace CncController.Models.Cad3D.Features;

/// <summary>Kind of a feature in the 3D feature tree.</summary>
public enum FeatureType
{
    Extrude,
    ExtrudeCut,
    Hole,
    Fillet,
    Chamfer,
    Shell,
    Draft,
    Rib,
    EdgeFlange,
    // Primitives.
    Box,
    Cylinder,
    Sphere,
    Cone,
    Torus,
    Ellipsoid,
    Pyramid,
    Plane,
    // From CAD curves.
    Revolve,
    Sweep,
    Loft,
    Emboss,
    EmbossCut,
    ToPoint,
    Pipe,
    Slab,
    // Booleans of two bodies.
    Union,
    Subtract,
    Intersect,
    // Modifiers of one body.
    Translate,
    Rotate,
    Scale,
    Mirror,
    LinearPattern,
    CircularPattern,
    // Surfaces.
    PlanarSrf,
    EdgeSrf,
    Patch,
    Sweep2,
    RailRevolve,
    PtGrid,
    OffsetSrf,
    ExtrudeSrf,
    ExtrudeSrfToPoint,
    Thicken,
    /// <summary>A STEP / IGES / BREP / STL file (<see cref="FeatureNode.FilePath"/>).</summary>
    Import,
}
