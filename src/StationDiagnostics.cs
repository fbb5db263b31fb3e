/*
 * Records runtime diagnostics as JSON lines through a bounded queue that one background writer
 * thread drains, and writes zip crash packages after serious failures. Static entry points
 * (RecordException, Note, Measure, Run) forward to the most recently constructed instance held in
 * active. Enqueue builds and serializes each entry on the caller's thread, while WriteLoop alone
 * writes, flushes, rotates and reopens the log file. Optional hooks capture UI-thread, unhandled
 * and unobserved task exceptions and set IntegrityUnknown, so later entries report an unknown
 * program state. Dispose or a fatal exception completes adding to the queue and waits briefly for
 * the writer and for any pending crash package.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    internal sealed class StationDiagnostics : IDisposable
    {
        /// <summary>
        /// Page, Dpi and UiEvidence are copied into every log entry and crash package at the moment
        /// each one is built, so their values at failure time are what get recorded.
        /// </summary>
        internal static volatile string Page = "启动";
        internal static int Dpi = 96;
        internal static volatile string UiEvidence = "尚无页面交接记录";
        /// <summary>
        /// Set by every serious-failure path and cleared only when a new instance is constructed.
        /// While it is true, entries carry programState "unknown-needs-verification".
        /// </summary>
        internal static volatile bool IntegrityUnknown;
        /// <summary>
        /// Target of all static calls: the last instance constructed wins. Dispose clears it only
        /// if it still points to that instance.
        /// </summary>
        private static StationDiagnostics active;

        /// <summary>
        /// Holds at most 512 serialized lines. Enqueue never blocks on it: when it is full, entries
        /// are counted in dropped instead of being added.
        /// </summary>
        private readonly BlockingCollection<string> queue = new BlockingCollection<string>(512);
        /// <summary>
        /// Set in WriteLoop's finally, so shutdown paths can wait for the writer with a timeout.
        /// </summary>
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private readonly Thread writer;
        private readonly string version;
        private readonly string primaryDirectory;
        private readonly string fallbackDirectory;
        /// <summary>
        /// OpenLog can switch this from the writer thread while crash packaging and
        /// ActiveLogDirectory read it on other threads.
        /// </summary>
        private volatile string directory;
        /// <summary>
        /// dropped and repeated are swapped to zero by the writer thread, which then writes one
        /// summary line for each nonzero count.
        /// </summary>
        private int dropped;
        private readonly ConcurrentDictionary<string, int> recentErrors = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// writingCrashPackage is a 0/1 flag set with Interlocked, so only one crash package is
        /// written at a time.
        /// </summary>
        private int repeated, writingCrashPackage;
        private long sequence;
        private int lastUiNotice;
        /// <summary>
        /// Together with hasIncident, this limits automatic crash packages to one per 10 seconds.
        /// </summary>
        private int lastIncidentTick;
        private int logRotationPart;
        private StreamWriter currentOutput;
        private bool hasIncident;

        internal string LogPath { get; private set; }
        internal string LastPackagePath { get; private set; }
        internal string StorageError { get; private set; }
        internal Task PendingIncident { get; private set; }
        /// <summary>
        /// Falls back to the Diagnostics folder under the application base directory when no
        /// instance is active.
        /// </summary>
        internal static string ActiveLogDirectory
        {
            get
            {
                var current = active;
                return current == null ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Diagnostics") : current.directory;
            }
        }

        /// <summary>
        /// With no target, logs go to Diagnostics under the base directory, with a fallback under
        /// LocalApplicationData. An explicit target gets no fallback.
        /// </summary>
        internal StationDiagnostics(string applicationVersion, string targetDirectory, bool hooks)
            : this(applicationVersion,
                   targetDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Diagnostics"),
                   targetDirectory == null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaterRocketGroundStation", "Diagnostics") : null,
                   hooks) { }
        internal StationDiagnostics(string applicationVersion, string primary, string fallback, bool hooks)
        {
            version = applicationVersion;
            primaryDirectory = primary;
            fallbackDirectory = fallback;
            directory = primaryDirectory;
            // Gives LogPath a value even if both OpenLog attempts fail. A successful OpenLog
            // overwrites it.
            LogPath = Path.Combine(primaryDirectory, "runtime-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + "-" + Process.GetCurrentProcess().Id + ".jsonl");
            currentOutput = OpenLog(primaryDirectory, null);
            // The note text is built before the call, so it still contains the primary directory's
            // error message, which a successful OpenLog then clears.
            if (currentOutput == null && fallbackDirectory != null) currentOutput = OpenLog(fallbackDirectory, "主诊断目录不可写（" + StorageError + "），已切换备用目录继续记录");
            active = this;
            IntegrityUnknown = false;
            // A completed task, so QueueSeriousFailure's IsCompleted test passes before any
            // incident has run.
            PendingIncident = Task.FromResult(0);
            // Started after currentOutput is set, because WriteLoop reads it once. If it is still
            // null, the loop starts in reopen mode.
            writer = new Thread(WriteLoop) { IsBackground = true, Name = "Station error log" };
            writer.Start();
            if (hooks)
            {
                Application.ThreadException += UiException;
                AppDomain.CurrentDomain.UnhandledException += FatalException;
                TaskScheduler.UnobservedTaskException += UnobservedException;
            }
            Enqueue("INFO", "启动", "程序开始运行", null);
        }

        /// <summary>
        /// On success, also moves directory and LogPath to the new folder, so cleanup and crash
        /// packages follow it. On failure, stores the message in StorageError and returns null.
        /// </summary>
        private StreamWriter OpenLog(string dir, string switchNote)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "runtime-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + "-" + Process.GetCurrentProcess().Id + ".jsonl");
                var output = new StreamWriter(path, false, new UTF8Encoding(false));
                directory = dir;
                LogPath = path;
                StorageError = null;
                if (switchNote != null) Enqueue("INFO", "诊断目录", switchNote, null);
                return output;
            }
            catch (Exception ex) { StorageError = ex.Message; return null; }
        }

        /// <summary>
        /// Tries the directory currently in use first, then the other one. For example, after a
        /// switch to the fallback it tries the fallback and then the primary. A note is logged only
        /// when the reopened file is outside the primary directory.
        /// </summary>
        private StreamWriter ReopenAfterFailure()
        {
            string firstDirectory = directory == primaryDirectory ? primaryDirectory : fallbackDirectory;
            string secondDirectory = directory == primaryDirectory ? fallbackDirectory : primaryDirectory;
            foreach (var item in new[] { firstDirectory, secondDirectory })
            {
                // The fallback is null when an explicit target was given, so only one directory is
                // tried.
                if (item == null) continue;
                var writerOutput = OpenLog(item, item != primaryDirectory ? "诊断写入此前失败，已切换备用目录继续记录" : null);
                if (writerOutput != null) return writerOutput;
            }
            return null;
        }

        /// <summary>
        /// Logs every exception. Only null-reference, index-out-of-range and access-violation
        /// exceptions also mark integrity unknown and request a crash package.
        /// </summary>
        internal static void RecordException(string operation, Exception exception)
        {
            var diagnostics = active; if (diagnostics == null || exception == null) return;
            diagnostics.Enqueue("ERROR", operation, exception.Message, exception);
            if (exception is NullReferenceException || exception is IndexOutOfRangeException || exception is AccessViolationException)
                diagnostics.QueueSeriousFailure(exception);
        }
        /// <summary>
        /// Unlike RecordException, this always marks integrity unknown and requests a package,
        /// whatever the exception type.
        /// </summary>
        internal static void RecordSeriousFailure(string operation, Exception error)
        {
            var diagnostics = active; if (diagnostics != null) diagnostics.CaptureSeriousFailure(operation, error);
        }
        internal static void Note(string operation, string message)
        {
            var diagnostics = active; if (diagnostics != null) diagnostics.Enqueue("INFO", operation, message, null);
        }

        /// <summary>
        /// Disposal logs the elapsed time only at or above the threshold. With the default 50 ms, a
        /// 73.4 ms stage logs "elapsedMs=73.4" and a 12 ms stage logs nothing.
        /// </summary>
        private sealed class Stage : IDisposable
        {
            private readonly string operation;
            private readonly int threshold;
            private readonly Stopwatch clock = Stopwatch.StartNew();
            internal Stage(string name, int minimumMs) { operation = name; threshold = minimumMs; }
            public void Dispose()
            {
                clock.Stop();
                if (clock.ElapsedMilliseconds >= threshold)
                    Note(operation, "elapsedMs=" + clock.Elapsed.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture));
            }
        }
        internal static IDisposable Measure(string operation, int minimumMs = 50)
        {
            return new Stage(operation, minimumMs);
        }
        /// <summary>
        /// Times the action under the caller's member name with a background prefix. Cancellations
        /// are rethrown unlogged; other exceptions are logged and rethrown, so the returned task
        /// still faults.
        /// </summary>
        internal static Task Run(Action action, [CallerMemberName] string operation = null)
        {
            return Task.Run(() =>
            {
                using (Measure("后台/" + operation)) try { action(); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { RecordException("后台/" + operation, ex); throw; }
            });
        }
        /// <summary>
        /// Same as the non-generic Run, but the task carries the action's result.
        /// </summary>
        internal static Task<T> Run<T>(Func<T> action, [CallerMemberName] string operation = null)
        {
            return Task.Run(() =>
            {
                using (Measure("后台/" + operation)) try { return action(); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { RecordException("后台/" + operation, ex); throw; }
            });
        }
        /// <summary>
        /// Captures the exception as a serious failure, then marks it observed.
        /// </summary>
        private void UnobservedException(object sender, UnobservedTaskExceptionEventArgs e)
        { CaptureSeriousFailure("后台/未观察任务，状态未知", e.Exception); e.SetObserved(); }
        internal void CaptureSeriousFailure(string operation, Exception error)
        { IntegrityUnknown = true; Enqueue("ERROR", operation, error.Message, error); QueueSeriousFailure(error); }

        /// <summary>
        /// Under the recentErrors lock, starts a package task only if none is running and none
        /// started in the last 10 seconds. Requests made in between are dropped, not queued. The
        /// unchecked subtraction keeps the interval correct when TickCount wraps.
        /// </summary>
        private void QueueSeriousFailure(Exception error)
        {
            IntegrityUnknown = true;
            lock (recentErrors)
            {
                int now = Environment.TickCount;
                if (!PendingIncident.IsCompleted || (hasIncident && unchecked(now - lastIncidentTick) < 10000)) return;
                hasIncident = true; lastIncidentTick = now;
                PendingIncident = Task.Run(() => WriteCrashPackage(error));
            }
        }

        /// <summary>
        /// Returns the package path, or null if another write is in progress or this one failed.
        /// The zip holds a state JSON plus the last 512 KB of the three newest runtime logs.
        /// Afterwards every crash zip beyond the three newest is deleted, and deletion errors are
        /// ignored.
        /// </summary>
        internal string WriteCrashPackage(Exception exception)
        {
            if (Interlocked.CompareExchange(ref writingCrashPackage, 1, 0) != 0) return null;
            try
            {
                Directory.CreateDirectory(directory);
                // CreateNew plus six random hex characters keeps two packages made in the same
                // millisecond from overwriting each other.
                string packagePath = Path.Combine(directory, "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".zip");
                using (var fs = new FileStream(packagePath, FileMode.CreateNew, FileAccess.Write))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    using (var stateEntry = zip.CreateEntry("现场.json").Open())
                    using (var state = new StreamWriter(stateEntry, new UTF8Encoding(false)))
                        state.Write(new JavaScriptSerializer().Serialize(new { timeUtc = DateTime.UtcNow.ToString("o"), version, page = Page, dpi = Dpi, system = Environment.OSVersion.VersionString, process64 = Environment.Is64BitProcess, uiEvidence = UiEvidence, programState = "unknown-needs-verification", exception = exception == null ? "unknown" : exception.ToString(), boundary = "Managed exception + bounded log tail; no process memory, camera image or telemetry file" }));
                    // Sharing Write and Delete lets this read the log that the writer thread still
                    // holds open.
                    foreach (var file in new DirectoryInfo(directory).GetFiles("runtime-*.jsonl").OrderByDescending(f => f.LastWriteTimeUtc).Take(3))
                    using (var input = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var output = zip.CreateEntry(file.Name).Open())
                    {
                        // Seeks to the tail: a 2 MB file is copied from the 1.5 MB offset, and a
                        // file under 512 KB is copied from 0.
                        input.Position = Math.Max(0, input.Length - 512 * 1024);
                        var buffer = new byte[8192]; int remaining = 512 * 1024;
                        while (remaining > 0)
                        {
                            int read = input.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                            if (read <= 0) break;
                            output.Write(buffer, 0, read); remaining -= read;
                        }
                    }
                }
                foreach (var old in new DirectoryInfo(directory).GetFiles("crash-*.zip").OrderByDescending(f => f.LastWriteTimeUtc).Skip(3)) try { old.Delete(); } catch { }
                LastPackagePath = packagePath; StorageError = null; return packagePath;
            }
            catch (Exception ex) { StorageError = ex.Message; Enqueue("ERROR", "保存现场包失败", ex.Message, ex); return null; }
            finally { Interlocked.Exchange(ref writingCrashPackage, 0); }
        }

        /// <summary>
        /// Runs on the caller's thread and swallows every error, so logging never throws into
        /// callers. An exception with the same page, operation, type and message within 1000 ms is
        /// only counted in repeated. The key map is cleared entirely once it holds more than 128
        /// keys.
        /// </summary>
        private void Enqueue(string severity, string operation, string message, Exception exception)
        {
            try
            {
                string text = message ?? string.Empty;
                if (exception != null)
                {
                    string repeatKey = Page + operation + exception.GetType().FullName + text;
                    int tick = Environment.TickCount, oldTick;
                    if (recentErrors.TryGetValue(repeatKey, out oldTick) && unchecked(tick - oldTick) < 1000)
                    { Interlocked.Increment(ref repeated); return; }
                    if (recentErrors.Count > 128) recentErrors.Clear();
                    recentErrors[repeatKey] = tick;
                }
                // Checked before serialization so a full queue costs nothing more. A TryAdd that
                // loses a race is still counted as dropped below.
                if (queue.Count >= queue.BoundedCapacity) { Interlocked.Increment(ref dropped); return; }
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Only the message has the profile path replaced. Stack text is recorded as is,
                // capped at 8192 characters, and the message is capped at 2048.
                if (!string.IsNullOrEmpty(profile)) text = text.Replace(profile, "%UserProfile%");
                var entry = new
                {
                    sequence = Interlocked.Increment(ref sequence), thread = Thread.CurrentThread.ManagedThreadId,
                    timeUtc = DateTime.UtcNow.ToString("o"), version, page = Page,
                    system = Environment.OSVersion.VersionString, process64 = Environment.Is64BitProcess, dpi = Dpi,
                    uiEvidence = UiEvidence, programState = IntegrityUnknown ? "unknown-needs-verification" : "no-unhandled-failure-observed",
                    severity, operation,
                    message = text.Substring(0, Math.Min(2048, text.Length)),
                    exception = exception == null ? "" : exception.GetType().FullName,
                    stack = exception == null ? "" : (exception.StackTrace ?? "").Substring(0, Math.Min(8192, (exception.StackTrace ?? "").Length))
                };
                // Entries arriving after CompleteAdding are counted as dropped.
                if (queue.IsAddingCompleted || !queue.TryAdd(new JavaScriptSerializer().Serialize(entry))) Interlocked.Increment(ref dropped);
            }
            catch { }
        }

        /// <summary>
        /// The only code that writes log lines. With an open file it blocks until an item arrives
        /// or adding completes. Without one, it polls every 500 ms and tries to reopen only when a
        /// line arrives, writing that line if reopening succeeds.
        /// </summary>
        private void WriteLoop()
        {
            try
            {
                var output = currentOutput;
                var flush = Stopwatch.StartNew();
                // Old logs are cleaned at startup only when a file actually opened.
                if (output != null) CleanOldLogs(directory);
                while (true)
                {
                    string line;
                    if (output == null)
                    {
                        // 写入失败后不把队列永久标为死队列；记录期间到达的退出信号也不会被跳过。
                        if (!queue.TryTake(out line, 500))
                        {
                            // Exits only once adding has completed and the queue is empty, so a
                            // shutdown signal is still honoured while no file is open.
                            if (queue.IsAddingCompleted && queue.Count == 0) break;
                            continue;
                        }
                        output = ReopenAfterFailure();
                        if (output == null) continue;
                    }
                    else if (!queue.TryTake(out line, -1)) break;
                    try
                    {
                        output.WriteLine(line);
                        // The counters are reported only after a successful write, so losses
                        // during an outage show up in whichever file is open next.
                        int lost = Interlocked.Exchange(ref dropped, 0);
                        if (lost > 0) output.WriteLine("{\"operation\":\"diagnostic-queue-full\",\"dropped\":" + lost + "}");
                        int merged = Interlocked.Exchange(ref repeated, 0);
                        if (merged > 0) output.WriteLine("{\"operation\":\"repeated-errors-merged\",\"count\":" + merged + "}");
                    }
                    catch (Exception ex)
                    {
                        // Dropping the writer makes the next item go through ReopenAfterFailure.
                        StorageError = ex.Message;
                        try { output.Dispose(); } catch { }
                        output = null;
                        continue;
                    }
                    try
                    {
                        // Flushes when the queue drains, or at least every 250 ms under steady
                        // load.
                        if (queue.Count == 0 || flush.ElapsedMilliseconds > 250) { output.Flush(); flush.Restart(); }
                        // Rotates at 2 MB. The name grows with each rotation: run-123.jsonl
                        // becomes run-123-1.jsonl, then run-123-1-2.jsonl, because LogPath is
                        // updated each time. Cleanup runs before the new file is created.
                        if (output.BaseStream.Length >= 2 * 1024 * 1024)
                        {
                            output.Dispose(); CleanOldLogs(directory);
                            string rotated = Path.Combine(directory, Path.GetFileNameWithoutExtension(LogPath) + "-" + (++logRotationPart) + ".jsonl");
                            output = new StreamWriter(rotated, false, new UTF8Encoding(false)); LogPath = rotated;
                        }
                    }
                    catch (Exception ex)
                    {
                        StorageError = ex.Message;
                        try { output.Dispose(); } catch { }
                        output = null;
                    }
                }
                // Disposes the open file and runs a final cleanup on the way out.
                if (output != null) output.Dispose();
                CleanOldLogs(directory);
            }
            catch (Exception ex) { StorageError = ex.Message; }
            finally { stopped.Set(); }
        }

        /// <summary>
        /// Sorts newest first and deletes any runtime log past the fifth or older than 14 days,
        /// including logs from other processes in the folder. All errors are ignored.
        /// </summary>
        private void CleanOldLogs(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                var files = new DirectoryInfo(dir).GetFiles("runtime-*.jsonl"); Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                DateTime cutoff = DateTime.UtcNow.AddDays(-14);
                for (int i = 0; i < files.Length; i++) if (i >= 5 || files[i].LastWriteTimeUtc < cutoff) try { files[i].Delete(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Beyond capturing the failure, shows at most one notice per 10 seconds. The notice waits
        /// for the pending incident task so it can report the package path or the storage error.
        /// </summary>
        private void UiException(object sender, ThreadExceptionEventArgs e)
        {
            // 发生代码缺陷后，失败点之后的后续状态不能再被软件本身用来证明可用。
            CaptureSeriousFailure("界面未处理异常，功能状态待确认", e.Exception);
            int now = Environment.TickCount;
            // A lastUiNotice of 0 means no notice has been shown yet.
            if (unchecked(now - lastUiNotice) < 10000 && lastUiNotice != 0) return;
            lastUiNotice = now;
            // The first live form becomes the owner. With no usable form, nothing is shown.
            var owner = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && !f.IsDisposed);
            var incident = PendingIncident;
            if (incident != null)
                incident.ContinueWith(_ =>
                {
                    string result = StorageError != null ? "现场包保存失败：" + StorageError : "现场包：" + (LastPackagePath ?? "未生成，请检查目录写入权限");
                    // BeginInvoke marshals the box onto the owner's UI thread from the
                    // continuation's thread. If the form is no longer usable, the call is skipped.
                    if (owner != null)
                        try { owner.BeginInvoke((MethodInvoker)(() => StationMessageBox.Show("本次操作发生程序异常，功能状态尚未确认。请重新启动后再继续试验。\r\n" + result + "\r\n日志与现场包目录：" + directory, "地面站程序异常", MessageBoxButtons.OK, MessageBoxIcon.Error))); }
                        catch (InvalidOperationException) { }
                });
        }

        /// <summary>
        /// Logs the exception and completes the queue so the writer drains and exits, then waits up
        /// to 300 ms. When the process is terminating, it waits up to 300 ms for a running package
        /// and writes one directly; if a package is still in progress, the guard makes that call
        /// return null.
        /// </summary>
        private void FatalException(object sender, UnhandledExceptionEventArgs e)
        {
            IntegrityUnknown = true;
            RecordException("进程未处理异常（终止=" + e.IsTerminating + "）", e.ExceptionObject as Exception);
            queue.CompleteAdding();
            stopped.WaitOne(300);
            if (e.IsTerminating)
            {
                if (PendingIncident != null && !PendingIncident.IsCompleted) try { PendingIncident.Wait(300); } catch { }
                WriteCrashPackage(e.ExceptionObject as Exception);
            }
        }

        /// <summary>
        /// Handlers are removed first so no new captures start. The exit entry is queued before
        /// CompleteAdding, since entries added afterwards are dropped. The writer and the pending
        /// package each get up to 500 ms.
        /// </summary>
        public void Dispose()
        {
            Application.ThreadException -= UiException;
            AppDomain.CurrentDomain.UnhandledException -= FatalException;
            TaskScheduler.UnobservedTaskException -= UnobservedException;
            Enqueue("INFO", "退出", IntegrityUnknown ? "进程退出，异常后的功能状态未确认" : "进程退出，未观察到未处理异常", null);
            queue.CompleteAdding();
            stopped.WaitOne(500);
            if (PendingIncident != null) try { PendingIncident.Wait(500); } catch { }
            if (ReferenceEquals(active, this)) active = null;
        }
    }
}
