/*
 * Tests the Opus composer on its own. One test feeds 64000 bytes of stereo 16-bit silence at 16000
 * Hz in buffers that cut across frame edges, and checks that every frame reaches the Ogg file. The
 * other checks that FinishRecording refuses when no recording was initialised.
 */
using System.IO;
using System.Linq;
using GallaVik.Composer;
using GallaVik.Pipes;
using JalviLix;
using Xunit;

namespace GallaVik.Tests
{
    public class AudioRecorderComposerOpusTests
    {
        private static AudioRecorderComposerOpus Create(string path)
        {
            Assert.True(AudioManager.AudioManagerInstance().Initialise(null));
            // At 16000 Hz, 20 ms of 2 channels of 2 bytes make a 1280-byte frame.
            return new AudioRecorderComposerOpus(new VideoRecordingPipe_FileStream(path, null), 16000, 2, 16, 20, null);
        }

        [Fact]
        public void BuffersThatSplitOpusFramesLoseNoAudio()
        {
            string path = Path.Combine(TestFiles.NewFolder(), "audio.opus");
            var composer = Create(path);
            Assert.True(composer.InitialiseRecording());
            // 64 buffers of 1000 bytes hold 50 frames of 1280 bytes
            for (int i = 0; i < 64; i++)
            {
                composer.AddPCMSample(new byte[1000], 1000);
            }
            Assert.True(composer.FinishRecording());

            var pages = TestFiles.ReadOggPages(File.ReadAllBytes(path));
            // Skip(2) leaves out the two header pages; 50 frames of 20 ms give a final granule of
            // 50 × 20 × 48 = 48000.
            Assert.Equal(50, pages.Skip(2).Sum(p => p.Packets.Count));
            Assert.Equal(50L * 20 * 48, pages.Last().Granule);
        }

        [Fact]
        public void FinishingWithoutAnInitialisedRecordingReturnsFalse()
        {
            Assert.False(Create(Path.Combine(TestFiles.NewFolder(), "audio.opus")).FinishRecording());
        }
    }
}
