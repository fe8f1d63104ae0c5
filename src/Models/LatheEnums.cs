namespace CncController.Models;

/// <summary>Lathe tool kind.</summary>
public enum LatheToolType { Turning, Boring, Grooving, Threading, Drilling, Parting }

/// <summary>Feed unit of a lathe operation: G95 mm/rev or G94 mm/min.</summary>
public enum LatheFeedMode { PerRevolution, PerMinute }

/// <summary>Tool nose radius compensation: none, or G41/G42 on the controller.</summary>
public enum TnrcMode { Off, Left, Right }

/// <summary>How the tool leads in to and out of the contour: along a given angle and length, or
/// along the contour's own first/last segment.</summary>
public enum LatheApproachMode { AngleLength, ContourParallel }
