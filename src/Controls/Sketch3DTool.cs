namespace CncController.Controls;

/// <summary>What the left button draws on the 3D view's sketch plane.</summary>
public enum Sketch3DTool
{
    /// <summary>No drawing: clicks pick or measure.</summary>
    None,
    Rect,
    Circle,
    Polyline,
    /// <summary>Drags a closed sketch loop or CAD outline into a pad or cut.</summary>
    Pull,
}
