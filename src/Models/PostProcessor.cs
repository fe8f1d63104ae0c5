namespace CncController.Models;

/// <summary>
/// Egyéni (felhasználó által megadható) G-kód-kimeneti profil.
/// </summary>
public sealed class PostProcessor
{
    /// <summary>Profile name — matched case-sensitively (ordinal) when switching.</summary>
    public string Name { get; set; } = "Alapértelmezett";

    /// <summary>Program header block.</summary>
    public string Header { get; set; } = "G18 G40 G90 G80\r\nG21\r\nG54";

    /// <summary>Végződés-blokk.</summary>
    public string Footer { get; set; } = "G0 Z5\r\nM5\r\nM30";

    /// <summary>Szerszámcsere-blokk; helyettesítők: {TOOL}, {TOOL2}, {NAME}, {DIA}.</summary>
    public string ToolChange { get; set; } = "";

    /// <summary>Orsó-bekapcsolás; helyettesítők: {RPM}, {SFM}, {SPINDIR}, {MODE}.</summary>
    public string SpindleOn { get; set; } = "";
    /// <summary>
    /// Plain text block, written as given with no placeholder substitution in the preview.
    /// </summary>
    public string SpindleOff { get; set; } = "";    // pl. "M5"

    /// <summary>Mozgásblokkok sablonjai.</summary>
    public string RapidMove { get; set; } = "";     // pl. "G0 X{X} Y{Y} Z{Z}"
    /// <summary>
    /// Placeholders {X} {Y} {Z} {F} are filled in the preview. An F word here can be dropped when
    /// OmitModalMotion is on and the value repeats.
    /// </summary>
    public string LinearMove { get; set; } = "";    // pl. "G1 X{X} Y{Y} Z{Z} F{F}"
    /// <summary>
    /// Arc templates are not rendered by BuildPreview; I/J/K are not substituted there.
    /// </summary>
    public string ArcMoveCW { get; set; } = "";     // pl. "G2 X{X} Y{Y} I{I} J{J} F{F}"
    /// <summary>
    /// Same placeholders as ArcMoveCW, with the opposite direction word.
    /// </summary>
    public string ArcMoveCCW { get; set; } = "";

    /// <summary>Hűtés-blokk (pl. M8).</summary>
    public string Coolant { get; set; } = "";

    /// <summary>Programvég utáni sor(ok), pl. "%".</summary>
    public string ProgramEnd { get; set; } = "";

    /// <summary>Koordináták tizedesjegyeinek száma.</summary>
    public int CoordinateDecimals { get; set; } = 3;

    /// <summary>Ív-tolerancia [mm].</summary>
    public double ArcTolerance { get; set; } = 0.01;

    /// <summary>Ívformátum (alapértelmezés: "IJK").</summary>
    public string ArcFormat { get; set; } = "IJK";

    /// <summary>Esztergálási fogásrend.</summary>
    public int LatheApproachOrder { get; set; } = 1;

    /// <summary>Omit repeated G0–G3 motion words and repeated F values in the output.</summary>
    public bool OmitModalMotion { get; set; } = false;

    /// <summary>Előnézethez: eszterga-stílusú kimenet.</summary>
    public bool PreviewLatheMode { get; set; } = false;

    /// <summary>Eszterga-profil; a profilválasztás ez alapján történik.</summary>
    public bool IsLatheProfile { get; set; } = false;
}
