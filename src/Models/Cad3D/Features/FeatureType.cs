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
}
