/*
 * Packs CAD parts onto rectangular sheets for cutting. OpenNesting takes the selection, or every
 * visible entity, and groups it into parts with BuildNestParts. While a dialog collects sheet
 * size, gaps, quantities and orientation options, temporary number labels mark each part; the
 * parts are then copied up to the requested counts. BuildNestMask rasterizes each part in every
 * allowed orientation into a grid mask grown by half the gap. Parts go onto a NestGrid largest
 * area first, sheet by sheet, and ApplyNestTransform plus a move then puts the real entities in
 * place, with frames on the "Nesting" layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CncController.Models.Cad;

namespace CncController.ViewModels;

public sealed partial class CadViewModel : BaseViewModel
{
    // ------------------------------------------------------------------
    // Раскладка на листе
    // ------------------------------------------------------------------
    private RelayCommand? _nestingCommand;
    /// <summary>Opens the nesting dialog for the selection (or every visible entity).</summary>
    public RelayCommand NestingCommand => _nestingCommand ??= new RelayCommand(OpenNesting);

    private void OpenNesting()
    {
        // The selection wins; hidden entities are skipped only when nothing is selected.
        var src = Selection.Count > 0 ? Selection.ToList() : Entities.Where(e => e.IsVisible).ToList();
        if (src.Count == 0) return;
        var parts = BuildNestParts(src);
        if (parts.Count == 0)
        {
            MessageBox.Show(Localization.Loc.Get("Ui_NestingNoParts"), "Nesting");
            return;
        }

        // Номер каждой детали — временная текстовая метка над её левым верхним углом,
        // видимая, пока открыт диалог.
        var markers = new List<CadEntity>();
        var sizes = new List<(double W, double H)>();
        for (int i = 0; i < parts.Count; i++)
        {
            var ub = UnionBounds(parts[i].Items);
            sizes.Add((ub.XMax - ub.XMin, ub.YMax - ub.YMin));
            // Label height is a quarter of the part's smaller side, clamped to 3..50, and the
            // label sits 0.4 heights above the top edge; a 100×40 part gets height 10, a 4×2 part
            // gets 3.
            double th = Math.Clamp(Math.Min(ub.XMax - ub.XMin, ub.YMax - ub.YMin) * 0.25, 3, 50);
            var mk = new CadText(new CadPoint(ub.XMin, ub.YMax + th * 0.4), $"#{i + 1}", th) { Layer = "Nesting" };
            markers.Add(mk);
            Entities.Add(mk);
        }
        // The layer is added if missing so the labels have a colour while the dialog is open.
        if (!Layers.Any(l => l.Name == "Nesting")) Layers.Add(new LayerDefinition("Nesting", "#FAB387"));
        Invalidate();

        var dlg = new Views.NestingDialog(sizes, parts.Select(p => p.Items[0].Layer).ToList())
        { Owner = System.Windows.Application.Current?.MainWindow };
        bool ok = dlg.ShowDialog() == true;
        // Labels are removed whether the dialog was accepted or not, and before PushUndo.
        foreach (var mk in markers) Entities.Remove(mk);
        Invalidate();
        if (!ok) return;
        PushUndo();

        // Каждая деталь размножается до заданного в диалоге количества.
        var quantities = dlg.Quantities;
        var instances = new List<NestPart>();
        for (int i = 0; i < parts.Count; i++)
        {
            // A part with no quantity entry counts once; zero or less drops it from the run, and
            // its entities stay where they are.
            int n = i < quantities.Length ? quantities[i] : 1;
            if (n <= 0) continue;
            instances.Add(parts[i]);
            for (int k = 1; k < n; k++)
            {
                // Copies keep the original's centre, since they sit on top of it until placement
                // moves them.
                var cloneMap = new NestPart { Cx = parts[i].Cx, Cy = parts[i].Cy, HasText = parts[i].HasText };
                // Each copy of a grouped part gets one fresh GroupId of its own, so the copy is a
                // separate group; ungrouped items stay ungrouped.
                var newGid = parts[i].Items.Any(e => e.GroupId.HasValue) ? Guid.NewGuid() : (Guid?)null;
                foreach (var orig in parts[i].Items)
                {
                    var clone = orig.CloneWithBase();
                    clone.NewIdentity();
                    if (orig.GroupId != null) clone.GroupId = newGid;
                    Entities.Add(clone);
                    cloneMap.Items.Add(clone);
                }
                instances.Add(cloneMap);
            }
        }
        parts = instances;
        if (parts.Count == 0)
        {
            Invalidate();
            return;
        }

        // Зазор между деталями и поля листа с учётом диаметра инструмента.
        // Раскладка считается в сетке, её шаг — в мм на клетку.
        double gapPx = dlg.Clearance + dlg.ToolDiameter;
        // The gap holds a full tool diameter because each neighbour's cut takes half of it, while
        // the border needs only half; clearance 2, tool 6 and border 5 give a gap of 8 and a
        // border of 8.
        double borderPx = dlg.BorderGap + dlg.ToolDiameter / 2;
        double W = dlg.SheetWidth - 2 * borderPx;
        double H = dlg.SheetHeight - 2 * borderPx;
        // Cell size is the longer sheet side over 1500, clamped to 0.5..5, then capped at half the
        // gap with a floor of 0.5. A 3000 sheet with gap 8 gives cell 2, so r = ceil(4/2) = 2
        // cells of growth. That makes two touching masks keep their bodies at least a gap apart.
        double cell = Math.Clamp(Math.Max(dlg.SheetWidth, dlg.SheetHeight) / 1500.0, 0.5, 5);
        cell = Math.Min(cell, Math.Max(0.5, gapPx / 2));
        int r = (int)Math.Ceiling(gapPx / 2 / cell);

        // Габариты детали во всех разрешённых ориентациях (поворот и зеркало задаются
        // в диалоге; деталь с текстом не поворачивается и не зеркалится).
        var boxes = new List<List<(double Ang, bool Mirror, double W, double H)>>();
        foreach (var p in parts)
        {
            var lst = new List<(double Ang, bool Mirror, double W, double H)>();
            bool doRotate = dlg.AllowRotate && !p.HasText;
            bool doMirror = dlg.AllowMirror && !p.HasText;
            var angs = new List<double> { 0 };
            if (doRotate)
                for (double a = dlg.RotateStep; a < 359.999999; a += dlg.RotateStep) angs.Add(a);
            // With mirroring allowed the list holds every angle unmirrored, then every angle
            // mirrored.
            foreach (bool mir in doMirror ? new[] { false, true } : new[] { false })
                foreach (double a in angs)
                {
                    var b = TransformedBounds(p, a, mir);
                    lst.Add((a, mir, b.XMax - b.XMin, b.YMax - b.YMin));
                }
            boxes.Add(lst);
        }

        // The grid starts half a gap before the usable area and is a gap wider, so a mask's grown
        // margin may hang past the usable area while its body stays inside.
        double originX = borderPx - gapPx / 2;
        double originY = borderPx - gapPx / 2;
        int gw = (int)Math.Floor((W + gapPx) / cell);
        int gh = (int)Math.Floor((H + gapPx) / cell);

        // Маски всех ориентаций; детали с наибольшей площадью раскладываются первыми.
        var masks = new List<List<NestMask>>();
        for (int i = 0; i < parts.Count; i++)
        {
            var lst = new List<NestMask>();
            foreach (var b in boxes[i]) lst.Add(BuildNestMask(parts[i], b.Ang, b.Mirror, cell, r));
            masks.Add(lst);
        }
        // Sorting uses the area of the first orientation (0°, unmirrored); ties keep their input
        // order.
        var partOrder = Enumerable.Range(0, parts.Count).OrderByDescending(i => masks[i][0].Area).ToList();

        // ------------------------------------------------------------------
        // Раскладка листов. Каждый следующий лист добирает детали, которые не
        // поместились на предыдущих. Деталь ставится в ту ориентацию, в которой
        // её верхний край ниже всего, а при равенстве — левее.
        // ------------------------------------------------------------------
        var results = new List<(int Idx, int Sheet, double PlX, double PlY, double Ang, bool Mirror)>();
        var pending = new List<int>(partOrder);
        int sheetIdx = 0;
        // Sheets stop when nothing is pending, when the grid has no cells, when a sheet makes no
        // progress, or after one sheet if MultiSheet is off.
        for (; pending.Count > 0 && gw > 0 && gh > 0; sheetIdx++)
        {
            var grid = new NestGrid(gw, gh);
            var notPlaced = new List<int>();
            foreach (int i in pending)
            {
                int bestCand = -1, px = 0, py = 0;
                long best = long.MaxValue;
                for (int ci = 0; ci < masks[i].Count; ci++)
                {
                    var m = masks[i][ci];
                    if (!grid.FindBottomLeft(m, out int x0, out int y0)) continue;
                    // The top row is the main key and x the tiebreak; the factor gw + 1 keeps x
                    // from outweighing a row. With gw = 100, top 20 at x 50 scores 2070, which
                    // beats top 21 at x 0 (2121). Strict < keeps the earlier orientation on ties.
                    long d = (long)(y0 + m.H) * (gw + 1) + x0;
                    if (d < best) { best = d; bestCand = ci; px = x0; py = y0; }
                }
                if (bestCand < 0)
                {
                    notPlaced.Add(i);
                    continue;
                }
                grid.Place(masks[i][bestCand], px, py);
                var bx = boxes[i][bestCand];
                // Cell position becomes a body offset from the border by skipping the r grown
                // cells. With cell 2, r 2 and gap 8, px = 0 gives 0.
                double phX = originX + px * cell + r * cell - borderPx;
                double phY = originY + py * cell + r * cell - borderPx;
                results.Add((i, sheetIdx, phX, phY, bx.Ang, bx.Mirror));
            }
            // If an empty sheet took nothing, no later sheet can either, so the loop ends.
            if (notPlaced.Count == pending.Count) break;  // деталь не входит даже в пустой лист
            pending = notPlaced;
            if (!dlg.MultiSheet) break;
        }
        if (results.Count == 0)
        {
            // This undoes the PushUndo taken before copies were added, before the failure message.
            Undo();
            MessageBox.Show(Localization.Loc.Get("Ui_NestingTooBig"), "Nesting");
            return;
        }

        // ------------------------------------------------------------------
        // Рамки листов и перенос деталей на их места; неразмещённые детали
        // складываются столбиком справа от листов.
        // ------------------------------------------------------------------
        if (!Layers.Any(l => l.Name == "Nesting")) Layers.Add(new LayerDefinition("Nesting", "#FAB387"));
        // Sheets lie side by side along X, 50 units apart.
        int sheets = results.Max(p => p.Sheet) + 1;
        double pitch = dlg.SheetWidth + 50.0;
        for (int s = 0; s < sheets; s++)
            Entities.Add(new CadRectangle(new CadPoint(s * pitch, 0), new CadPoint(s * pitch + dlg.SheetWidth, dlg.SheetHeight)) { Layer = "Nesting" });
        foreach (var pl in results)
        {
            var part = parts[pl.Idx];
            // The transform uses the same centre as the masks, so the resulting bounds match the
            // box chosen above. The move then puts the bounding box corner at the placement; sheet
            // 1 of width 1000, border 8 and PlX 0 puts XMin at 1058.
            ApplyNestTransform(part.Items, part.Cx, part.Cy, pl.Ang, pl.Mirror);
            var bb = UnionBounds(part.Items);
            double dx = pl.Sheet * pitch + borderPx + pl.PlX - bb.XMin;
            double dy = borderPx + pl.PlY - bb.YMin;
            foreach (var e in part.Items) e.Move(dx, dy);
        }
        var placedSet = results.Select(p => p.Idx).ToHashSet();
        // Parts left out are stacked upward, untransformed and a gap apart, starting at the next
        // free sheet slot.
        double px2 = sheets * pitch, py2 = 0;
        foreach (int i in Enumerable.Range(0, parts.Count).Where(i => !placedSet.Contains(i)))
        {
            var bb = UnionBounds(parts[i].Items);
            foreach (var e in parts[i].Items) e.Move(px2 - bb.XMin, py2 - bb.YMin);
            py2 += bb.YMax - bb.YMin + gapPx;
        }
        Invalidate();
        int unplaced = parts.Count - results.Count;
        if (unplaced > 0)
            MessageBox.Show(Localization.Loc.Format("Ui_NestingNotPlaced", unplaced), "Nesting");
    }

    /// <summary>Сначала зеркало (относительно вертикальной оси детали), затем поворот
    /// вокруг её центра.</summary>
    private static void ApplyNestTransform(List<CadEntity> items, double cx, double cy, double angDeg, bool mirror)
    {
        // Mirroring is about the vertical line through the centre, then rotation turns the part;
        // at angles other than 0 and 180 the two orders give different results, and a zero angle
        // skips rotation.
        foreach (var e in items)
        {
            if (mirror)
                MirrorEntityAboutLine(e, new CadPoint(cx, cy), new CadPoint(cx, cy + 1));
            if (Math.Abs(angDeg) > 1e-9) RotateEntityAroundPoint(e, cx, cy, angDeg * Math.PI / 180, true);
        }
    }

    private static (double XMin, double YMin, double XMax, double YMax) TransformedBounds(
        NestPart p, double angDeg, bool mirror)
    {
        // Clones carry the transform, so the part's own entities stay unchanged.
        var clones = p.Items.Select(e => e.CloneWithBase()).ToList();
        ApplyNestTransform(clones, p.Cx, p.Cy, angDeg, mirror);
        return UnionBounds(clones);
    }

    private static NestMask BuildNestMask(NestPart p, double angDeg, bool mirror, double cell, int rCells)
    {
        var clones = p.Items.Select(e => e.CloneWithBase()).ToList();
        ApplyNestTransform(clones, p.Cx, p.Cy, angDeg, mirror);
        var bb = UnionBounds(clones);
        // The extra cell gives XMax its own column; width 10 with cell 2 gives 6 columns, and XMax
        // lands in index 5.
        int w = (int)Math.Ceiling((bb.XMax - bb.XMin) / cell) + 1;
        int h = (int)Math.Ceiling((bb.YMax - bb.YMin) / cell) + 1;
        // Тело детали в клетках сетки.
        var core = new bool[w, h];
        void Mark(double x, double y)
        {
            // Points that fall outside the body array are ignored.
            int ix = (int)Math.Floor((x - bb.XMin) / cell), iy = (int)Math.Floor((y - bb.YMin) / cell);
            if (ix >= 0 && iy >= 0 && ix < w && iy < h) core[ix, iy] = true;
        }
        void Stroke(List<CadPoint> pts, bool closed)
        {
            int n2 = pts.Count;
            int lim = closed ? n2 : n2 - 1;
            for (int i = 0; i < lim; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n2];
                // Samples every half cell so no cell along the segment is skipped; a 10-unit
                // segment with cell 2 takes 10 steps, or 11 samples. Closed strokes wrap the last
                // point to the first.
                int steps = Math.Max(1, (int)Math.Ceiling(a.DistanceTo(b) / (cell * 0.5)));
                for (int k = 0; k <= steps; k++)
                {
                    double f = (double)k / steps;
                    Mark(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);
                }
            }
        }
        foreach (var e in clones)
        {
            // Замкнутый контур заливается построчно и затем обводится.
            List<CadPoint> flat = null;
            // Text is never scan-filled, even if its shape is closed.
            if (!(e is CadText) && CadGeometryOps.IsClosed(e))
                flat = CadBoolean2D.Flatten(e);
            if (flat != null && flat.Count >= 3)
            {
                for (int row = 0; row < h; row++)
                {
                    // Each row is scanned at its centre with the even-odd rule, filling between
                    // sorted pairs of crossings. The half-open test counts a shared vertex once
                    // and skips horizontal edges, so the division never hits zero.
                    double scanY = bb.YMin + (row + 0.5) * cell;
                    var xs = new List<double>();
                    for (int i = 0, j = flat.Count - 1; i < flat.Count; j = i++)
                    {
                        var pi = flat[i]; var pj = flat[j];
                        if ((pi.Y > scanY) != (pj.Y > scanY))
                            xs.Add(pi.X + (scanY - pi.Y) * (pj.X - pi.X) / (pj.Y - pi.Y));
                    }
                    xs.Sort();
                    for (int k = 0; k + 1 < xs.Count; k += 2)
                    {
                        int lo = Math.Max(0, (int)Math.Floor((xs[k] - bb.XMin) / cell));
                        int hi = Math.Min(w - 1, (int)Math.Floor((xs[k + 1] - bb.XMin) / cell));
                        for (int ix = lo; ix <= hi; ix++) core[ix, row] = true;
                    }
                }
                // The outline is stroked after the fill to mark thin spots the centre scanlines
                // miss.
                Stroke(flat, true);
            }
            else
            {
                var b = e.GetBounds();
                if (e is CadText || e is CadImage)
                {
                    // Text and images fill their whole bounding box on a half-cell lattice.
                    for (double y = b.YMin; y <= b.YMax + 1e-9; y += cell * 0.5)
                        for (double x = b.XMin; x <= b.XMax + 1e-9; x += cell * 0.5)
                            Mark(x, y);
                }
                else
                {
                    var g = CadBoolean2D.Flatten(e);
                    // Без ломаной обводится диагональ габарита.
                    if (g == null || g.Count <= 1) g = new List<CadPoint> { new(b.XMin, b.YMin), new(b.XMax, b.YMax) };
                    Stroke(g, false);
                }
            }
        }
        // Маска — тело, раздутое кругом радиуса rCells; внутренние клетки не раздуваются.
        int mw = w + 2 * rCells, mh = h + 2 * rCells;
        var mask = new bool[mw, mh];
        var fill = new List<(int,int)>();
        for (int dx = -rCells; dx <= rCells; dx++)
            for (int dy = -rCells; dy <= rCells; dy++)
                if (dx * dx + dy * dy <= (rCells + .5) * (rCells + .5)) fill.Add((dx, dy));
        for (int ix = 0; ix < w; ix++)
            for (int iy = 0; iy < h; iy++)
                if (core[ix, iy])
                {
                    // A cell with body cells on all four sides sets only itself; the neighbours
                    // around it stamp the disc.
                    bool interiorH = ix > 0 && ix < w - 1 && core[ix - 1, iy] && core[ix + 1, iy]; // горизонтально
                    bool interiorV= iy > 0 && iy < h - 1 && core[ix, iy - 1] && core[ix, iy + 1];// вертикально
                    if (interiorH && interiorV) mask[ix + rCells, iy + rCells] = true;
                    else foreach (var (dx, dy) in fill) mask[ix + rCells + dx, iy + rCells + dy] = true;
                }
        var pm = new NestMask { W = mw, H = mh };
        // Маска упаковывается в горизонтальные отрезки по строкам.
        for (int iy = 0; iy < mh; iy++)
        {
            int ix = 0;
            while (ix < mw)
            {
                while (ix < mw && !mask[ix, iy]) ix++;
                if (ix >= mw) break;
                int runX0 = ix;
                while (ix < mw && mask[ix, iy]) ix++;
                pm.Spans.Add((iy, runX0, ix - 1));
                pm.Area += ix - runX0;
            }
        }
        return pm;
    }
}
