namespace CncController.Models.Cam;

/// <summary>Order of cuts over several contours: each to full depth first, or one level on every
/// contour first.</summary>
public enum CutOrder { DepthFirst, LevelFirst }

/// <summary>Which way a milled groove is widened: Auto (outward outside, inward inside, both ways
/// on a line), outward, inward or both ways.</summary>
public enum GrooveWidenSide { Auto, Outward, Inward, Both }
