using CncController.Models;
using CncController.Models.Cad;

namespace CncController.Controls;

/// <summary>The panel's operations as saved in and restored from a project file.</summary>
public partial class CamPanel
{
    public List<MillOpDto> ExportOps() => _project.Operations.Select(MillOpDto.FromOp).ToList();

    /// <summary>
    /// Takes over saved operations, their geometry found again in <paramref name="drawing"/> by
    /// PersistentId. <paramref name="merge"/> false replaces the list, true adds to it. Entries
    /// of an unknown type are dropped.
    /// </summary>
    public void ImportOps(List<MillOpDto> ops, IEnumerable<CadEntity> drawing, bool merge)
    {
        if (!merge) _project.Clear();
        var ents = drawing.ToList();
        foreach (var d in ops)
            if (d.ToOp(ents) is { } op) _project.Add(op);
    }
}
