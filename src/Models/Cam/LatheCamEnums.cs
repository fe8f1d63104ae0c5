namespace CncController.Models.Cam;

/// <summary>ISO tool tip orientation (P1–P9): where the imaginary tip sits around the nose
/// centre. P1 = +Z/−X, P2 = +Z/+X, P3 = −Z/−X (right-hand external turning), P4 = −Z/+X,
/// P5 = +Z, P6 = −X, P7 = −Z, P8 = +X, P9 = the nose centre.</summary>
public enum ToolOrientation { P1 = 1, P2, P3, P4, P5, P6, P7, P8, P9 }

/// <summary>Roughing passes: straight passes along Z at falling X levels, or passes parallel to
/// the finished contour.</summary>
public enum LatheRoughingStrategy { Linear, Offset }

/// <summary>How the tool is kept out of profile valleys narrower than it; the Z-buffer sweep of
/// <see cref="LatheValleyCompensation"/> is the only one.</summary>
public enum ValleyCompensationAlgorithm { ZBuffer }

/// <summary>Kind of a lathe toolpath move.</summary>
public enum LatheMoveType { Rapid, Cutting }
