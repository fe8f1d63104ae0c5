/*
 * Turns the cached slice layers of the drawing into CAM operations, and offers measurement,
 * statistics and export for the current STL mesh. CreateCamFromSlices reads the shared slice cache
 * (_lastSliceLayers, _lastSliceBounds, _lastSliceStep, _lastSliceTopZ). It keeps only entities
 * still in the live drawing and orders the layers top-down. It then adds either one pocket or
 * profile operation per layer, or a single combined one, to _project. The mesh methods first pass
 * through RequireStl and then work on _currentStl. FindEntitiesMatchingGeometry maps geometry back
 * to visible drawing entities by comparing snap points.
 */
using System.Data;
using System.Globalization;
using static CncController.Libraries.HotkeyLibrary;

namespace CncController.Controls;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CncController.Models.Cad;
using CncController.Models.Cam;
using CncController.ViewModels;
using Localization = CncController.Localization;

public partial class CamPanel
{
    // --- Szelet CAM ---
    private void CreateCamFromSlices(bool? pocketMode, bool singleMode, double marginValue)
    {
        // Does nothing without a CadViewModel; an empty cache is rebuilt from the drawing's layers
        // first.
        if (DataContext is not CadViewModel cadVm) return;
        if (_lastSliceLayers == null || _lastSliceLayers.Count == 0)
            RebuildSliceCacheFromLayers(cadVm);

        // The rebuild can still produce no layers, so the cache is checked a second time.
        if (_lastSliceLayers == null || _lastSliceLayers.Count == 0)
        {
            MessageBox.Show(Localization.Loc.Get("Ui_SliceCamNincsSzelet"), "CAM", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Csak az aktuális élő rajzban meglévő entitások, üres rétegek kiesnek.
        var live = cadVm.Entities.ToHashSet();
        // Entities deleted since slicing are dropped, and layers left empty disappear. For
        // example, layers z=2, 6, 4 become 6, 4, 2.
        var ordered = _lastSliceLayers
            .Select(l => (z: l.z, entities: l.entities.Where(live.Contains).ToList()))
            .Where(l => l.entities.Count > 0)
            .OrderByDescending(l => l.z) // felülről lefelé vágunk
            .ToList();
        // Every layer can drop out if all sliced entities were removed from the drawing.
        if (ordered.Count == 0)
        {
            MessageBox.Show(Localization.Loc.Get("Ui_SliceCamNincsSzelet"), "CAM", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var tool = BuildToolFromUI();
        double safeZ = Parse(SafeHeight.Text, 5);
        var bounds = _lastSliceBounds;

        bool useFrame;
        bool singleOp;
        double frameMargin;

        if (pocketMode != null)
        {
            // Automatikus futás — ugyanaz a logika mint manuálisan, csak megkérdezés nélkül.
            useFrame = pocketMode.Value;
            singleOp = singleMode;
            frameMargin = Math.Max(0, marginValue);
        }
        else
        {
            // Suggested stock oversize is the tool diameter but at least 2: a 6 mm tool suggests
            // 6, a 1 mm tool suggests 2.
            double suggestedOversize = Math.Max(tool.Diameter, 2.0);
            var dlg = new Views.NumberInputDialog(
                Localization.Loc.Get("Ui_SliceCam"),
                Localization.Loc.Get("Ui_SliceCamKeszletRahagyas"),
                Math.Round(suggestedOversize, 2));
            dlg.WithMode(
                    Localization.Loc.Get("Ui_SliceCamMuveletTipus"),
                    new[] { Localization.Loc.Get("Ui_SliceCamZseb"), Localization.Loc.Get("Ui_SliceCamProfil") },
                    0)
                .WithOption(Localization.Loc.Get("Ui_SliceCamEgyMuvelet"), false)
                .WithDescription(Localization.Loc.Format("Ui_SliceCamLeiras", ordered.Count, _lastSliceStep, tool.Diameter));
            dlg.Owner = Window.GetWindow(this);
            // Cancelling returns before any operation is added or any entity depth is changed.
            if (dlg.ShowDialog() != true) return;

            // Mode index 0 is the first listed choice (pocket), which enables the frame; any other
            // index gives profile operations.
            useFrame = dlg.ModeIndex == 0;
            singleOp = dlg.OptionChecked;
            frameMargin = Math.Max(0, dlg.Value1);
        }
        // Invariant culture keeps the Z value in operation names formatted with a dot, whatever
        // the UI locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;

        int made = 0;
        // Ha "egy művelet" kapcsoló be van: összes szelet egyetlen műveletbe gyűl.
        var combined = new List<CadEntity>();
        for (int li = 0; li < ordered.Count; li++)
        {
            var (z, entities) = ordered[li];
            // Réteg-középből: a vágás alja z - step/2.
            double cutTopZ = z - (_lastSliceStep * 0.5);
            double requiredDepth = Math.Max(0.01, _lastSliceTopZ - cutTopZ);

            var geo = new List<CadEntity>();
            // The frame spans the whole slice bounds plus margin, so every layer gets an identical
            // rectangle. Its layer comes from entities[0], which exists because empty layers were
            // filtered out.
            if (useFrame)
            {
                // Téglalap a teljes bbox + margó — minden művelet ugyanazt a keretet kapja.
                var fr = new CadRectangle(
                        new CadPoint(bounds.X - frameMargin, bounds.Y - frameMargin),
                        new CadPoint(bounds.Right + frameMargin, bounds.Bottom + frameMargin))
                    { Layer = entities[0].Layer, Depth = requiredDepth };
                geo.Add(fr);
            }

            foreach (var e in entities)
            {
                // This sets Depth on the live drawing entities themselves, so the drawing sees the
                // new depths too.
                e.Depth = requiredDepth;
                geo.Add(e);
            }

            // In single mode each layer's geometry is only collected, and no per-layer operation
            // is created.
            if (singleOp)
            {
                combined.AddRange(geo);
                continue;
            }

            CamOperation op;
            if (useFrame)
            {
                op = new PocketOperation
                {
                    Name = $"Slice Z={z.ToString("0.##", inv)} {Localization.Loc.Get("Ui_SliceCamZseb")}",
                    StepOverPercent = ParseStepOverPercent(StepOverPct, StepOverPctUnit, tool.Diameter, 50),
                    Strategy = PocketStrategy.Concentric,
                    FinishContour = true
                };
            }
            else
            {
                op = new ProfileOperation
                {
                    Name = $"Slice Z={z.ToString("0.##", inv)} {Localization.Loc.Get("Ui_SliceCamProfil")}",
                    Side = ProfileSide.Outside
                };
            }

            op.Tool = tool;
            op.TotalDepth = requiredDepth;
            op.SafeHeight = safeZ;
            op.Geometry = geo;
            // The snapshot is taken only after tool, depths and geometry have all been assigned.
            op.SnapshotGeometry();
            _project.Add(op);
            made++;
        }

        if (singleOp && combined.Count > 0)
        {
            CamOperation op;
            if (useFrame)
            {
                op = new PocketOperation
                {
                    Name = $"Slice {Localization.Loc.Get("Ui_SliceCamZseb")} ({ordered.Count})",
                    StepOverPercent = ParseStepOverPercent(StepOverPct, StepOverPctUnit, tool.Diameter, 50),
                    Strategy = PocketStrategy.Concentric,
                    FinishContour = true
                };
            }
            else
            {
                op = new ProfileOperation
                {
                    Name = $"Slice {Localization.Loc.Get("Ui_SliceCamProfil")} ({ordered.Count})",
                    Side = ProfileSide.Outside
                };
            }

            op.Tool = tool;
            // Depth runs from the top down to the bottom of the lowest layer, the last one in
            // descending order. With top Z=20, lowest z=2 and step=2 this gives 19; unlike the
            // per-layer depth, it is not clamped.
            op.TotalDepth = _lastSliceTopZ - (ordered[ordered.Count - 1].z - _lastSliceStep * 0.5);
            op.SafeHeight = safeZ;
            op.Geometry = combined;
            op.SnapshotGeometry();
            _project.Add(op);
            // A single combined operation was added, so the count reported is 1.
            made = 1;
        }

        // RenderVersion is bumped after all operations are added, and the status line reports how
        // many were made.
        cadVm.RenderVersion++;
        StlInfo.Text = Localization.Loc.Format("Ui_SliceCamKesz", made);
    }

    /// <summary>
    /// Runs the measurement off the UI thread, passing 4000 to WallThickness, and shows a progress
    /// text meanwhile. PublishStl runs on both the success and failure paths. A result with zero
    /// samples is reported with the error text instead of numbers.
    /// </summary>
    public async void ShowWallThickness()
    {
        if (!RequireStl()) return;
        // The mesh is captured locally, so the background task works on the mesh current at the
        // time of the call.
        var stl = _currentStl!;
        StlInfo.Text = Localization.Loc.Get("Ui_MeshMuveletFolyamatban");
        (double min, double avg, int samples) r;
        try { r = await System.Threading.Tasks.Task.Run(() => CadMeshKernel.WallThickness(stl, 4000)); }
        catch (Exception ex) { PublishStl(stl); MessageBox.Show(ex.Message, Localization.Loc.Get("Ui_MeshFalvastagsagMeres"), MessageBoxButton.OK, MessageBoxImage.Error); return; }
        PublishStl(stl);
        MessageBox.Show(r.samples == 0 ? Localization.Loc.Get("Ui_MeshBoolHiba") : $"{Localization.Loc.Get("Ui_MeshFalMin")}: {r.min:F2} mm\n{Localization.Loc.Get("Ui_MeshFalAtlag")}: {r.avg:F2} mm\n{Localization.Loc.Get("Ui_MeshMintak")}: {r.samples}", Localization.Loc.Get("Ui_MeshFalvastagsagMeres"), MessageBoxButton.OK, MessageBoxImage.Information);
    }
    /// <summary>
    /// Computes the statistics synchronously and shows them in one message box, one value per line.
    /// </summary>
    public void ShowStlStats()
    {
        if (!RequireStl()) return;
        var s = CadMeshKernel.Stats(_currentStl);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{Localization.Loc.Get("Ui_MeshCsucs")}: {s.Vertices}");
        sb.AppendLine($"{Localization.Loc.Get("Ui_MeshHaromszog")}: {s.Triangles}");
        sb.AppendLine($"{Localization.Loc.Get("Ui_MeshTerfogat")}: {s.Volume:F1} mm³");
        sb.AppendLine($"{Localization.Loc.Get("Ui_MeshFelulet")}: {s.Area:F1} mm²");
        sb.AppendLine($"{Localization.Loc.Get("Ui_MeshZart")}: {(s.IsClosed ? Localization.Loc.Get("Ui_Igen") : Localization.Loc.Get("Ui_Nem"))}  ({Localization.Loc.Get("Ui_MeshNyitottHurok")}: {s.BoundaryLoops})");
        sb.AppendLine($"bbox: ({s.Min.X:F2}; {s.Min.Y:F2}; {s.Min.Z:F2}) → ({s.Max.X:F2}; {s.Max.Y:F2}; {s.Max.Z:F2})");
        // Size per axis is max minus min of the bounding box, e.g. X from -5 to 15 gives 20.00.
        sb.AppendLine($"{Localization.Loc.Get("Ui_MeshMeret")}: {s.Max.X - s.Min.X:F2} × {s.Max.Y - s.Min.Y:F2} × {s.Max.Z - s.Min.Z:F2} mm");
        MessageBox.Show(sb.ToString(), Localization.Loc.Get("Ui_MeshStatisztika"), MessageBoxButton.OK, MessageBoxImage.Information);
    }
    /// <summary>
    /// The default file name is the mesh name plus ".stl", or "model.stl" when the name is null.
    /// </summary>
    public void ExportStl()
    {
        if (!RequireStl()) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Localization.Loc.Get("Ui_MeshExport"),
            Filter = "STL (*.stl)|*.stl",
            FileName = (_currentStl.Name ?? "model") + ".stl"
        };
        if (dlg.ShowDialog() != true) return;
        ExportStl(dlg.FileName);
    }
    /// <summary>
    /// The path overload checks RequireStl again, so it can be called directly; save errors are
    /// shown in a message box, not thrown.
    /// </summary>
    public void ExportStl(string path)
    {
        if (!RequireStl()) return;
        try { CadMeshKernel.SaveStl(_currentStl!, path); }
        catch (Exception ex) { MessageBox.Show(ex.Message, Localization.Loc.Get("Ui_MeshExport"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>Snap-pontok alapján visszakeresi a rajz azon látható entitásait,
    /// amelyek a megadott geometriához illeszkednek.</summary>
    private static List<CadEntity> FindEntitiesMatchingGeometry(CadViewModel cadVm, List<CadEntity> geometry)
    {
        // Snap points of the target geometry are the match targets; without any, nothing can
        // match.
        var targets = new List<CadPoint>();
        foreach (var g in geometry) targets.AddRange(g.GetSnapPoints());
        if (targets.Count == 0) return new List<CadEntity>();

        // A point counts when it lies within 0.001 of a target on both axes; every target is
        // checked for every point.
        bool OnGeometry(double x, double y)
        {
            foreach (var t in targets)
                if (Math.Abs(t.X - x) <= 0.001 && Math.Abs(t.Y - y) <= 0.001) return true;
            return false;
        }

        var matched = new List<CadEntity>();
        foreach (var e in cadVm.Entities)
        {
            // Hidden entities are never matched, and neither are entities without snap points.
            if (!e.IsVisible) continue;
            var pts = e.GetSnapPoints().ToList();
            if (pts.Count == 0) continue;
            // Example: a line with both endpoints on targets matches, but with only one endpoint
            // it does not. An entity with a single snap point needs only that one hit.
            int hits = 0;
            foreach (var p in pts) if (OnGeometry(p.X, p.Y)) hits++;
            // Legalább két egyező pont, egypontos entitásnál egy is elég.
            if (hits >= 2 || (pts.Count == 1 && hits == 1)) matched.Add(e);
        }
        return matched;
    }
}
