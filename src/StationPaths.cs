/*
 * Tracks recorded data and video files with their UTC time spans and keeps a ".wrpair" JSON
 * manifest beside each data file, listing the videos whose spans overlap it. Register updates the
 * shared entry list under gate and chains a WriteManifests run onto PendingWrite, so manifest
 * writes run one after another off the caller's thread, each on a snapshot of the list. Read and
 * ResolveVideo check a manifest against its data file and turn a stored relative reference into an
 * existing video path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// Read accepts a manifest only if FormatVersion is 1 and SourceFile and SourceLength match the
    /// data file.
    /// </summary>
    internal sealed class RecordingPairManifest
    {
        public int FormatVersion = 1;
        public string SourceFile, SourceId, OriginUtc;
        public long SourceLength;
        public List<RecordingVideoReference> Videos = new List<RecordingVideoReference>();
    }
    internal sealed class RecordingVideoReference
    {
        public string File, RecordingId, StartUtc, EndUtc;
        /// <summary>
        /// Data start minus video start. A video starting at 12:00:00 and data starting at 12:00:05
        /// give 5.
        /// </summary>
        public double OffsetSeconds;
    }

    internal sealed class StationRecordingPairs
    {
        /// <summary>
        /// An End of DateTime.MinValue means the recording has no end time yet.
        /// </summary>
        private sealed class Entry { internal string File, Id; internal bool Video; internal DateTime Start, End; }
        private readonly List<Entry> entries = new List<Entry>();
        private readonly object gate = new object(), writeGate = new object();
        /// <summary>
        /// Each registration appends a continuation, and ContinueWith runs whatever the previous
        /// write's outcome was.
        /// </summary>
        internal Task PendingWrite = Task.FromResult(0);

        internal void Register(string file, bool video, DateTime start, DateTime end)
        {
            if (string.IsNullOrEmpty(file) || start == DateTime.MinValue) return;
            lock (gate)
            {
                file = Path.GetFullPath(file);
                // Matches full paths case-insensitively. Re-registering a file updates its times
                // but keeps its Id, so the references in manifests stay the same.
                var entry = entries.FirstOrDefault(e => string.Equals(e.File, file, StringComparison.OrdinalIgnoreCase));
                if (entry == null) entries.Add(entry = new Entry { File = file, Id = Guid.NewGuid().ToString("N"), Video = video });
                entry.Start = start.ToUniversalTime(); entry.End = end == DateTime.MinValue ? end : end.ToUniversalTime();
                // Keeps the 128 earliest-inserted entries' successors by trimming from the front.
                // A re-registered entry keeps its original position.
                if (entries.Count > 128) entries.RemoveRange(0, entries.Count - 128);
                PendingWrite = PendingWrite.ContinueWith(_ => WriteManifests(), TaskScheduler.Default);
            }
        }
        private void WriteManifests()
        {
            lock (writeGate)
            {
                List<Entry> copy;
                // Writing from a copy avoids holding gate during file I/O.
                lock (gate) copy = entries.Select(e => new Entry { File = e.File, Id = e.Id, Video = e.Video, Start = e.Start, End = e.End }).ToList();
                foreach (var data in copy.Where(e => !e.Video))
                {
                    try
                    {
                        if (!File.Exists(data.File)) continue;
                        var manifest = new RecordingPairManifest { SourceFile = Path.GetFileName(data.File), SourceId = data.Id, OriginUtc = data.Start.ToString("o"), SourceLength = new FileInfo(data.File).Length };
                        // An open-ended data span reaches MaxValue. A video overlaps when it
                        // starts by the data's end and is either open-ended or ends at or after
                        // the data's start.
                        DateTime dataEnd = data.End == DateTime.MinValue ? DateTime.MaxValue : data.End;
                        foreach (var video in copy.Where(v => v.Video && v.Start <= dataEnd && (v.End == DateTime.MinValue || v.End >= data.Start)))
                        {
                            if (!File.Exists(video.File)) continue;
                            // Relative to the data file's folder and unescaped. Data in D:\runs
                            // with a video at D:\runs\cam\a.mp4 gives "cam/a.mp4".
                            var relative = Uri.UnescapeDataString(new Uri(Path.GetDirectoryName(data.File) + Path.DirectorySeparatorChar).MakeRelativeUri(new Uri(video.File)).ToString());
                            manifest.Videos.Add(new RecordingVideoReference { File = relative, RecordingId = video.Id, StartUtc = video.Start.ToString("o"), EndUtc = video.End == DateTime.MinValue ? "" : video.End.ToString("o"), OffsetSeconds = (data.Start - video.Start).TotalSeconds });
                        }
                        // Written to a unique temp file, then replaced or moved over the target so
                        // readers see a complete file. The finally removes any temp file left
                        // behind.
                        string target = data.File + ".wrpair", temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try
                        {
                            File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(manifest), new UTF8Encoding(false));
                            if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
                        }
                        finally { if (File.Exists(temporary)) File.Delete(temporary); }
                    }
                    catch (Exception ex) { StationDiagnostics.RecordException("录像配对清单保存", ex); }
                }
            }
        }
        /// <summary>
        /// Returns null when either file is missing, the manifest exceeds 256 KB, or its version,
        /// file name or length do not match. A data file that grew after the last write is rejected
        /// until its manifest is rewritten.
        /// </summary>
        internal static RecordingPairManifest Read(string source)
        {
            try
            {
                string path = source + ".wrpair";
                if (!File.Exists(source) || !File.Exists(path) || new FileInfo(path).Length > 256 * 1024) return null;
                var manifest = new JavaScriptSerializer().Deserialize<RecordingPairManifest>(File.ReadAllText(path, Encoding.UTF8));
                return manifest != null && manifest.FormatVersion == 1 && manifest.SourceFile == Path.GetFileName(source) && manifest.SourceLength == new FileInfo(source).Length ? manifest : null;
            }
            catch (Exception ex) { StationDiagnostics.RecordException("录像配对清单读取", ex); return null; }
        }
        internal static string ResolveVideo(string source, RecordingVideoReference video)
        {
            try
            {
                // Only relative references are resolved. Absolute URIs and rooted paths (a drive
                // root, a network share) are refused.
                if (video == null || string.IsNullOrWhiteSpace(video.File) || Uri.IsWellFormedUriString(video.File, UriKind.Absolute) || Path.IsPathRooted(video.File)) return null;
                string sourceDirectory = Path.GetDirectoryName(Path.GetFullPath(source));
                // Forward slashes are converted and ".." segments are resolved by GetFullPath.
                // Only the four listed extensions are accepted, and only for a file that exists.
                string path = Path.GetFullPath(Path.Combine(sourceDirectory, video.File.Replace('/', Path.DirectorySeparatorChar)));
                string extension = Path.GetExtension(path).ToLowerInvariant();
                return new[] { ".avi", ".mp4", ".wmv", ".mov" }.Contains(extension) && File.Exists(path) ? path : null;
            }
            catch { return null; }
        }
    }
}
