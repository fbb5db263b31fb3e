/*
 * Checks the pairing manifest that links a flight data file to the videos recorded alongside it.
 * Record registers files by relative path against a temporary current directory, in the order the
 * recorders use: start, then stop. The tests then read the ".wrpair" file written next to the
 * source, and check which videos are kept, how they are resolved back to full paths, and which
 * references or changed sources are refused.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

// The tests share process-wide state: the current directory, the active diagnostics and its
// exception hooks.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaterRocketGroundStation.Tests
{
    public sealed class StationRecordingPairsTests : IDisposable
    {
        /// <summary>
        /// The directory is created at once so the constructor can make it the current directory.
        /// </summary>
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wrgs-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly string previousDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// A fixed UTC instant keeps every offset below exact.
        /// </summary>
        private readonly DateTime start = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        private readonly string source;

        public StationRecordingPairsTests()
        {
            source = Path.Combine(root, "flight.csv");
            // Relative names registered in Record resolve against this temporary root.
            Environment.CurrentDirectory = root;
            Directory.CreateDirectory("v");
            foreach (var file in new[] { "flight.csv", "v/cam a.mp4", "late.mp4" }) File.WriteAllText(file, "x");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(root, true);
        }

        // Registers as the recorders do: each file when it starts, then again by the same
        // relative path when it stops.
        private void Record()
        {
            var pairs = new StationRecordingPairs();
            pairs.Register("flight.csv", false, start, DateTime.MinValue);
            pairs.Register("v/cam a.mp4", true, start.AddSeconds(-2.5), DateTime.MinValue);
            // This video starts at +30 s, after the flight file stops at +20 s, so it never
            // overlaps and is left out of the manifest.
            pairs.Register("late.mp4", true, start.AddSeconds(30), start.AddSeconds(40));
            pairs.Register("v/cam a.mp4", true, start.AddSeconds(-2.5), start.AddSeconds(20));
            pairs.Register("flight.csv", false, start, start.AddSeconds(20));
            // The manifest is written in the background; waiting here makes it readable by the
            // assertions.
            pairs.PendingWrite.Wait();
        }

        [Fact]
        public void Pairing_WritesOverlappingVideoOnceByRelativePath()
        {
            Record();
            var manifest = new JavaScriptSerializer().Deserialize<RecordingPairManifest>(File.ReadAllText(source + ".wrpair"));
            Assert.Equal("flight.csv", manifest.SourceFile);
            var video = Assert.Single(manifest.Videos);
            Assert.Equal("v/cam a.mp4", video.File);
            Assert.Equal(32, video.RecordingId.Length);
            // EndUtc is filled because the stop registration supplied an end time.
            Assert.NotEqual("", video.EndUtc);
            // The video started 2.5 s before the flight file, giving start minus video start =
            // 2.5.
            Assert.Equal(2.5, video.OffsetSeconds);
        }

        [Fact]
        public void ReadBack_GivesManifestAndResolvesVideo()
        {
            Record();
            var manifest = StationRecordingPairs.Read(source);
            // The stored relative path is resolved from the source file's directory, giving
            // root\v\cam a.mp4.
            Assert.Equal(Path.Combine(root, "v", "cam a.mp4"), StationRecordingPairs.ResolveVideo(source, manifest.Videos[0]));
        }

        [Fact]
        public void ReadAndResolve_RefuseChangedDataAbsoluteReferencesAndOtherExtensions()
        {
            Record();
            // Both files exist on disk, so each null below comes from the reference itself rather
            // than a missing file.
            File.WriteAllText("rtsp:cam.mp4", "x");
            File.WriteAllText("notes.txt", "x");
            Assert.Null(StationRecordingPairs.ResolveVideo(source, new RecordingVideoReference { File = "rtsp:cam.mp4" }));
            Assert.Null(StationRecordingPairs.ResolveVideo(source, new RecordingVideoReference { File = "notes.txt" }));
            // Refused although the file lies inside root, because the reference is absolute.
            Assert.Null(StationRecordingPairs.ResolveVideo(source, new RecordingVideoReference { File = Path.Combine(root, "late.mp4") }));
            // Appending data changes the source, and Read then returns null instead of a manifest
            // that no longer matches it.
            File.AppendAllText(source, "more");
            Assert.Null(StationRecordingPairs.Read(source));
        }

        [Fact]
        public void Register_IgnoresEmptyFileAndUnknownStart()
        {
            var pairs = new StationRecordingPairs();
            var before = pairs.PendingWrite;
            pairs.Register("", false, start, DateTime.MinValue);
            pairs.Register("flight.csv", false, DateTime.MinValue, DateTime.MinValue);
            // No new write task is started for an empty file name or an unknown start time.
            Assert.Same(before, pairs.PendingWrite);
        }
    }
}
