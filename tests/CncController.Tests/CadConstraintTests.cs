/*
 * Tests constraint handling through the CAD view model. Constraints are added from the current
 * selection, and afterwards the solver's total error must be under its tolerance. Removing an
 * entity takes its constraints with it. The second test joins four lines into a closed loop with
 * coincident constraints and checks that parallel and perpendicular constraints square it up
 * without shrinking it.
 */
using CncController.Models.Cad;
using CncController.ViewModels;
using Xunit;

namespace CncController.Tests;

public class CadConstraintTests
{
    private static CadPoint P(double x, double y) => new(x, y);

    [Fact]
    public void ConstraintsOnTheSelectionSolveTogetherAndDropWithTheirEntity()
    {
        var vm = new CadViewModel();
        var a = new CadLine(P(0, 0), P(10, 4));
        var b = new CadLine(P(20, 0), P(23, 9));
        vm.Entities.Add(a);
        vm.Entities.Add(b);

        // B is made parallel to the slanted A first; making A horizontal afterwards breaks that,
        // so only a further pass of the solver brings B level too.
        vm.Selection.AddRange([a, b]);
        // With both lines selected, B is tied to A's slope of 4/10.
        vm.AddConstraint(ConstraintType.Parallel);
        vm.Selection.Remove(b);
        // Only A stays selected, so the horizontal constraint applies to A alone.
        vm.AddConstraint(ConstraintType.Horizontal);

        Assert.Equal(2, vm.Constraints.Count);
        Assert.True(ConstraintSolver.TotalError(vm.Constraints, vm.Entities) < ConstraintSolver.Tolerance);
        // Both ends land at 2, the mean of A's original end heights 0 and 4, so A levels about its
        // midpoint height.
        Assert.Equal(2, a.Start.Y, 9); Assert.Equal(2, a.End.Y, 9);
        Assert.Equal(b.Start.Y, b.End.Y, 9);
        // B's original length is √(3² + 9²) = √90, so the solver turns B without stretching it.
        Assert.Equal(b.Start.DistanceTo(b.End), Math.Sqrt(90), 9);

        vm.Entities.Remove(b);
        // The parallel constraint referred to B and goes with it, leaving only A's horizontal one.
        Assert.IsType<HorizontalConstraint>(Assert.Single(vm.Constraints));
    }

    [Fact]
    public void ParallelAndPerpendicularKeepTheSizeOfAClosedRectangleLoop()
    {
        // A slightly skewed 40 × 20 loop: line 2 runs against line 0 and line 3 against line 1.
        var vm = new CadViewModel();
        CadPoint[] c = [P(0, 0), P(40, 0), P(41, 20), P(0, 20)];
        var lines = Enumerable.Range(0, 4).Select(i => new CadLine(c[i], c[(i + 1) % 4])).ToList();
        foreach (var l in lines) vm.Entities.Add(l);
        void Add(ConstraintType t, int a, int b)
        {
            vm.Selection.Clear();
            vm.Selection.AddRange([lines[a], lines[b]]);
            vm.AddConstraint(t);
        }
        for (int i = 0; i < 4; i++) Add(ConstraintType.Coincident, i, (i + 1) % 4);
        Add(ConstraintType.Parallel, 0, 2);
        Add(ConstraintType.Perpendicular, 0, 1);
        Add(ConstraintType.Perpendicular, 0, 3);

        Assert.True(ConstraintSolver.TotalError(vm.Constraints, vm.Entities) < ConstraintSolver.Tolerance);
        var pts = lines.SelectMany(l => new[] { l.Start, l.End }).ToList();
        // The loop started 40 to 41 wide and 20 high, so the ranges allow only a small shift from
        // squaring.
        Assert.InRange(pts.Max(p => p.X) - pts.Min(p => p.X), 39, 42);
        Assert.InRange(pts.Max(p => p.Y) - pts.Min(p => p.Y), 19, 21);
    }
}
