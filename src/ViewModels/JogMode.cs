namespace CncController.ViewModels;

/// <summary>How a held jog key moves the machine.</summary>
public enum JogMode
{
    /// <summary>Moves at the jog feed as long as the key is held.</summary>
    Continuous,
    /// <summary>One step of the selected increment per key press.</summary>
    Step,
    /// <summary>Moves at rapid (G0) speed as long as the key is held.</summary>
    Rapid,
}
