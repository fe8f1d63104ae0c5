/*
 * Turns the 3D feature tree's results into 2D drawing entities, 3D curves and CAM requests, moves
 * project data in and out, and holds the sculpting settings of the 3D view model. Plane sections
 * and body intersections query Tree, then either pass u,v loops to AddLoopsToCad or append xyz
 * arrays to Curves3D. Projections first sample selected entities and selected 3D curves into world
 * points through SampleWorld and SelectedCurves3DWorld, then map them with the plane-frame
 * helpers. Edits to the shared drawing model _cad push an undo step first, replace the selection
 * with the new entities and bump its render version. Sculpt properties clamp their inputs and
 * raise change notifications for binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

using System.Windows.Input;
using CncController.Models;
using CncController.Models.Cad;
using CncController.Models.Cam;
using CncController.Models.Cad3D;
using CncController.Models.Cad3D.Features;
using CncController.Models.Cad3D.Sculpt;
using CncController.Localization;

namespace CncController.ViewModels
{
    public sealed partial class Cad3DViewModel : BaseViewModel
    {
        /// <summary>
        /// Runs after the selected feature's index list changes; with no selected feature nothing
        /// is invalidated or rebuilt. The rebuild flag only matters outside pick mode.
        /// </summary>
        private void OnIndicesChanged(bool rebuild = true)
        {
            if (Selected == null)
            {
                return;
            }

            var n = Selected.Node;
            // For fillets and chamfers, any explicit edge pick sets the "All" parameter to 0, and
            // per-edge values and profiles whose edge index is no longer picked are dropped. This
            // keeps both dictionaries keyed only by picked edges.
            if (n.Type == FeatureType.Fillet || n.Type == FeatureType.Chamfer)
            {
                if (n.Indices.Count > 0)
                {
                    n.Params["All"] = 0.0;
                }

                // The keys are copied with ToList first because removing from a dictionary while
                // enumerating its own key collection would throw.
                foreach (int k in n.EdgeValues.Keys.Where(k => !n.Indices.Contains(k)).ToList())
                {
                    n.EdgeValues.Remove(k);
                }

                foreach (int k in n.EdgeProfiles.Keys.Where(k => !n.Indices.Contains(k)).ToList())
                {
                    n.EdgeProfiles.Remove(k);
                }

                RebuildParamList();
            }

            // Invalidates the tree from this node onward, so only it and the nodes after it need
            // recomputing.
            Tree.InvalidateFrom(n.Id);
            OnPropertyChanged(nameof(IndicesText));
            CommandManager.InvalidateRequerySuggested();

            // In pick mode the tree is rebuilt at once, whatever the rebuild flag or AutoRebuild
            // say, so that feature rows and the edge highlight match the new picks right away.
            if (PickActive)
            {
                Tree.Rebuild(_projectDir);
                foreach (FeatureItem f in Features)
                {
                    f.Refresh();
                }

                PushHighlight();
            }
            else if (rebuild && AutoRebuild)
            {
                Rebuild(false);
            }
        }

        // ===================== CAM / Export =====================

        private void ExportResult()
        {
            // The default file name is the result node's name, else the tree's tail node's name,
            // else "model"; an unset ResultNodeId is looked up as Guid.Empty.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = Loc.Get("Ui_3DExport"),
                Filter = "STEP (*.step)|*.step|IGES (*.iges)|*.iges|BREP (*.brep)|*.brep|STL (*.stl)|*.stl",
                FileName = (Tree.Find(Tree.ResultNodeId ?? Guid.Empty) ?? Tree.Tail())?.Name ?? "model",
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // Failures are shown in a message box and leave Status unchanged; on success only
                // the bare file name appears in the status text.
                Tree.ExportResult(dlg.FileName);
                Status = Loc.Format("Ui_3DExportKesz", Path.GetFileName(dlg.FileName));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Loc.Get("Ui_3DExport"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Cuts the current result with the active work plane and adds the loops, as polylines in
        /// that plane's u,v coordinates, to the drawing.
        /// </summary>
        private void SectionOnPlane()
        {
            Guid planeId = _cad.ActivePlaneId;
            double[] f = FrameOf(planeId);
            List<double[]> loops;
            int count;
            try
            {
                // 0.05 is the tolerance passed to the section; an exception puts its message in
                // Status and adds nothing.
                loops = Tree.SectionPlane(f, 0.05);
            }
            catch (Exception ex)
            {
                Status = ex.Message;
                return;
            }

            // AddLoopsToCad returns 0 for an empty loop list or when every loop has fewer than two
            // points, and both cases give the empty-section message.
            count = AddLoopsToCad(loops, planeId);
            Status = count == 0 ? Loc.Get("Ui_3DMetszetUres") : Loc.Format("Ui_3DSectionKesz", count);
        }

        // Kiválasztott testek áthatási görbéi → 3D-görbék. A bejelölt testek páronként;
        // kijelölés nélkül az utolsó két levél.
        private void IntersectBodies()
        {
            // The two-body fallback applies whenever fewer than two features are checked, so a
            // single checked body is ignored in favour of the last two leaves.
            var roots = Features.Where(f => f.IsChecked).Select(f => f.Node).ToList();
            if (roots.Count < 2)
            {
                var leaves = Tree.Leaves();
                if (leaves.Count < 2)
                {
                    return;
                }

                roots = new List<FeatureNode> { leaves[^2], leaves[^1] };
            }

            int count = 0;
            try
            {
                // Every unordered pair is intersected once, so three checked bodies give three
                // pairs: (0,1), (0,2) and (1,2). Each returned curve is a flat xyz array appended
                // to Curves3D.
                for (int i = 0; i < roots.Count; i++)
                {
                    for (int j = i + 1; j < roots.Count; j++)
                    {
                        foreach (double[] line in Tree.IntersectCurves3D(roots[i].Id, roots[j].Id, 0.05))
                        {
                            Curves3D.Add(line);
                            count++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Status = ex.Message;
                return;
            }

            // A bejelölteket meghagyjuk.
            RaiseCurves3D();
            // Reports the total curve count together with the number of bodies, not the number of
            // pairs.
            Status = count == 0 ? Loc.Get("Ui_3DIntersectUres") : Loc.Format("Ui_3DIntersectKesz", count, roots.Count);
        }

        // ===================== Rajzolás a munkasíkra =====================

        // Sík-keret → világ (f: [ox,oy,oz, nx,ny,nz, xx,xy,xz]; a keret Y tengelye n × x)
        private static (double X, double Y, double Z) FrameToWorld(double[] f, double u, double v)
        {
            // The frame's Y axis is built as n × x. Example: origin (1,2,3), n (0,0,1), x (1,0,0)
            // gives y (0,1,0), so (u,v) = (2,5) maps to (3,7,3).
            double nx = f[3], ny = f[4], nz = f[5];
            double xx = f[6], xy = f[7], xz = f[8];
            double yx = ny * xz - nz * xy;                           // y = n × x
            double yy = nz * xx - nx * xz;
            double yz = nx * xy - ny * xx;
            return (f[0] + xx * u + yx * v, f[1] + xy * u + yy * v, f[2] + xz * u + yz * v);
        }

        // Világ → sík-keret (projekció a síkra)
        private static (double U, double V) WorldToFrame(double[] f, double x, double y, double z)
        {
            // Takes dot products with x and with n × x, so the distance along the normal is
            // dropped; this inverts FrameToWorld only when n and x are unit length and
            // perpendicular. In the same frame, (3,7,3) gives dx,dy,dz = 2,5,0 and therefore (u,v)
            // = (2,5).
            double nx = f[3], ny = f[4], nz = f[5];
            double xx = f[6], xy = f[7], xz = f[8];
            double yx = ny * xz - nz * xy;
            double yy = nz * xx - nx * xz;
            double yz = nx * xy - ny * xx;
            double dx = x - f[0], dy = y - f[1], dz = z - f[2];
            return (dx * xx + dy * xy + dz * xz, dx * yx + dy * yy + dz * yz);
        }

        // CAD-entitás pontjai világkoordinátában, ívhossz szerint egyenletes mintavétellel.
        // Túl rövid vagy nem bejárható entitásnál null.
        private List<(double X, double Y, double Z)>? SampleWorld(CadEntity e, out bool closed)
        {
            closed = false;

            // Entities that cannot be turned into a curve path, or whose length is below 1e-6,
            // give null, and closed stays false.
            CadCurvePath? p = CadCurvePath.FromEntity(e);
            if (p == null || p.TotalLength < 1e-6)
            {
                return null;
            }
    
            closed = CadGeometryOps.IsClosed(e, 0.001);
            // The entity's own plane frame lifts its 2D path points into world space, so entities
            // drawn on different planes end up in one world coordinate system.
            double[] f = FrameOf(e);
            // Step count is length / 0.5, clamped to 8..2000. A 10 mm curve gets 20 steps, a 2 mm
            // curve 8, and a 3000 mm curve 2000. The loop then produces steps + 1 points, spaced
            // evenly by arc length.
            int steps = Math.Clamp((int)(p.TotalLength / 0.5), 8, 2000);          // ~0.5 mm-es lépés
            var pts = new List<(double, double, double)>(steps + 1);
            for (int k = 0; k <= steps; k++)
            {
                CadPoint pt = p.Evaluate(p.TotalLength * k / steps).Item1;
                pts.Add(FrameToWorld(f, pt.X, pt.Y));
            }
    
            if (closed)
            {
                pts.RemoveAt(pts.Count - 1);                // a záró csúcs a kezdőpont ismétlése
            }
    
            return pts;
        }

        // Kijelölt 3D-görbék világkoordinátában.
        private List<(List<(double, double, double)> Pts, bool Closed)> SelectedCurves3DWorld()
        {
            var list = new List<(List<(double, double, double)>, bool)>();
            // Indices are visited in ascending order, and any index outside Curves3D is skipped,
            // so a stale selection causes no error.
            foreach (int i in SelectedCurves3D.OrderBy(i => i))
            {
                if (i < 0 || i >= Curves3D.Count)
                {
                    continue;
                }

                double[] coords = Curves3D[i];
                // Each curve is a flat x,y,z array; integer division ignores one or two trailing
                // values, and curves with fewer than two points are skipped.
                int n = coords.Length / 3;
                if (n < 2)
                {
                    continue;
                }
    
                var pts = new List<(double, double, double)>(n);
                for (int k = 0; k < n; k++)
                {
                    pts.Add((coords[3 * k], coords[3 * k + 1], coords[3 * k + 2]));
                }

                // Closed means at least three points and a squared first-to-last distance under
                // 1e-6, that is, a gap under 0.001. The repeated end point is then removed, as
                // SampleWorld does, so every closed curve in the result holds each vertex once.
                bool closed = n >= 3
                    && (coords[0] - coords[3 * n - 3]) * (coords[0] - coords[3 * n - 3])
                       + (coords[1] - coords[3 * n - 2]) * (coords[1] - coords[3 * n - 2])
                       + (coords[2] - coords[3 * n - 1]) * (coords[2] - coords[3 * n - 1]) < 1e-6;
                if (closed)
                {
                    pts.RemoveAt(pts.Count - 1);
                }
    
                list.Add((pts, closed));
            }
    
            return list;
        }

        // Kijelölt entitások és 3D-görbék merőleges vetítése a munkasíkra.
        private void ProjectToPlane()
        {
            Guid planeId = _cad.ActivePlaneId;
            double[] tf = FrameOf(planeId);
            // Images are left out; every other selected entity that samples to at least two points
            // is projected.
            var srcs = _cad.Selection.Where(e => e is not CadImage).ToList();

            var curves = new List<(List<(double, double, double)> Pts, bool Closed)>();
            foreach (CadEntity e in srcs)
            {
                List<(double, double, double)>? wpts = SampleWorld(e, out bool closed);
                if (wpts == null || wpts.Count < 2)
                    continue;
                curves.Add((wpts, closed));
            }
    
            // Selected 3D curves are projected along with the drawing entities, so one call can
            // handle both kinds of source.
            foreach (var c in SelectedCurves3DWorld())
                curves.Add(c);
            if (curves.Count == 0)
            {
                return;
            }
    
            // Vetítés a síkra: (u, v) koordináták.
            var results = new List<CadEntity>();
            foreach (var (wpts, closed) in curves)
            {
                // Each world point keeps only its in-plane (u,v) part, so the result is an
                // orthogonal projection onto the active plane, and closed sources stay closed
                // polylines.
                var projected = wpts
                    .Select(p => { (double u, double v) = WorldToFrame(tf, p.Item1, p.Item2, p.Item3); return new CadPoint(u, v); })
                    .ToList();
                results.Add(new CadPolyline(projected, closed)
                {
                    Layer = _cad.ActiveLayerName,
                    PlaneId = planeId,
                    IsSelected = true,
                });
            }

            if (results.Count == 0)
            {
                return;
            }

            // The undo step is taken only once there is something to add; the new polylines then
            // become the whole selection.
            _cad.PushUndo();
            _cad.ClearSelection();
            foreach (CadEntity e in results)
            {
                _cad.Entities.Add(e);
                _cad.Selection.Add(e);
            }
            _cad.RenderVersion++;
            Status = Loc.Format("Ui_3DProjectKesz", results.Count);
        }

        // === Test felhúzása ===
        // A kijelölt kontúrokat a forrás saját síkjának normálisa mentén vetítjük a test
        // felületére; a felületet elhagyó szakaszoknál a görbe megszakad.
        private void ProjectToBody()
        {
            int count = 0;
            try
            {
                // Each curve carries the frame its direction comes from. Drawing entities use
                // their own plane's normal, while 3D curves, having no plane, use the active
                // plane's normal.
                var curves = new List<(List<(double, double, double)> Pts, bool Closed, double[] SrcFrame)>();
                foreach (CadEntity e in _cad.Selection.Where(e => e is not CadImage).ToList())
                {
                    List<(double, double, double)>? wpts = SampleWorld(e, out bool closed);
                    if (wpts == null || wpts.Count < 2)
                        continue;
                    curves.Add((wpts, closed, FrameOf(e)));
                }

                double[] active = FrameOf(_cad.ActivePlaneId);
                foreach (var c in SelectedCurves3DWorld())
                {
                    var (wpts, closed) = c;
                    curves.Add((wpts, closed, active));
                }

                foreach (var (wpts, closed, src) in curves)
                {
                    var flat = new double[wpts.Count * 3];
                    for (int k = 0; k < wpts.Count; k++)
                    {
                        flat[3 * k] = wpts[k].Item1;
                        flat[3 * k + 1] = wpts[k].Item2;
                        flat[3 * k + 2] = wpts[k].Item3;
                    }

                    // Projects along the source normal (src[3..5]); a null result skips only that
                    // curve. Points that miss the body come back with NaN in their x slot.
                    double[]? projected = Tree.ProjectPointsOnResult(flat, src[3], src[4], src[5]);
                    if (projected == null)
                    {
                        continue;
                    }
    
                    var cur = new List<double>();
                    int n = projected.Length / 3;
                    // Flush keeps the current run only if it has at least two vertices (six
                    // doubles) and always empties it, so isolated single hits are dropped.
                    void Flush()
                    {
                        if (cur.Count >= 6)          // legalább 2 csúcs
                        { Curves3D.Add(cur.ToArray()); count++; }
                        cur.Clear();
                    }

                    // Open curves stop at k == n. Closed curves also visit k == n, mapped to index
                    // 0, so the first point is appended again to close the last run. Example with
                    // n = 5 and a miss at index 2: an open curve gives runs [0,1] and [3,4], while
                    // a closed one gives [0,1] and [3,4,0].
                    for (int k = 0; k <= n; k++)
                    {
                        int idx = closed ? k % n : k;
                        if (!closed && k == n)
                        {
                            break;
                        }

                        // Only the x value is checked for NaN, and a NaN splits the curve there.
                        if (double.IsNaN(projected[3 * idx]))
                        {
                            Flush();
                            continue;
                        }
    
                        cur.Add(projected[3 * idx]);
                        cur.Add(projected[3 * idx + 1]);
                        cur.Add(projected[3 * idx + 2]);
                    }

                    Flush();
                }
            }
            catch (Exception ex)
            {
                Status = ex.Message;
                return;
            }

            // A bejelöltek megmaradnak.
            RaiseCurves3D();
            // count is the number of 3D curve pieces added, which can exceed the number of source
            // curves when gaps split them.
            Status = count == 0 ? Loc.Get("Ui_3DPullUres") : Loc.Format("Ui_3DPullKesz", count);
        }

        // ===================== Metszet → 2D kontúr =====================

        // Metszet-hurkok (u, v párok) → polyline-ok a megadott síkon; több hurok közös csoportba kerül.
        private int AddLoopsToCad(List<double[]> loops, Guid planeId)
        {
            // An empty list returns 0 before any undo step is taken or the selection is touched.
            if (loops.Count == 0)
            {
                return 0;
            }

            _cad.PushUndo();
            _cad.ClearSelection();
            Guid groupId = Guid.NewGuid();
            int count = 0;
            foreach (double[] lp2 in loops)
            {
                var pts = new List<CadPoint>(lp2.Length / 2);
                // Each loop is a flat u,v array; an odd trailing value is ignored.
                for (int k = 0; k + 1 < lp2.Length; k += 2)
                {
                    pts.Add(new CadPoint(lp2[k], lp2[k + 1]));
                }

                if (pts.Count < 2)
                {
                    continue;
                }

                // A loop counts as closed when it has at least three points and its ends lie
                // within 1e-3; the duplicate end point is then removed.
                bool closed = pts.Count >= 3 && pts[0].DistanceTo(pts[^1]) < 1e-3;
                if (closed)
                {
                    pts.RemoveAt(pts.Count - 1);
                }

                // The group id is shared only when the input had more than one loop, even if some
                // of them were skipped as too short.
                var pl = new CadPolyline(pts, closed)
                {
                    Layer = _cad.ActiveLayerName,
                    PlaneId = planeId,
                    GroupId = loops.Count > 1 ? (Guid?)groupId : null,
                    IsSelected = true,
                };
                _cad.Entities.Add(pl);
                _cad.Selection.Add(pl);
                count++;
            }

            _cad.RenderVersion++;
            return count;
        }

        // Metszet a megadott Z pozícióban
        private void SectionToCad()
        {
            List<double[]> loops;
            try
            {
                // Sections the result at height SectionZ with the same 0.05 tolerance as the plane
                // section.
                loops = Tree.Section(SectionZ, 0.05);
            }
            catch (Exception ex)
            {
                Status = ex.Message;
                return;
            }

            if (loops.Count == 0)
            {
                Status = Loc.Get("Ui_3DMetszetUres");
                return;
            }

            _cad.PushUndo();
            _cad.ClearSelection();
            Guid groupId = Guid.NewGuid();
            int count = 0;
            foreach (double[] lp2 in loops)
            {
                var pts = new List<CadPoint>(lp2.Length / 2);
                for (int k = 0; k + 1 < lp2.Length; k += 2)
                {
                    pts.Add(new CadPoint(lp2[k], lp2[k + 1]));
                }

                if (pts.Count < 2)
                {
                    continue;
                }

                bool closed = pts.Count >= 3 && pts[0].DistanceTo(pts[^1]) < 1e-3;
                if (closed)
                {
                    pts.RemoveAt(pts.Count - 1);
                }

                // Unlike AddLoopsToCad, the polylines get their height through Z instead of
                // through a plane id; the status message reports both the count and SectionZ.
                var pl = new CadPolyline(pts, closed)
                {
                    Layer = _cad.ActiveLayerName,
                    Z = SectionZ,
                    GroupId = loops.Count > 1 ? (Guid?)groupId : null,
                    IsSelected = true,
                };
                _cad.Entities.Add(pl);
                _cad.Selection.Add(pl);
                count++;
            }

            _cad.RenderVersion++;
            Status = Loc.Format("Ui_3DMetszetKesz", count, SectionZ);
        }

        // ===================== Egyéb =====================

        // A CAM-nak küldő callback.
        public Func<SolidCamRequest, bool>? CamRequested { get; set; }

        // Az újraépített eredmény meshét, befoglaló dobozát és Z-metszet-függvényét küldi a CAM-nak.
        private void SolidToCam()
        {
            // Without a host callback nothing happens, not even a rebuild.
            if (CamRequested == null)
            {
                return;
            }

            StlModel? mesh;
            double[]? bounds;
            try
            {
                // The tree is rebuilt first so that the mesh and bounds handed on come from the
                // current features; a failed rebuild reports Tree.LastError when present.
                if (!Tree.Rebuild(_projectDir))
                {
                    Status = Tree.LastError ?? Loc.Get("Ui_3DNincsEredmeny");
                    return;
                }
    
                mesh = Tree.ResultMesh(out _);
                bounds = Tree.ResultBounds();
            }
            catch (Exception ex)
            {
                Status = ex.Message;
                return;
            }

            if (mesh == null || bounds == null)
            {
                Status = Loc.Get("Ui_3DNincsEredmeny");
                return;
            }

            // SectionAt is a lambda over Tree, so each call sections whatever result Tree holds at
            // the time of the call, always with tolerance 0.05.
            var req = new SolidCamRequest
            {
                Mesh = mesh,
                Bounds = bounds,
                Name = mesh.Name,
                SectionAt = z => Tree.Section(z, 0.05),
            };
            // The success message appears only when the callback returns true; a false return
            // leaves Status unchanged.
            if (CamRequested(req))
            {
                Status = Loc.Get("Ui_3DCamKesz");
            }
        }

        /// <summary>The mill CAM panel's current tool, and the callback that adds operations to the panel (set by the host).</summary>
        public Func<ToolDefinition>? CamTool { get; set; }
        /// <summary>
        /// Receives the list of operations built from a hole; HoleToCam calls it without a null
        /// check, so it must be set before that runs.
        /// </summary>
        public Action<IReadOnlyList<CamOperation>>? CamOpsRequested { get; set; }

        // A kijelölt furatból 2.5D műveletek a maró CAM-nek; a kivágott körök a rajzba kerülnek.
        private void HoleToCam()
        {
            // Needs a selected feature and a set CamTool, since both are dereferenced with the
            // null-forgiving operator. The last argument is the hole plane's third entry minus
            // bounds[2], or 0 when there are no result bounds or no hole plane.
            var hole = Selected!.Node;
            var bounds = Tree.ResultBounds();
            var ops = HoleCam.Build(hole, CamTool!(), bounds == null ? 0 : (hole.Plane?[2] ?? 0) - bounds[2]);
            // A null operation list gets the non-vertical-hole message and leaves the drawing and
            // the CAM panel untouched.
            if (ops == null)
            {
                Status = Loc.Get("Ui_3DFuratCamNemFuggoleges");
                return;
            }

            _cad.PushUndo();
            // Each operation's geometry goes into the drawing under a single undo step, and only
            // then are the operations sent to the CAM panel.
            foreach (var e in ops.SelectMany(o => o.Geometry))
            {
                _cad.Entities.Add(e);
            }

            _cad.RaiseInvalidate();
            CamOpsRequested!(ops);
            Status = Loc.Get("Ui_3DCamKesz");
        }

        // ===================== Projekt ki/be =====================

        public void ExportTo(CncProject proj)
        {
            // Writes an empty string to Features3DBrep, so files saved here reload without
            // ImportFrom's BREP fast path.
            proj.SketchPlanes = Planes.Select(p => SketchPlaneDto.From(p.Plane)).ToList();
            proj.ActiveSketchPlaneId = _selectedPlane?.Plane.Id;
            proj.Features3D = Tree.ToDtos();
            proj.Features3DResultId = Tree.ResultNodeId;
            proj.Features3DBrep = string.Empty;
        }

        public void ImportFrom(CncProject proj, string? projectDir)
        {
            // Order matters here: the project directory and source signatures are reset, the
            // default planes are rebuilt, saved planes are merged in, and only then is the feature
            // tree loaded and the list synced.
            _projectDir = projectDir;
            _sourceSig.Clear();
            InitPlanes();
            foreach (SketchPlaneDto dto in proj.SketchPlanes ?? new List<SketchPlaneDto>())
            {
                // A saved plane whose id matches a default plane updates that plane's frame, and
                // its name when the saved name is not blank; any other saved plane is added.
                var existing = Planes.FirstOrDefault(p => p.Plane.Id == dto.Id);
                if (existing != null)
                {
                    existing.Plane.Frame = dto.ToPlane().Frame;
                    if (!string.IsNullOrWhiteSpace(dto.Name))
                    {
                        existing.Plane.Name = dto.Name;
                    }

                    existing.Refresh();
                }
                else
                {
                    Planes.Add(new SketchPlaneItem(this, dto.ToPlane()));
                }
            }

            _selectedPlane = null;
            // Falls back to the first plane when the saved active id is missing or unknown, so
            // Planes must not be empty after InitPlanes.
            SelectedPlane = Planes.FirstOrDefault(p => p.Plane.Id == proj.ActiveSketchPlaneId) ?? Planes[0];

            Tree.LoadDtos(proj.Features3D ?? new List<FeatureDto>(), proj.Features3DResultId);
            SyncList();
            Selected = Features.LastOrDefault();
            if (Tree.IsEmpty)
            {
                Status = string.Empty;
                return;
            }

            if (!IsAvailable)
            {
                Status = Loc.Get("Ui_OcctNemElerheto");
                return;
            }

            // Gyors út: a mentett végeredmény-BREP közvetlen beemelése az OCCT-modellbe
            // a csomópontonkénti újraépítés helyett.
            if (!string.IsNullOrEmpty(proj.Features3DBrep) && Tree.SeedResultFromBrep(proj.Features3DBrep))
            {
                try
                {
                    // The wait cursor is always cleared in finally, even when refreshing or
                    // publishing throws.
                    Mouse.OverrideCursor = Cursors.Wait;
                    foreach (FeatureItem f in Features)
                    {
                        f.Refresh();
                    }

                    PublishResult();
                }
                catch (Exception ex)
                {
                    Status = ex.Message;
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }

                if (Tree.ResultBounds() != null)
                {
                    return;
                }
            }

            // Nincs betöltött eredmény: üres nézet.
            Status = Loc.Get("Ui_3DNincsEredmeny");
            MeshGenerated?.Invoke(null);
        }

        // Beágyazott B-Rep szöveg megjelenítése: ideiglenes fájlon át OCCT-val meshelve.
        private void LoadEmbeddedBrep(string brepText)
        {
            // A fresh GUID in the temp file name keeps concurrent loads from clashing; the file is
            // always deleted afterwards, and delete errors are ignored.
            string path = Path.Combine(Path.GetTempPath(), $"obvalor_{Guid.NewGuid():N}.brep");
            try
            {
                File.WriteAllText(path, brepText);
                StlModel m = Models.Cad3D.OcctBridge.LoadAsMesh(path, null, 0.3);
                m.Name = "BREP";
                // The status shows the fallback notice, plus Tree.LastError when present, since
                // this mesh does not come from a tree rebuild.
                Status = Loc.Get("Ui_3DBrepFallback") + (Tree.LastError != null ? "  ⚠ " + Tree.LastError : "");
                MeshGenerated?.Invoke(m);
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
            finally
            {
                try
                { File.Delete(path); }
                catch
                { }
            }
        }

        // ===================== Szobrászat =====================

        public ReliefModel? Relief { get; private set; }

        public bool SculptMode
        {
            get => _sculptMode;
            set
            {
                if (_sculptMode == value)
                {
                    return;
                }

                // Sculpt mode can turn on only while a Relief exists. Asking for true without one
                // stores false, but notifications and SculptModeChanged still fire with false and
                // the non-sculpt mesh is published.
                _sculptMode = value && Relief != null;
                OnPropertyChanged(nameof(SculptMode));
                SculptModeChanged?.Invoke(_sculptMode);
                if (_sculptMode)
                {
                    PublishRelief();
                }
                else
                {
                    // On leaving sculpt mode, the relief mesh with the source texture applied, or
                    // the sculpt source when there is no relief, becomes the fallback for
                    // PublishAfterSculpt.
                    PublishAfterSculpt(Relief == null ? _sculptSource : WithSourceTexture(Relief.ToMesh("Relief")));
                }
            }
        }

        // Kilépéskor: ha van eredmény (vagy nincs tartalék mesh), az eredmény kerül publikálásra,
        // különben a tartalék mesh.
        private void PublishAfterSculpt(StlModel? fallback)
        {
            // A null fallback still goes through PublishResult, even when the tree has no result
            // bounds.
            if (Tree.ResultBounds() != null || fallback == null)
            {
                PublishResult();
                return;
            }

            MeshGenerated?.Invoke(fallback);
        }

        // Textúra nélküli meshre a szobrászati forrás textúrája kerül át.
        private StlModel WithSourceTexture(StlModel m)
        {
            // Changes the given mesh in place and returns that same mesh. The image, rect and
            // matrix are copied together, and only when the mesh has no image of its own.
            if (m.TextureImage == null && _sculptSource?.TextureImage != null)
            {
                m.TextureImage = _sculptSource.TextureImage;
                m.TextureRect = _sculptSource.TextureRect;
                m.TextureMatrix = _sculptSource.TextureMatrix;
            }

            return m;
        }

        /// <summary>
        /// Raised with the mode actually stored, which can differ from the value that was assigned.
        /// </summary>
        public event Action<bool>? SculptModeChanged;

        public bool ShowTexture
        {
            get => _showTexture;
            set
            {
                if (_showTexture == value)
                {
                    return;
                }

                _showTexture = value;
                OnPropertyChanged(nameof(ShowTexture));
                // The event fires only on a real change, since equal values return early.
                ShowTextureChanged?.Invoke(value);
            }
        }

        public event Action<bool>? ShowTextureChanged;
        public event Action<StlModel>? ReliefMeshChanged;

        public SculptBrush Brush
        {
            get => _brush;
            set
            {
                // No equality check here, so every assignment raises Brush and all five Is* flags,
                // letting bound toggles update together.
                _brush = value;
                OnPropertyChanged(nameof(Brush));
                OnPropertyChanged(nameof(IsDeposit));
                OnPropertyChanged(nameof(IsRemove));
                OnPropertyChanged(nameof(IsSmooth));
                OnPropertyChanged(nameof(IsSmudge));
                OnPropertyChanged(nameof(IsErase));
            }
        }

        public bool IsDeposit => _brush == SculptBrush.Deposit;
        public bool IsRemove => _brush == SculptBrush.Remove;
        public bool IsSmooth => _brush == SculptBrush.Smooth;
        public bool IsSmudge => _brush == SculptBrush.Smudge;
        public bool IsErase => _brush == SculptBrush.Erase;

        public double BrushRadius
        {
            get => _brushRadius;
            set
            {
                // Radius has a lower bound of 0.2 and no upper bound.
                _brushRadius = Math.Max(0.2, value);
                OnPropertyChanged(nameof(BrushRadius));
            }
        }

        public double BrushStrength
        {
            get => _brushStrength;
            set
            {
                // Strength is kept in [0.01, 1.0], so a brush stroke never has zero effect.
                _brushStrength = Math.Clamp(value, 0.01, 1.0);
                OnPropertyChanged(nameof(BrushStrength));
            }
        }

        public double BrushFalloff
        {
            get => _brushFalloff;
            set
            {
                // Falloff is kept in [0, 1].
                _brushFalloff = Math.Clamp(value, 0.0, 1.0);
                OnPropertyChanged(nameof(BrushFalloff));
            }
        }


        public double ReliefMaxZ
        {
            get => _reliefMaxZ;
            set
            {
                // Stored unclamped, and nothing checks it against ReliefMinZ.
                _reliefMaxZ = value;
                OnPropertyChanged(nameof(ReliefMaxZ));
            }
        }

        public double ReliefMinZ
        {
            get => _reliefMinZ;
            set
            {
                _reliefMinZ = value;
                OnPropertyChanged(nameof(ReliefMinZ));
            }
        }

        public double ReliefCell
        {
            get => _reliefCell;
            set
            {
                // The relief cell size has a lower bound of 0.1.
                _reliefCell = Math.Max(0.1, value);
                OnPropertyChanged(nameof(ReliefCell));
            }
        }

        public double ReliefWidth
        {
            get => _reliefWidth;
            set
            {
                // Width and height each have a lower bound of 1, with no upper bound.
                _reliefWidth = Math.Max(1, value);
                OnPropertyChanged(nameof(ReliefWidth));
            }
        }

        public double ReliefHeight
        {
            get => _reliefHeight;
            set
            {
                _reliefHeight = Math.Max(1, value);
                OnPropertyChanged(nameof(ReliefHeight));
            }
        }

        /// <summary>
        /// These start as null! and hold real commands only once assigned; reading them earlier
        /// gives null.
        /// </summary>
        public ICommand NewReliefCommand { get; private set; } = null!;
        public ICommand SetBrushCommand { get; private set; } = null!;
        public ICommand SculptUndoCommand { get; private set; } = null!;
        public ICommand ReliefToCamCommand { get; private set; } = null!;

        public ICommand CloseReliefCommand { get; private set; } = null!;
    }
}
