/*
 * Checks that LogTail reads only what is appended after its start offset, returns whole lines on
 * Poll, and holds a partial line until its line end arrives or Flush is called. It also checks
 * that ProgressEstimate for three installs starts at 0.10 and climbs 0.85/3 for each install line
 * it sees.
 */
using System.Text;
using ObveFen.Logic;
using Xunit;

namespace ObveFen.Tests;

public class EngineLogTests
{
    [Fact]
    public void Progress_follows_the_engine_log_as_it_is_written_from_where_this_run_began()
    {
        var path = Path.GetTempFileName();
        try
        {
            // The writer shares read and write access, so the tail can open the same file while
            // this stream holds it.
            using var engine = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            void Write(string text) { engine.Write(Encoding.UTF8.GetBytes(text)); engine.Flush(); }
            Write("Done.\r\n"); // an earlier run's last line
            // Starting at the current length skips the earlier run's "Done." line.
            var tail = new LogTail(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete),
                Encoding.UTF8, new FileInfo(path).Length);
            var progress = new ProgressEstimate(3);
            double See(IEnumerable<string> lines) { foreach (var line in lines) progress.See(line); return progress.Fraction; }

            // "Installed Revit 20" has no line end yet, so Poll returns only the first line.
            Write("Install folder: C:\\Apps\\Setwise\r\nInstalled Revit 20");
            Assert.Equal(new[] { "Install folder: C:\\Apps\\Setwise" }, tail.Poll());
            Assert.Equal(0.10, progress.Fraction, 3);
            Write("25\r\n");
            // Once the completed "Installed Revit 2025" line is seen the fraction is 0.10 + 0.85/3
            // ≈ 0.383; the install folder line was never fed to progress.
            Assert.Equal(0.10 + 0.85 / 3, See(tail.Poll()), 3);
            // A bare "\n" ends a line too, while "Done." stays held back until Flush.
            Write("Installed Revit 2026\nDone.");
            Assert.Equal(0.10 + 0.85 * 2 / 3, See(tail.Poll()), 3);
            var last = tail.Flush(); // the engine's last line needs no line end
            Assert.Equal(new[] { "Done." }, last);
            Assert.Equal(0.95, See(last), 3);
            progress.Complete();
            Assert.Equal(1.0, progress.Fraction);

            engine.SetLength(0); // a log started over is read from its start
            Write("Installed AutoCAD bundle\r\n");
            Assert.Equal(new[] { "Installed AutoCAD bundle" }, tail.Poll());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
