namespace CncController.Models.Cam
{
    /// <summary>Side of the profile relative to the contour.</summary>
    public enum ProfileSide
    {
        /// <summary>Tool centre on the line.</summary>
        On,
        /// <summary>Outside: the tool runs outside the closed contour.</summary>
        Outside,
        /// <summary>Inside: the tool runs inside the closed contour.</summary>
        Inside
    }

    /// <summary>Direction of the side steps of a widened profile (CutWidth).</summary>
    public enum ProfileWidenDirection
    {
        /// <summary>Outwards outside, inwards inside, both ways on the line.</summary>
        Auto,
        Outward,
        Inward,
        Both
    }

    /// <summary>Pocketing strategy.</summary>
    public enum PocketStrategy
    {
        /// <summary>Parallel lines at LineAngle, back and forth.</summary>
        Zigzag,
        /// <summary>Offset contours stepping inwards.</summary>
        Concentric
    }

    /// <summary>Link between neighbouring passes at the same Z.</summary>
    public enum PocketLinkMode
    {
        /// <summary>Straight, at depth.</summary>
        Straight,
        /// <summary>On an arc, at depth (arc height in % of the link length).</summary>
        Arc,
        /// <summary>Always retracts to the safe height.</summary>
        Retract
    }

    /// <summary>How the tool enters the cut.</summary>
    public enum PlungeStrategy
    {
        /// <summary>Vertical plunge.</summary>
        Vertical,
        /// <summary>Ramp along the path at RampAngleDeg.</summary>
        Ramp
    }

    /// <summary>Milling direction.</summary>
    public enum MillDirection
    {
        Climb,
        Conventional,
        /// <summary>Mixed: back and forth pass by pass.</summary>
        Mixed
    }

    /// <summary>Order of several contours and several depth passes.</summary>
    public enum CutOrder
    {
        /// <summary>One contour to full depth, then the next.</summary>
        DepthFirst,
        /// <summary>One pass on every contour, then the next level.</summary>
        LevelFirst
    }

    /// <summary>Side to which a groove is widened from the line (in the direction of travel).</summary>
    public enum GrooveWidenSide
    {
        Both,
        Left,
        Right
    }

    /// <summary>Stock source of the 3D operations.</summary>
    public enum Mill3DStockSource
    {
        /// <summary>The bounding box of the STL.</summary>
        Auto,
        /// <summary>X/Y/Z ranges entered by hand.</summary>
        Manual,
        /// <summary>A closed polyline (StockBoundary) and a height.</summary>
        Polyline
    }

    /// <summary>Direction of the 3D raster lines.</summary>
    public enum Mill3DScanDirection
    {
        X,
        Y
    }

    /// <summary>3D finishing strategy.</summary>
    public enum Mill3DFinishStrategy
    {
        /// <summary>Parallel raster lines.</summary>
        Parallel,
        /// <summary>Contours at Z levels (waterline).</summary>
        Waterline,
        /// <summary>Waterline on steep parts, parallel on flatter ones.</summary>
        Combined
    }

    /// <summary>Direction of the rotary axis in workpiece coordinates.</summary>
    public enum RotaryAxis
    {
        AxisX,
        AxisY,
        AxisZ
    }

    /// <summary>4th-axis strategy.</summary>
    public enum RotaryStrategy
    {
        /// <summary>Indexed: 3-axis milling at fixed angles.</summary>
        Indexed,
        /// <summary>Raster lines wrapped around the cylinder.</summary>
        Wrap,
        /// <summary>Simultaneous 4-axis motion.</summary>
        Simultaneous
    }
}
