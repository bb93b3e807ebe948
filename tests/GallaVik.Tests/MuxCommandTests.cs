/*
 * Records a short WebM video, writes an Opus file of about the same length, and merges the two
 * through the mkvmerge command wrapper, which must report success and give a file with both
 * tracks. Pointing the same wrapper at an audio file that does not exist must instead make it
 * return false and set its error state with a message.
 */
using System.IO;
using EvnerexAudioRecorderCore.OggWriter;
using GallaVik.ExternalCommands;
using GallaVik.Interfaces;
using GallaVik.Logging;
using Xunit;

namespace GallaVik.Tests
{
    public class MuxCommandTests
    {
        [Fact]
        public void MuxesAVideoAndAnAudioFileAndReportsFailure()
        {
            string dir = TestFiles.NewFolder();
            using var recorder = VideoRecording.CreateVideoRecorder(new PatternCapture(), null);
            // The Stopped event's file name is taken, since the file is complete once that event
            // has arrived.
            string video = VideoRecorderTests.Record(recorder, VideoRecorderTests.Config(recorder, dir, VideoRecordingOutputType.webm), 2000).stopped.OutputFileName;
            string audio = Path.Combine(dir, "silence.opus");
            using (var file = File.Create(audio))
            {
                var writer = new OggOpusFileWriter(file, 48000, 1);
                // an Opus packet of 20 ms of silence (CELT, fullband, mono)
                for (int i = 0; i < 100; i++) writer.AddSingleOpusPacket(new byte[] { 0xF8, 0xFF, 0xFE }, 3, 20);
                writer.CloseOutput();
            }
            var logger = new VideoRecorderLogWrapper(null);

            string output = Path.Combine(dir, "muxed.webm");
            var merge = new ExtCommand_MKVMerge("mkvmerge", video, audio, output, logger);
            Assert.True(merge.ExecuteCommand());
            Assert.False(merge.HadError);
            TestFiles.AssertVp8AndOpusTracks(output);

            var failing = new ExtCommand_MKVMerge("mkvmerge", video, Path.Combine(dir, "missing.opus"), Path.Combine(dir, "failed.webm"), logger);
            Assert.False(failing.ExecuteCommand());
            Assert.True(failing.HadError);
            Assert.NotEmpty(failing.ErrorMessage);
        }
    }
}
