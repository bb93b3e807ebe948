using System;
using System.IO;
using System.Linq;
using System.Threading;
using GallaVik.Interfaces;
using JalviLix;
using Xunit;

namespace GallaVik.Tests
{
    /// <summary>
    /// Every test that sets AUDIO_STANDIN_WAV, the stand-in driver's capture device, is in this
    /// class, so none of them run in parallel.
    /// </summary>
    public class AudioVideoRecorderTests
    {
        private readonly string _dir = TestFiles.NewFolder();
        private readonly PatternCapture _capture = new PatternCapture();
        private readonly EventLog<AudioVideoRecorderEventArgs> _events = new EventLog<AudioVideoRecorderEventArgs>();

        private IAudioVideoRecorder Create(bool withDevice)
        {
            // The variable is set on every call, to null when there is no device, so a tone from
            // an earlier test cannot leak into a test expecting none. The tone is 16000 Hz stereo,
            // and WavCaptureSession reports FormatNotSupported for anything other than 16 bits at
            // the session's rate and channel count.
            Environment.SetEnvironmentVariable("AUDIO_STANDIN_WAV", withDevice ? TestFiles.WriteToneWav(_dir, 16000, 2, 10) : null);
            var recorder = VideoRecording.CreateAudioVideoRecorder(_capture, null);
            recorder.AudioVideoRecorderEvents += _events.Add;
            return recorder;
        }

        private IAudioVideoRecorderConfig Config(IAudioVideoRecorder recorder, VideoRecordingOutputType type)
        {
            IAudioVideoRecorderConfig config = recorder.CreateConfiguration();
            // Output goes to a subfolder so the tone.wav written into _dir never appears in the
            // exact file listings the tests assert.
            config.AudioVideoOutputDirectory = Path.Combine(_dir, "out");
            Directory.CreateDirectory(config.AudioVideoOutputDirectory);
            config.AudioVideoOutputPrefix = "av";
            config.VideoOutputType = type;
            config.VPXFilePath = "vpxenc";
            config.MUXFilePath = "mkvmerge";
            config.VideoFrameScaling = 1;
            return config;
        }

        private AudioVideoRecorderEventArgs WaitFor(AudioVideoRecorderEventType type) => _events.WaitFor(e => e.EventType == type);

        [Fact]
        public void RecordsAudioAndVideoAndMuxesThem()
        {
            using var recorder = Create(withDevice: true);
            IAudioVideoRecorderConfig config = Config(recorder, VideoRecordingOutputType.webm);
            recorder.StartAudioVideoRecording(config);
            string video = WaitFor(AudioVideoRecorderEventType.VideoRecordingStarted).OutputFileName;
            Assert.EndsWith(".opus", WaitFor(AudioVideoRecorderEventType.AudioRecordingStarted).OutputFileName);
            // Muxing finishes only after the stop, hence the 60-second wait for MuxStopped.
            Thread.Sleep(3000);
            recorder.StopAudioVideoRecording();
            var muxStopped = _events.WaitFor(e => e.EventType == AudioVideoRecorderEventType.MuxStopped, 60000);

            // The muxed file takes the video's file name with an AV_ prefix, in the same folder.
            string muxed = Path.Combine(config.AudioVideoOutputDirectory, "AV_" + Path.GetFileName(video));
            Assert.Equal(muxed, WaitFor(AudioVideoRecorderEventType.MuxStarted).OutputFileName);
            Assert.Equal(("[MUX] Mux Completed.", muxed), (muxStopped.Message, muxStopped.OutputFileName));
            // Only the muxed file is left, so both inputs are removed after a successful mux.
            Assert.Equal(new[] { muxed }, Directory.GetFiles(config.AudioVideoOutputDirectory));
            TestFiles.AssertVp8AndOpusTracks(muxed);
        }

