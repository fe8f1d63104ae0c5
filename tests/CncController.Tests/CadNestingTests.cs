using CncController.Models.Cad;
using CncController.ViewModels;
using Xunit;

namespace CncController.Tests;

public class CadNestingTests
{
    private static CadPoint P(double x, double y) => new(x, y);

    /// <summary>Mask from rows of text, bottom row first; '#' marks an occupied cell.</summary>
    private static NestMask Mask(params string[] rows)
    {
        var m = new NestMask { W = rows[0].Length, H = rows.Length };
        for (int y = 0; y < rows.Length; y++)
            for (int x = 0; x < rows[y].Length; x++)
            {
                if (rows[y][x] != '#' || (x > 0 && rows[y][x - 1] == '#')) continue;
                int x1 = x;
                while (x1 + 1 < rows[y].Length && rows[y][x1 + 1] == '#') x1++;
                m.Spans.Add((y, x, x1));
                m.Area += x1 - x + 1;
            }
        return m;
    }

    [Fact]
    public void GridPlacesRectanglesBottomLeftWithoutOverlapUntilTheSheetIsFull()
    {
        // 70 × 30 cells hold exactly 7 × 3 parts of 10 × 10 (the 1-cell sheet row/column past them is too small).
        var grid = new NestGrid(71, 31);
        var rect = Mask(Enumerable.Repeat(new string('#', 10), 10).ToArray());
        var placed = new List<(int X, int Y)>();
        while (grid.FindBottomLeft(rect, out int x, out int y))
        {
            grid.Place(rect, x, y);
            placed.Add((x, y));
            Assert.True(placed.Count <= 21);
        }
        Assert.Equal(21, placed.Count);
        Assert.All(placed, p => Assert.True(p.X >= 0 && p.Y >= 0 && p.X + 10 <= 71 && p.Y + 10 <= 31));
        for (int i = 0; i < placed.Count; i++)
            for (int j = i + 1; j < placed.Count; j++)
                Assert.False(Math.Abs(placed[i].X - placed[j].X) < 10 && Math.Abs(placed[i].Y - placed[j].Y) < 10);
        // Bottom row first, left to right.
        Assert.Equal([(0, 0), (10, 0), (20, 0)], placed.Take(3));
    }

    [Fact]
    public void GridFitsASmallPartIntoTheNotchOfAnOtherwiseBlockingShape()
    {
        var grid = new NestGrid(8, 6);
        var u = Mask("########",
                     "##....##",
                     "##....##",
                     "##....##");
        grid.Place(u, 0, 0);
        var square = Mask("###", "###", "###");
        // Cells (2..5, 1..3) are free inside the notch; the scan skips past the walls there.
        Assert.True(grid.FindBottomLeft(square, out int x, out int y));
        Assert.Equal((2, 1), (x, y));
        grid.Place(square, x, y);
        // Only two rows are left above the shape: a second square no longer fits.
        Assert.False(grid.FindBottomLeft(square, out _, out _));
    }

    [Fact]
    public void UndoRestoresEntitiesWithTheirIdentityAndLayers()
    {
        var vm = new CadViewModel();
        var line = new CadLine(P(0, 0), P(10, 0));
        vm.Entities.Add(line);
        vm.PushUndo();
        line.Move(5, 5);
        vm.Entities.Add(new CadCircle(P(1, 1), 2));
        vm.AddLayer("Nesting", "#FAB387");
        vm.Selection.Add(line);

        vm.Undo();

        var back = Assert.IsType<CadLine>(Assert.Single(vm.Entities));
        Assert.Equal(line.Id, back.Id);
        Assert.Equal(P(0, 0), back.Start);
        Assert.Equal(["0"], vm.Layers.Select(l => l.Name));
        Assert.Empty(vm.Selection);
    }

    [Fact]
    public void MirrorAndRotateKeepTheShapeOfArcsAndRectangles()
    {
        // Quarter arc from (1,0) to (0,1) about the origin, mirrored about the Y axis: it runs
        // from (0,1) to (-1,0) and still sweeps 90°.
        var arc = new CadArc(P(0, 0), 1, 0, Math.PI / 2);
        CadViewModel.MirrorEntityAboutLine(arc, P(0, 0), P(0, 1));
        Assert.Equal(0, arc.StartPoint.X, 9); Assert.Equal(1, arc.StartPoint.Y, 9);
        Assert.Equal(-1, arc.EndPoint.X, 9); Assert.Equal(0, arc.EndPoint.Y, 9);
        Assert.Equal(Math.PI / 2, arc.Sweep, 9);

        // A 20 × 10 rectangle turned 90° about its centre becomes 10 × 20 on the same centre.
        var rect = new CadRectangle(P(0, 0), P(20, 10));
        CadViewModel.RotateEntityAroundPoint(rect, 10, 5, Math.PI / 2, true);
        var b = rect.GetBounds();
        Assert.Equal((5, -5, 15, 15), (Math.Round(b.XMin, 9), Math.Round(b.YMin, 9), Math.Round(b.XMax, 9), Math.Round(b.YMax, 9)));
    }

    [Fact]
    public void ATriangleWithAHoleIsOnePartHoldingItsHole()
    {
        // The Ø10 hole flattens to many more points than the triangle around it.
        var triangle = new CadPolyline([P(0, 0), P(100, 0), P(50, 80)], isClosed: true);
        var hole = new CadCircle(P(50, 25), 5);
        var part = Assert.Single(new CadViewModel().BuildNestParts([hole, triangle]));
        Assert.Equal([triangle, hole], part.Items);
    }
}
