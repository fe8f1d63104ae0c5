using System.Windows;
using CncController.Localization;
using CncController.Models;
using CncController.Models.Cad;
using CncController.ViewModels;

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

    /// <summary>Shows "Elavultak frissítése" while any operation is stale (its drawing changed since).</summary>
    private void ShowRefreshStale() =>
        RefreshStaleButton.Visibility = _project.Operations.Any(o => o.IsStale) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Re-links every stale operation to the drawing's current entities by PersistentId and
    /// takes them as its new reference; operations none of whose entities remain stay stale.
    /// </summary>
    private void RefreshStale_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CadViewModel cadVm) return;
        var stale = _project.Operations.Where(o => o.IsStale).ToList();
        var missing = stale.Where(o => !o.ReattachGeometry(cadVm.Entities)).Select(o => o.Name).ToList();
        OpList.Items.Refresh();
        ShowRefreshStale();
        var msg = Loc.Format("Ui_ElavultFrissitve", stale.Count - missing.Count, stale.Count);
        if (missing.Count > 0) msg += "\n" + Loc.Format("Ui_ElavultGeometriaHianyzik", string.Join(", ", missing));
        MessageBox.Show(msg, "CAM", MessageBoxButton.OK, missing.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }
}