        [Fact]
        public void AFailedMuxRaisesMuxErrorAndKeepsBothInputs()
        {
            using var recorder = Create(withDevice: true);
            IAudioVideoRecorderConfig config = Config(recorder, VideoRecordingOutputType.webm);
            // A path to a file that does not exist makes the mux fail.
            config.MUXFilePath = Path.Combine(_dir, "no-mkvmerge");
            recorder.StartAudioVideoRecording(config);
            string video = WaitFor(AudioVideoRecorderEventType.VideoRecordingStarted).OutputFileName;
            string audio = WaitFor(AudioVideoRecorderEventType.AudioRecordingStarted).OutputFileName;
            Thread.Sleep(1500);
            recorder.StopAudioVideoRecording();
            var muxError = _events.WaitFor(e => e.EventType == AudioVideoRecorderEventType.MuxError, 60000);

            string muxed = Path.Combine(config.AudioVideoOutputDirectory, "AV_" + Path.GetFileName(video));
            Assert.Equal(muxed, WaitFor(AudioVideoRecorderEventType.MuxStarted).OutputFileName);
            Assert.Equal(muxed, muxError.OutputFileName);
            // Order() sorts both sides, so the assert holds whatever order GetFiles returns the
            // two inputs in.
            Assert.Equal(new[] { audio, video }.Order(), Directory.GetFiles(config.AudioVideoOutputDirectory).Order());
        }

        [Fact]
        public void WavOutputKeepsTheCapturedPCM()
        {
            using var recorder = Create(withDevice: true);
            IAudioVideoRecorderConfig config = Config(recorder, VideoRecordingOutputType.Y4M);
            config.AudioOutputType = AudioRecordingOutputType.Wav;
            recorder.StartAudioVideoRecording(config);
            string audio = WaitFor(AudioVideoRecorderEventType.AudioRecordingStarted).OutputFileName;
            Thread.Sleep(1500);
            recorder.StopAudioVideoRecording();
            Assert.Equal(audio, WaitFor(AudioVideoRecorderEventType.AudioRecordingStopped).OutputFileName);

            byte[] wav = File.ReadAllBytes(audio), tone = File.ReadAllBytes(Path.Combine(_dir, "tone.wav"));
            Assert.EndsWith(".wav", audio);
            // Bytes 0 to 3 and 8 to 39 hold the RIFF id, the WAVE and fmt chunk and the data id,
            // which must match the tone; only the length fields at 4 and 40 may differ.
            Assert.Equal(tone.Take(4).Concat(tone.Skip(8).Take(32)), wav.Take(4).Concat(wav.Skip(8).Take(32)));
            // The header holds the final lengths: a 96044-byte file must state 96036 and 96000.
            Assert.Equal((wav.Length - 8, wav.Length - 44), (BitConverter.ToInt32(wav, 4), BitConverter.ToInt32(wav, 40)));
            // 64000 bytes is one second at 16000 Hz × 2 channels × 2 bytes, below the 1.5 s
            // recorded so that start-up delay does not fail the test.
            Assert.True(wav.Length - 44 >= 64000);
            Assert.Equal(tone.Skip(44).Take(wav.Length - 44), wav.Skip(44));
        }

        [Fact]
        public void WithoutACaptureDeviceRecordsVideoOnly()
        {
            using var recorder = Create(withDevice: false);
            Assert.True(AudioManager.AudioManagerInstance().Initialise(null));
            IAudioVideoRecorderConfig config = Config(recorder, VideoRecordingOutputType.Y4M);
            recorder.StartAudioVideoRecording(config);
            // The session's DeviceNotFound error reaches the AudioRecordingError event, and video
            // still starts.
            Assert.Contains("DeviceNotFound", WaitFor(AudioVideoRecorderEventType.AudioRecordingError).Message);
            string video = WaitFor(AudioVideoRecorderEventType.VideoRecordingStarted).OutputFileName;
            Thread.Sleep(1500);
            recorder.StopAudioVideoRecording();
            var muxStopped = WaitFor(AudioVideoRecorderEventType.MuxStopped);

            // With no audio file there is nothing to mux, and MuxStopped names the video file, not
            // an AV_ one.
            Assert.Equal(("[MUX] Mux not required.", video), (muxStopped.Message, muxStopped.OutputFileName));
            Assert.Equal(new[] { video }, Directory.GetFiles(config.AudioVideoOutputDirectory));
            VideoRecorderTests.AssertY4M(video, 64, 48, _capture.Frames.ToArray());
        }

