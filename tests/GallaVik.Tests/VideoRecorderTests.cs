/*
 * Drives the video recorder end to end with PatternCapture as its frame source. It covers Y4M and
 * WebM (through vpxenc) output, a new file on a capture size change, the configuration's range
 * checks and independent duplicates, start, stop and shutdown calls, and saving a single frame.
 * Config and Record hold the shared setup: start from the recorder's own configuration, start,
 * wait for Started, sleep, stop and wait for Stopped. AssertY4M then compares a written file byte
 * for byte with the frames the capture source kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GallaVik.Composer;
using GallaVik.Frames;
using GallaVik.Interfaces;
using Xunit;

namespace GallaVik.Tests
{
    public class VideoRecorderTests
    {
        /// <summary>
        /// Starts from the recorder's own defaults and sets scaling to 1, so files are expected at
        /// the capture source's full 64x48.
        /// </summary>
        internal static IVideoRecorderConfig Config(IVideoRecorder recorder, string dir, VideoRecordingOutputType type)
        {
            IVideoRecorderConfig config = recorder.CreateConfiguration();
            config.VideoOutputDirectory = dir;
            config.VideoOutputPrefix = "rec";
            config.VideoOutputType = type;
            config.VPXFilePath = "vpxenc";
            config.FrameScaling = 1;
            return config;
        }

        /// <summary>
        /// Records for the given time and returns the Started and Stopped events.
        /// </summary>
        internal static (VideoRecorderEventArgs started, VideoRecorderEventArgs stopped) Record(IVideoRecorder recorder, IVideoRecorderConfig config, int ms)
        {
            var events = new EventLog<VideoRecorderEventArgs>();
            recorder.VideoRecorderEvents += events.Add;
            Assert.True(recorder.StartVideoRecording(config));
            // A fresh EventLog is subscribed on each call, so only events raised after this point
            // can match.
            var started = events.WaitFor(e => e.EventType == VideoRecorderEventType.VideoRecordingStarted);
            Thread.Sleep(ms);
            recorder.StopVideoRecording();
            var stopped = events.WaitFor(e => e.EventType == VideoRecorderEventType.VideoRecordingStopped);
            return (started, stopped);
        }

        /// <summary>
        /// Checks a Y4M file against the frames that the capture source handed out.
        /// </summary>
        internal static void AssertY4M(string path, int width, int height, params VideoRecordingFrame_YCbCr[] frames)
        {
            byte[] data = File.ReadAllBytes(path);
            // The recorder's own header: one frame a second (F1:1), progressive, square pixels and
            // 4:4:4 chroma, so each plane is width x height bytes.
            string header = $"YUV4MPEG2 W{width} H{height} F1:1 Ip A1:1 C444\n";
            Assert.Equal(header, Encoding.ASCII.GetString(data, 0, header.Length));
            int plane = width * height, pos = header.Length;
            // The exact length shows no frame is missing or extra: at 64x48 a plane is 3072 bytes
            // and each frame takes 6 + 9216 = 9222.
            Assert.Equal(pos + frames.Length * (6 + 3 * plane), data.Length);
            foreach (var frame in frames)
            {
                Assert.Equal("FRAME\n", Encoding.ASCII.GetString(data, pos, 6));
                pos += 6;
                // Each frame's planes are stored whole, Y then Cb then Cr.
                Assert.Equal(frame.YPlane.Concat(frame.CbPlane).Concat(frame.CrPlane), data.Skip(pos).Take(3 * plane));
                pos += 3 * plane;
            }
        }

        [Fact]
        public void RecordsCapturedFramesToY4M()
        {
            string dir = TestFiles.NewFolder();
            var capture = new PatternCapture();
            using var recorder = VideoRecording.CreateVideoRecorder(capture, null);
            var (started, stopped) = Record(recorder, Config(recorder, dir, VideoRecordingOutputType.Y4M), 3500);

            string file = Directory.GetFiles(dir).Single();
            // The name is the prefix, an underscore, 8 digits, an underscore, 6 digits and the
            // .y4m extension.
            Assert.Matches(@"/rec_\d{8}_\d{6}\.y4m$", file);
            Assert.Equal(file, started.OutputFileName);
            Assert.Equal(file, stopped.OutputFileName);
            // At one frame a second, 3.5 seconds gives between 2 and 4 captures.
            Assert.InRange(capture.Frames.Count, 2, 4);
            // All kept frames are compared, so every capture must have been written once and in
            // order.
            AssertY4M(file, 64, 48, capture.Frames.ToArray());
        }

        [Fact]
        public void CapturesAtTheConfiguredFrameRate()
        {
            var capture = new PatternCapture();
            using var recorder = VideoRecording.CreateVideoRecorder(capture, null);
            // A caller's own record is accepted with its rate of 10, which the recorder's own
            // configuration refuses.
            var (started, _) = Record(recorder, new CallerVideoConfig { VideoOutputDirectory = TestFiles.NewFolder() }, 2500);

            Assert.Equal("YUV4MPEG2 W64 H48 F10:1 Ip A1:1 C444", File.ReadLines(started.OutputFileName).First());
            // At 10 frames a second, 2.5 seconds gives about 25 captures; the range leaves room
            // for timing.
            Assert.InRange(capture.Frames.Count, 10, 26);
        }

        [Fact]
        public void RecordsWebmThroughVpxenc()
        {
            string dir = TestFiles.NewFolder();
            var capture = new PatternCapture();
            using var recorder = VideoRecording.CreateVideoRecorder(capture, null);
            var (_, stopped) = Record(recorder, Config(recorder, dir, VideoRecordingOutputType.webm), 3000);

            Assert.EndsWith(".webm", stopped.OutputFileName);
            byte[] data = File.ReadAllBytes(stopped.OutputFileName);
            Assert.True(data.Length > 100);
            // Checks only that a file of some size was written and that it starts with the
            // expected four bytes, not what it holds.
            Assert.Equal(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }, data.Take(4));
        }

        [Fact]
        public void StartsANewFileWhenTheCaptureSizeChanges()
        {
            string dir = TestFiles.NewFolder();
            var capture = new PatternCapture();
            using var recorder = VideoRecording.CreateVideoRecorder(capture, null);
            var events = new EventLog<VideoRecorderEventArgs>();
            recorder.VideoRecorderEvents += events.Add;
            recorder.StartVideoRecording(Config(recorder, dir, VideoRecordingOutputType.Y4M));
            var first = events.WaitFor(e => e.EventType == VideoRecorderEventType.VideoRecordingStarted);
            Thread.Sleep(2500);
            // Narrowing the capture after 2.5 seconds, with frames already written at 64x48, must
            // make the recorder close that file and open another.
            capture.ScreenWidth = 32;
            var second = events.WaitFor(e => e.EventType == VideoRecorderEventType.VideoRecordingStarted && e.OutputFileName != first.OutputFileName);
            recorder.StopVideoRecording();
            events.WaitFor(e => e.EventType == VideoRecorderEventType.VideoRecordingStopped && e.OutputFileName == second.OutputFileName);

            // Splitting the kept frames by width shows that each frame went to the file for its
            // size.
            AssertY4M(first.OutputFileName, 64, 48, capture.Frames.Where(f => f.FrameWidth == 64).ToArray());
            AssertY4M(second.OutputFileName, 32, 48, capture.Frames.Where(f => f.FrameWidth == 32).ToArray());
        }

        [Fact]
        public void ConfigurationSettersRefuseOutOfRangeValuesAndDuplicateIsIndependent()
        {
            using var recorder = VideoRecording.CreateVideoRecorder(new PatternCapture(), null);
            IVideoRecorderConfig config = recorder.CreateConfiguration();
            // Recorder defaults: scaling 2, one frame a second, WebM, a single file and a 2 minute
            // duration.
            Assert.Equal((2, 1, VideoRecordingOutputType.webm, RecordingFileCreationMode.SingleFile, TimeSpan.FromMinutes(2)),
                (config.FrameScaling, config.TargetFrameRate, config.VideoOutputType, config.RecordingFileCreationMode, config.RecordingFileCreationDuration));
            // Scaling 0 and 5, rates 0 and 2 and a duration of 4.9 seconds are refused, while
            // scaling 4 and a 5 second duration are accepted below.
            Assert.Throws<ArgumentException>(() => config.FrameScaling = 0);
            Assert.Throws<ArgumentException>(() => config.FrameScaling = 5);
            Assert.Throws<ArgumentException>(() => config.TargetFrameRate = 0);
            Assert.Throws<ArgumentException>(() => config.TargetFrameRate = 2);
            Assert.Throws<ArgumentException>(() => config.RecordingFileCreationDuration = TimeSpan.FromSeconds(4.9));
            config.FrameScaling = 4;
            config.RecordingFileCreationDuration = TimeSpan.FromSeconds(5);
            config.VideoOutputPrefix = "a";

            // Changes made to config after Duplicate must not reach the copy.
            IVideoRecorderConfig copy = config.Duplicate();
            config.FrameScaling = 1;
            config.VideoOutputPrefix = "b";
            Assert.Equal((4, "a", TimeSpan.FromSeconds(5)), (copy.FrameScaling, copy.VideoOutputPrefix, copy.RecordingFileCreationDuration));

            using var avRecorder = VideoRecording.CreateAudioVideoRecorder(new PatternCapture(), null);
            IAudioVideoRecorderConfig avConfig = avRecorder.CreateConfiguration();
            // Audio-video defaults: scaling 2, AudioSampleRateKhz 16000, two 16-bit channels, Ogg
            // Opus, and deleting the mux input files.
            Assert.Equal((2, 16000, 2, 16, AudioRecordingOutputType.OggOpus, true), (avConfig.VideoFrameScaling, avConfig.AudioSampleRateKhz,
                avConfig.AudioChannels, avConfig.AudioBitsPerSample, avConfig.AudioOutputType, avConfig.DeleteMuxInputFiles));
            Assert.Throws<ArgumentException>(() => avConfig.VideoFrameScaling = 5);
            Assert.Throws<ArgumentException>(() => avConfig.VideoTargetFrameRate = 2);
            Assert.Throws<ArgumentException>(() => avConfig.RecordingFileCreationDuration = TimeSpan.FromSeconds(1));
            avConfig.AudioChannels = 1;
            IAudioVideoRecorderConfig avCopy = avConfig.Duplicate();
            avConfig.AudioChannels = 2;
            Assert.Equal(1, avCopy.AudioChannels);
        }

        [Fact]
        public void LifecycleRefusesBadCallsAndReportsErrorsAndShutdown()
        {
            var capture = new PatternCapture();
            // It is disposed explicitly at the end, after Shutdown.
            var recorder = VideoRecording.CreateVideoRecorder(capture, null);
            var events = new EventLog<VideoRecorderEventArgs>();
            recorder.VideoRecorderEvents += events.Add;
            Assert.Throws<ArgumentNullException>(() => recorder.StartVideoRecording(null));

            string missing = Path.Combine(TestFiles.NewFolder(), "missing");
            // A missing output folder is not refused at start: the call returns true, and the
            // failure comes later as an Error event naming a file inside that folder, after which
            // the recorder is not recording.
            Assert.True(recorder.StartVideoRecording(Config(recorder, missing, VideoRecordingOutputType.Y4M)));
            var error = events.WaitFor(e => e.EventType == VideoRecorderEventType.VideoRecordingError);
            Assert.StartsWith(missing, error.OutputFileName);
            Assert.False(recorder.IsRecording);

            string dir = TestFiles.NewFolder();
            Assert.True(recorder.StartVideoRecording(Config(recorder, dir, VideoRecordingOutputType.Y4M)));
            events.WaitFor(e => e.EventType == VideoRecorderEventType.VideoRecordingStarted);
            Assert.True(recorder.IsRecording);
            // A second start while recording throws instead of returning false.
            Assert.Throws<InvalidOperationException>(() => recorder.StartVideoRecording(Config(recorder, dir, VideoRecordingOutputType.Y4M)));

            // Shutdown ends the running recording: both the Shutdown and Stopped events arrive,
            // and a later stop returns false because nothing is recording.
            Assert.True(recorder.Shutdown());
            events.WaitFor(e => e.EventType == VideoRecorderEventType.Shutdown);
            events.WaitFor(e => e.EventType == VideoRecorderEventType.VideoRecordingStopped);
            Assert.False(recorder.IsRecording);
            Assert.False(recorder.StopVideoRecording());
            recorder.Dispose();
        }

        [Fact]
        public void SavesOneFrameAsY4M()
        {
            // CaptureFrame returns the interface, so the frame is cast to the concrete type that
            // AssertY4M takes; a 6x4 frame keeps the check small.
            var frame = (VideoRecordingFrame_YCbCr)new PatternCapture { ScreenWidth = 6, ScreenHeight = 4 }.CaptureFrame();
            string path = Path.Combine(TestFiles.NewFolder(), "frame.y4m");
            new VideoFrameToY4M().SaveFrameToY4M(path, frame);
            // Saving one frame must write the same header, with its rate of one frame a second.
            AssertY4M(path, 6, 4, frame);
        }
    }
}
