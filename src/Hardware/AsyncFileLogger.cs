using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace CncController.Hardware;

/// <summary>
/// Appends log lines to files on a background thread, so the caller (UI or motion thread)
/// never waits for the disk.
/// </summary>
public static class AsyncFileLogger
{
    private static readonly BlockingCollection<(string Path, string Text)> _queue = new();

    static AsyncFileLogger()
    {
        var thread = new Thread(Run) { IsBackground = true, Name = "AsyncFileLogger" };
        thread.Start();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush(TimeSpan.FromSeconds(2));
    }

    /// <summary>Queues <paramref name="text"/> as one line to be appended to <paramref name="path"/>.</summary>
    public static void Append(string path, string text) => _queue.Add((path, text));

    /// <summary>Waits until the queue is written, at most <paramref name="timeout"/>.</summary>
    private static void Flush(TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while ((_queue.Count > 0 || _writing) && DateTime.UtcNow < end) Thread.Sleep(5);
    }

    private static volatile bool _writing;

    private static void Run()
    {
        foreach (var first in _queue.GetConsumingEnumerable())
        {
            _writing = true;
            var batch = new List<(string Path, string Text)> { first };
            while (batch.Count < 1000 && _queue.TryTake(out var next)) batch.Add(next);
            foreach (var group in batch.GroupBy(e => e.Path))
            {
                try
                {
                    var sb = new StringBuilder();
                    foreach (var e in group) sb.AppendLine(e.Text);
                    File.AppendAllText(group.Key, sb.ToString());
                }
                catch { /* a log write error must not stop the logger */ }
            }
            _writing = false;
        }
    }
}