        [Fact]
        public void CapturesAtTheConfiguredFrameRate()
        {
            using var recorder = Create(withDevice: false);
            recorder.StartAudioVideoRecording(new CallerAudioVideoConfig { AudioVideoOutputDirectory = _dir });
            string video = WaitFor(AudioVideoRecorderEventType.VideoRecordingStarted).OutputFileName;
            Thread.Sleep(2500);
            recorder.StopAudioVideoRecording();
            WaitFor(AudioVideoRecorderEventType.VideoRecordingStopped);

            // F10:1 is 10 frames per second; C444 is full-resolution chroma.
            Assert.Equal("YUV4MPEG2 W64 H48 F10:1 Ip A1:1 C444", File.ReadLines(video).First());
            // 2.5 s at 10 fps is 25 frames; the range allows one extra frame and a slow start.
            Assert.InRange(_capture.Frames.Count, 10, 26);
        }

        [Fact]
        public void StartsANewFileWhenTheCaptureSizeChanges()
        {
            using var recorder = Create(withDevice: false);
            recorder.StartAudioVideoRecording(Config(recorder, VideoRecordingOutputType.Y4M));
            string first = WaitFor(AudioVideoRecorderEventType.VideoRecordingStarted).OutputFileName;
            Thread.Sleep(2500);
            // Changing the capture height mid-recording makes the recorder start a second file.
            _capture.ScreenHeight = 24;
            string second = _events.WaitFor(e => e.EventType == AudioVideoRecorderEventType.VideoRecordingStarted && e.OutputFileName != first).OutputFileName;
            recorder.StopAudioVideoRecording();
            _events.WaitFor(e => e.EventType == AudioVideoRecorderEventType.VideoRecordingStopped && e.OutputFileName == second);

            // Each file must hold just the frames of its own height, taken from the capture's
            // record of every frame.
            VideoRecorderTests.AssertY4M(first, 64, 48, _capture.Frames.Where(f => f.FrameHeight == 48).ToArray());
            VideoRecorderTests.AssertY4M(second, 64, 24, _capture.Frames.Where(f => f.FrameHeight == 24).ToArray());
        }

        [Fact]
        public void LifecycleRefusesBadCallsAndStopAfterShutdownReturnsFalse()
        {
            var recorder = Create(withDevice: false);
            Assert.Throws<ArgumentNullException>(() => recorder.StartAudioVideoRecording(null));
            recorder.StartAudioVideoRecording(Config(recorder, VideoRecordingOutputType.Y4M));
            WaitFor(AudioVideoRecorderEventType.VideoRecordingStarted);
            Assert.True(recorder.IsRecording);
            // A second start while recording throws InvalidOperationException, whatever config is
            // passed.
            Assert.Throws<InvalidOperationException>(() => recorder.StartAudioVideoRecording(recorder.CreateConfiguration()));

            // Shutdown also stops the running recording, so VideoRecordingStopped follows and a
            // later stop returns false.
            Assert.True(recorder.Shutdown());
            WaitFor(AudioVideoRecorderEventType.Shutdown);
            WaitFor(AudioVideoRecorderEventType.VideoRecordingStopped);
            Assert.False(recorder.StopAudioVideoRecording());
            recorder.Dispose();
        }

        [Fact]
        public void AudioIsFinishedWhenTheVideoFailedToStart()
        {
            using var recorder = Create(withDevice: true);
            IAudioVideoRecorderConfig config = Config(recorder, VideoRecordingOutputType.webm);
            // A missing encoder path makes the video fail to start, while the audio still records.
            config.VPXFilePath = Path.Combine(_dir, "no-vpxenc");
            recorder.StartAudioVideoRecording(config);
            WaitFor(AudioVideoRecorderEventType.VideoRecordingError);
            string audio = WaitFor(AudioVideoRecorderEventType.AudioRecordingStarted).OutputFileName;
            Thread.Sleep(1000);
            recorder.StopAudioVideoRecording();
            Assert.Equal(audio, WaitFor(AudioVideoRecorderEventType.AudioRecordingStopped).OutputFileName);

            var pages = TestFiles.ReadOggPages(File.ReadAllBytes(audio));
            // Every page CRC must check, and the last page must carry header type 4, the
            // end-of-stream flag.
            Assert.All(pages, p => Assert.True(p.CrcOk));
            Assert.Equal(4, pages.Last().HeaderType);
            // Skip(2) drops the OpusHead and OpusTags pages; 40 packets is a lower bound because
            // the recorded length depends on timing.
            Assert.True(pages.Skip(2).Sum(p => p.Packets.Count) >= 40);
        }
    }
}
