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
        vm.AddConstraint(ConstraintType.Parallel);
        vm.Selection.Remove(b);
        vm.AddConstraint(ConstraintType.Horizontal);

        Assert.Equal(2, vm.Constraints.Count);
        Assert.True(ConstraintSolver.TotalError(vm.Constraints, vm.Entities) < ConstraintSolver.Tolerance);
        Assert.Equal(2, a.Start.Y, 9); Assert.Equal(2, a.End.Y, 9);
        Assert.Equal(b.Start.Y, b.End.Y, 9);
        Assert.Equal(b.Start.DistanceTo(b.End), Math.Sqrt(90), 9);

        vm.Entities.Remove(b);
        Assert.IsType<HorizontalConstraint>(Assert.Single(vm.Constraints));
    }
}
