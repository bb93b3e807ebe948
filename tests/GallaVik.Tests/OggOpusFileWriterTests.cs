/*
 * Feeds 300 packets through the Ogg Opus writer into memory and reads the bytes back page by page.
 * It checks the page framing and both header packets, and that the audio packets come out
 * unchanged and in order.
 */
using System.IO;
using System.Linq;
using System.Text;
using EvnerexAudioRecorderCore.OggWriter;
using Xunit;

namespace GallaVik.Tests
{
    public class OggOpusFileWriterTests
    {
        [Fact]
        public void WritesPacketsAsOggOpusPages()
        {
            var stream = new MemoryStream();
            var writer = new OggOpusFileWriter(stream, 16000, 2);
            // Lengths run from 1 to 254 bytes (n = 253 gives 254, n = 254 gives 1), so every
            // packet ends with a lacing value under 255.
            byte[][] packets = Enumerable.Range(0, 300).Select(n => Enumerable.Range(0, 1 + n % 254).Select(i => (byte)(n + i)).ToArray()).ToArray();
            foreach (byte[] packet in packets)
            {
                // A trailing byte is appended but the length passed leaves it out, so it must
                // never reach the output.
                writer.AddSingleOpusPacket(packet.Concat(new byte[] { 0xEE }).ToArray(), (byte)packet.Length, 20);
            }
            writer.CloseOutput();

            var pages = TestFiles.ReadOggPages(stream.ToArray());
            Assert.All(pages, p => Assert.True(p.CrcOk));
            Assert.Equal(Enumerable.Range(0, pages.Count), pages.Select(p => p.Sequence));
            Assert.Single(pages.Select(p => p.Serial).Distinct());
            // The first page is flagged as beginning of stream (2) and the last as end of stream
            // (4), and no page between carries the continued-packet flag.
            Assert.Equal(new byte[] { 2 }.Concat(Enumerable.Repeat((byte)0, pages.Count - 2)).Append((byte)4), pages.Select(p => p.HeaderType));
            Assert.True(pages.Count > 3);

            byte[] head = pages[0].Packets.Single();
            Assert.Equal("OpusHead", Encoding.ASCII.GetString(head, 0, 8));
            Assert.Equal(19, head.Length);
            Assert.Equal((1, 2, 16000u, 0, 0), (head[8], head[9], System.BitConverter.ToUInt32(head, 12), System.BitConverter.ToInt16(head, 16), head[18]));
            byte[] tags = pages[1].Packets.Single();
            Assert.Equal("OpusTags", Encoding.ASCII.GetString(tags, 0, 8));
            Assert.Equal(0, System.BitConverter.ToInt32(tags, tags.Length - 4));

            // Granules count 48 kHz samples whatever the input rate: 300 packets x 20 ms x 48 =
            // 288000.
            Assert.Equal(300L * 20 * 48, pages.Last().Granule);
            Assert.Equal(packets, pages.Skip(2).SelectMany(p => p.Packets));
        }
    }
}
