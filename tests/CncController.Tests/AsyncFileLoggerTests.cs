using CncController.Hardware;
using Xunit;

namespace CncController.Tests;

public class AsyncFileLoggerTests
{
    /// <summary>The log file: lines queued from several threads each land whole, and one caller's
    /// lines keep their order.</summary>
    [Fact]
    public void QueuedLinesAreAppendedInOrder()
    {
        string path = Path.Combine(TestEnvironment.ConfigRoot, "cnc_log.txt");
        Parallel.For(0, 4, t => { for (int i = 0; i < 50; i++) AsyncFileLogger.Append(path, $"{t}:{i}"); });
        Assert.True(SpinWait.SpinUntil(() => File.Exists(path) && File.ReadAllLines(path).Length == 200, TimeSpan.FromSeconds(5)));
        var lines = File.ReadAllLines(path);
        for (int t = 0; t < 4; t++)
            Assert.Equal(Enumerable.Range(0, 50).Select(i => $"{t}:{i}"), lines.Where(l => l.StartsWith($"{t}:")));
    }
}
