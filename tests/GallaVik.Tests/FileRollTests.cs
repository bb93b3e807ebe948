/*
 * Checks that a recorder set to multiple files with a 5 second duration closes its first file and
 * opens a second one while capture goes on. The test waits for two Started events with different
 * file names. It then stops and waits for the second file's Stopped event before it looks at the
 * disk, so both files are complete. The directory must then hold exactly those two files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GallaVik.Interfaces;
using Xunit;

namespace GallaVik.Tests
{
    public class FileRollTests
    {
        [Fact]
        public void MultipleFilesStartsANewFileAfterTheDuration()
        {
            string dir = TestFiles.NewFolder();
            var capture = new PatternCapture();
            using var recorder = VideoRecording.CreateVideoRecorder(capture, null);
            var events = new EventLog<VideoRecorderEventArgs>();
            recorder.VideoRecorderEvents += events.Add;
            IVideoRecorderConfig config = VideoRecorderTests.Config(recorder, dir, VideoRecordingOutputType.Y4M);
            config.RecordingFileCreationMode = RecordingFileCreationMode.MultipleFiles;
            config.RecordingFileCreationDuration = TimeSpan.FromSeconds(5);
            recorder.StartVideoRecording(config);
            var first = events.WaitFor(e => e.EventType == VideoRecorderEventType.VideoRecordingStarted);
            // Matching on a new file name skips the first Started event, which stays in the log
            // and would otherwise match again.
            var second = events.WaitFor(e => e.EventType == VideoRecorderEventType.VideoRecordingStarted && e.OutputFileName != first.OutputFileName);
            recorder.StopVideoRecording();
            events.WaitFor(e => e.EventType == VideoRecorderEventType.VideoRecordingStopped && e.OutputFileName == second.OutputFileName);

            Assert.Equal(new[] { first.OutputFileName, second.OutputFileName }.OrderBy(f => f), Directory.GetFiles(dir).OrderBy(f => f));
            // the duration's 5 frames, and the one captured before the frame budget is checked again
            VideoRecorderTests.AssertY4M(first.OutputFileName, 64, 48, capture.Frames.Take(6).ToArray());
        }
    }
}
