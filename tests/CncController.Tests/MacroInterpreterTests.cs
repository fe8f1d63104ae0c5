/*
 * Runs macro scripts through MacroInterpreter with a MacroContext whose action callbacks append to
 * a list, so each test compares the ordered calls a script made. RunM6 loads the default macros
 * and executes the M6 script for a given current and requested tool, with an option to stop after
 * the wait.
 */
using CncController.Macros;
using CncController.Models;
using Xunit;

namespace CncController.Tests;

public class MacroInterpreterTests
{
    private static List<string> RunM6(int current, int requested, bool stopAfterWait)
    {
        var mgr = new MacroManager();
        mgr.Load();
        var log = new List<string>();
        var ctx = new MacroContext { CurrentTool = current, RequestedTool = requested, StopMacroAfterWait = stopAfterWait };
        // Axes that are not given print as empty, which is why expected entries such as "RAPID
        // 50" carry blanks.
        ctx.RapidAction = (x, y, z) => log.Add($"RAPID {x} {y} {z}");
        ctx.MoveAction = (x, y, z, f) => log.Add("MOVE");
        ctx.MessageAction = m => log.Add("MSG " + m);
        ctx.LogAction = m => log.Add("LOG " + m);
        ctx.WaitAction = () => log.Add("WAIT");
        ctx.SetToolAction = t => log.Add("TOOL " + t);
        ctx.SpindleAction = (on, cw, rpm) => log.Add("SPINDLE " + on);
        ctx.CoolantAction = on => log.Add("COOLANT " + on);
        new MacroInterpreter(ctx).Execute(mgr.GetMacro(6)!.Script);
        Assert.True(ctx.Finished);
        return log;
    }

    [Fact]
    public void DefaultM6MacroChangesToolOrSkipsSameTool()
    {
        Assert.Equal(new[]
        {
            "SPINDLE False", "COOLANT False", "RAPID   50", "RAPID 0 0 ",
            "MSG Cserélje a szerszámot: T3 — majd nyomja meg a Start gombot", "WAIT",
            "TOOL 3", "LOG Szerszámcsere kész: T3",
        }, RunM6(1, 3, stopAfterWait: false));

        Assert.Equal(new[] { "LOG Szerszám azonos (T3), csere kihagyva" }, RunM6(3, 3, false));

        // Manual tool change: the macro ends at its WAIT.
        Assert.Equal("WAIT", RunM6(1, 3, stopAfterWait: true)[^1]);
    }

    [Fact]
    public void ElseSetAndMoveWithFeed()
    {
        var calls = new List<string>();
        // #z reads PosZ, so #d = 8 and the IF fails. The ELSE branch moves Z to 8 at F120, ignores
        // the text after ';', and the bare MOVE X1 takes the context's FeedRate of 300.
        var ctx = new MacroContext { PosZ = 4, FeedRate = 300 };
        ctx.MoveAction = (x, y, z, f) => calls.Add($"MOVE {x} {y} {z} {f}");
        ctx.LogAction = m => calls.Add(m);
        new MacroInterpreter(ctx).Execute(
            "SET #d = #z * 2\nIF #d == 9\n LOG no\nELSE\n MOVE Z#d F120 ; down\n MOVE X1\nENDIF\nLOG d=#d");
        Assert.Equal(new[] { "MOVE   8 120", "MOVE 1   300", "d=8" }, calls);
    }

    [Fact]
    public void StopDuringMacroEndsIt()
    {
        var calls = new List<string>();
        var ctx = new MacroContext();
        // Stop (StopAll) sets Cancelled while the macro's move runs.
        ctx.MoveAction = (x, y, z, f) => { calls.Add($"MOVE {x}"); ctx.Cancelled = true; };
        new MacroInterpreter(ctx).Execute("MOVE X1\nMOVE X2");
        Assert.Equal(new[] { "MOVE 1" }, calls);
    }
}
