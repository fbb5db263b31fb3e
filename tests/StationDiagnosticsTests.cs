/*
 * Exercises the station's runtime diagnostics against a fresh temporary directory per test. The
 * runtime log is a line-per-record file whose lines are matched by JSON fragments, and the tests
 * assert on start, note, error, merged-repeat and exit records. Crash packages are zip files
 * written in the background, so tests await PendingIncident before looking for them. Each test
 * disposes the diagnostics before reading the log, so the exit record and merge count are already
 * written.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace WaterRocketGroundStation.Tests
{
    public sealed class StationDiagnosticsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own unique directory,
        /// which Dispose deletes recursively if it was created.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "wrgs-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        private static int Count(StationDiagnostics diagnostics, string fragment)
        {
            // Counts whole lines containing the fragment, so an exact count of 1 also proves a
            // record was not written twice.
            return File.ReadAllLines(diagnostics.LogPath).Count(l => l.Contains(fragment));
        }

        [Fact]
        public void RuntimeLog_WritesStartNoteErrorMergedRepeatAndExit()
        {
            var diagnostics = new StationDiagnostics("test", root, false);
            StationDiagnostics.Note("遥测连接", "已连接");
            StationDiagnostics.RecordException("遥测解析", new InvalidOperationException("坏帧"));
            StationDiagnostics.RecordException("遥测解析", new InvalidOperationException("坏帧"));
            diagnostics.Dispose();
            Assert.Contains("\"operation\":\"启动\"", File.ReadLines(diagnostics.LogPath).First());
            Assert.Equal(1, Count(diagnostics, "\"severity\":\"INFO\",\"operation\":\"遥测连接\",\"message\":\"已连接\""));
            Assert.Equal(1, Count(diagnostics, "\"severity\":\"ERROR\",\"operation\":\"遥测解析\",\"message\":\"坏帧\""));
            Assert.Equal(1, Count(diagnostics, "{\"operation\":\"repeated-errors-merged\",\"count\":1}"));
            Assert.Equal(1, Count(diagnostics, "\"operation\":\"退出\""));
            // An ordinary InvalidOperationException is logged but produces no crash package.
            Assert.Empty(Directory.GetFiles(root, "crash-*.zip"));
        }

        [Fact]
        public void RuntimeLog_SwitchesToFallbackWhenPrimaryCannotBeWritten()
        {
            Directory.CreateDirectory(root);
            string blocked = Path.Combine(root, "blocked"), fallback = Path.Combine(root, "fallback");
            // A plain file at the primary path means no directory can be created there, which
            // forces the switch to the fallback.
            File.WriteAllText(blocked, "");
            var diagnostics = new StationDiagnostics("test", blocked, fallback, false);
            Assert.Equal(fallback, StationDiagnostics.ActiveLogDirectory);
            diagnostics.Dispose();
            Assert.Equal(fallback, Path.GetDirectoryName(diagnostics.LogPath));
            Assert.Equal(1, Count(diagnostics, "\"operation\":\"诊断目录\",\"message\":\"主诊断目录不可写"));
        }

        [Fact]
        public async Task Run_ReturnsResultsAndLogsFailuresUnderCaller()
        {
            var diagnostics = new StationDiagnostics("test", root, false);
            await StationDiagnostics.Run(() => { });
            Assert.Equal(42, await StationDiagnostics.Run(() => 42));
            await Assert.ThrowsAsync<InvalidOperationException>(() => StationDiagnostics.Run(() => { throw new InvalidOperationException("a"); }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => StationDiagnostics.Run<int>(() => { throw new InvalidOperationException("b"); }));
            diagnostics.Dispose();
            // Only the two throwing calls are logged, under "后台/" plus the calling method's name;
            // the successful void and int calls add no error lines.
            Assert.Equal(2, Count(diagnostics, "\"severity\":\"ERROR\",\"operation\":\"后台/Run_ReturnsResultsAndLogsFailuresUnderCaller\""));
        }

        [Fact]
        public async Task CrashPackage_HoldsStateAndLogAndIsThrottled()
        {
            var diagnostics = new StationDiagnostics("test", root, false);
            StationDiagnostics.RecordSeriousFailure("点火控制", new InvalidOperationException("一"));
            // Waiting here lets the first package finish before the second failure, so the single
            // zip found later shows the second was throttled, not merely still pending.
            await diagnostics.PendingIncident;
            StationDiagnostics.RecordSeriousFailure("点火控制", new InvalidOperationException("二"));
            await diagnostics.PendingIncident;
            diagnostics.Dispose();
            string package = Assert.Single(Directory.GetFiles(root, "crash-*.zip"));
            Assert.Equal(diagnostics.LastPackagePath, package);
            // The package holds the state snapshot first, then a copy of the runtime log under its
            // own file name.
            using (var zip = new ZipArchive(File.OpenRead(package)))
                Assert.Equal(new[] { "现场.json", Path.GetFileName(diagnostics.LogPath) }, zip.Entries.Select(e => e.Name));
        }

        [Fact]
        public async Task RecordException_WritesCrashPackageOnlyForCodeDefects()
        {
            var diagnostics = new StationDiagnostics("test", root, false);
            StationDiagnostics.RecordException("遥测解析", new InvalidOperationException("坏帧"));
            await diagnostics.PendingIncident;
            Assert.Empty(Directory.GetFiles(root, "crash-*.zip"));
            // Unlike the InvalidOperationException above, a NullReferenceException counts as a
            // code defect and yields a package.
            StationDiagnostics.RecordException("遥测解析", new NullReferenceException());
            await diagnostics.PendingIncident;
            diagnostics.Dispose();
            Assert.Single(Directory.GetFiles(root, "crash-*.zip"));
        }

        [Fact]
        public async Task UiException_IsLoggedWithCrashPackage()
        {
            var diagnostics = new StationDiagnostics("test", root, true);
            // Raises the Windows Forms ThreadException event, which the diagnostics handles
            // because it was built with true here.
            Application.OnThreadException(new InvalidOperationException("按钮处理失败"));
            await diagnostics.PendingIncident;
            diagnostics.Dispose();
            Assert.Equal(1, Count(diagnostics, "\"operation\":\"界面未处理异常，功能状态待确认\""));
            Assert.Single(Directory.GetFiles(root, "crash-*.zip"));
        }

        [Fact]
        public void CleanUp_KeepsFiveNewestLogsAndNoneOlderThanFourteenDays()
        {
            // Five old logs aged 1 to 5 hours plus this run's own log make six; keeping five
            // removes only the 5-hour one.
            Assert.Equal(new[] { 1, 2, 3, 4 }, OldLogsLeftAfterRun(Path.Combine(root, "count"), 1, 2, 3, 4, 5));
            // 15 * 24 = 360 hours is past fourteen days, so that log goes even though the count
            // limit is not reached.
            Assert.Equal(new[] { 1 }, OldLogsLeftAfterRun(Path.Combine(root, "age"), 1, 15 * 24));
        }

        private static int[] OldLogsLeftAfterRun(string directory, params int[] ageHours)
        {
            Directory.CreateDirectory(directory);
            foreach (int age in ageHours)
            {
                string file = Path.Combine(directory, "runtime-old-" + age + ".jsonl");
                File.WriteAllText(file, "");
                // Ages are expressed only through the last-write time.
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-age));
            }
            new StationDiagnostics("test", directory, false).Dispose();
            // Substring(12) skips the 12 characters of "runtime-old-", recovering the age from
            // each surviving name.
            return Directory.GetFiles(directory, "runtime-old-*.jsonl").Select(f => int.Parse(Path.GetFileNameWithoutExtension(f).Substring(12))).OrderBy(a => a).ToArray();
        }
    }
}
