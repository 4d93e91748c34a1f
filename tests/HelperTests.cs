/*
 * Tests LoggerManager and Helper. Logged lines must land in a file named with the day's date, each
 * prefixed with a time stamp. Clear must empty that file, and concurrent writes must all arrive.
 * With a missing folder, errors must go to OnError while the line is kept and written once the
 * folder exists. The tests also check that setTimeout fires once, that setInterval repeats until
 * stopped, and that Json round-trips quotes and newlines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;
using ZALDENEX.Libiray.Logger;

namespace ZALDENEX.Libiray.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Polls up to 50 times at 100 ms, five seconds in all, for the file to exist and hold at
        /// least count lines. It then returns whatever is there, so the caller's assertions still
        /// check the result.
        /// </summary>
        static string[] WaitForLines(string file, int count)
        {
            for (int i = 0; i < 50 && !(File.Exists(file) && File.ReadAllLines(file).Length >= count); i++)
                Thread.Sleep(100);
            return File.ReadAllLines(file);
        }

        [Fact]
        public void LoggerWritesStampedLinesClearsAndReportsErrors()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            var file = Path.Combine(path, "Test_" + DateTime.Now.ToString("dd-MM-yyyy") + ".log");
            var logger = new LoggerManager(path, "Test");
            logger.Write("first");
            logger.Write("second");
            // The wait makes sure the third line is appended to a file that already holds two.
            WaitForLines(file, 2);
            logger.Write("third");

            var lines = WaitForLines(file, 3);
            Assert.Equal(3, lines.Length);
            Assert.Matches(@"^\[\d\d:\d\d:\d\d\]first$", lines[0]);
            Assert.Matches(@"^\[\d\d:\d\d:\d\d\]second$", lines[1]);
            Assert.Matches(@"^\[\d\d:\d\d:\d\d\]third$", lines[2]);
            logger.Clear();
            Assert.Equal("", File.ReadAllText(file));
            // 5000 parallel writes must each give one whole line, so exactly 5000 lines must
            // follow the Clear.
            System.Threading.Tasks.Parallel.For(0, 5000, i => logger.Write("many"));
            Assert.Equal(5000, WaitForLines(file, 5000).Length);

            var errors = new List<Exception>();
            var missing = new LoggerManager(Path.Combine(path, "missing"), "Test");
            missing.OnError += errors.Add;
            // Clear on a missing folder reports a DirectoryNotFoundException through OnError
            // instead of throwing.
            missing.Clear();
            Assert.IsType<DirectoryNotFoundException>(Assert.Single(errors));
            missing.Write("kept");
            // A write to the missing folder also reports an error, yet the line is kept. Once the
            // folder exists, it is written there under the same dated file name.
            Assert.True(SpinWait.SpinUntil(() => errors.Count > 1, 5000));
            Directory.CreateDirectory(missing.Path);
            Assert.EndsWith("]kept", Assert.Single(WaitForLines(Path.Combine(missing.Path, Path.GetFileName(file)), 1)));
        }

        [Fact]
        public void TimeoutCallsOnceAndIntervalUntilStopped()
        {
            int once = 0, again = 0;
            Helper.setTimeout(() => Interlocked.Increment(ref once), 0.05);
            var timer = Helper.setInterval(() => Interlocked.Increment(ref again), 0.05);
            Assert.True(SpinWait.SpinUntil(() => once > 0 && again >= 3, 5000));
            timer.Stop();
            // The first pause lets any tick already under way finish. After that, the count must
            // stay the same over a further 300 ms.
            Thread.Sleep(300);
            int stopped = again;
            Thread.Sleep(300);

            Assert.Equal(1, once);
            Assert.Equal(stopped, again);
        }

        [Fact]
        public void JsonDecodesWhatItEncodes()
        {
            // The values hold an apostrophe, quotes and a newline, all of which JSON has to
            // escape.
            var value = new Dictionary<string, string> { ["name"] = "O'Brien", ["line"] = "a \"quoted\"\nline" };
            Assert.Equal(value, Helper.Json.Decode<Dictionary<string, string>>(Helper.Json.Encode(value)));
        }
    }
}
