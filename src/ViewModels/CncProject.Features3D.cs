using CncController.Models.Cad3D;
using CncController.Models.Cad3D.Features;

namespace CncController.ViewModels;

/// <summary>The 3D feature model part of the project (written and read by Cad3DViewModel).</summary>
public sealed partial class CncProject
{
    public List<SketchPlaneDto>? SketchPlanes { get; set; }
    public Guid? ActiveSketchPlaneId { get; set; }
    public List<FeatureDto>? Features3D { get; set; }
    public Guid? Features3DResultId { get; set; }
    /// <summary>The finished solid as BREP text; empty = rebuild from the feature tree.</summary>
    public string? Features3DBrep { get; set; }
}
