namespace CncController.Models;

/// <summary>Machine kind (stored in pinconfig.json).</summary>
public enum MachineMode { Mill, Lathe }

/// <summary>Which back end drives the machine (stored in pinconfig.json).</summary>
public enum ConnectionType { LPT, Grbl, Mesa7i96S, Stb4100 }

/// <summary>How M6 is carried out: the operator changes the tool, or the changer does.</summary>
public enum ToolChangeMode { Manual, Automatic }

/// <summary>Spindle direction: M3 clockwise, M4 counter-clockwise.</summary>
public enum SpindleDirection { M3, M4 }

/// <summary>Role of a motion segment in a rotary toolpath.</summary>
public enum SegmentMoveType { Normal, Approach, Retract }
