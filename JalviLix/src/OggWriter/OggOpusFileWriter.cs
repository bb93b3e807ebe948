using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvnerexAudioRecorderCore.OggWriter
{
    /// <summary>
    /// Writes Opus packets to a stream as Ogg Opus (RFC 3533 pages, RFC 7845 headers). The
    /// OpusHead and OpusTags pages are written on construction; CloseOutput writes the last page
    /// with EOS and leaves the stream open.
    /// </summary>
    public class OggOpusFileWriter
    {
        /// <summary>
        /// Encoder look-ahead in 48 kHz samples that a player drops from the start.
        /// </summary>
        private const ushort PreSkip = 312;

        private const byte FlagBeginOfStream = 0x02;
        private const byte FlagEndOfStream = 0x04;

        private static readonly uint[] CrcTable = CreateCrcTable();

        private readonly Stream _output;
        private readonly int _serialNumber;
        private int _pageSequence;
        private long _granulePosition;

        // Packets of the page being filled, as lacing values and data.
        private readonly List<byte> _segments = new List<byte>();
        private readonly MemoryStream _pageData = new MemoryStream();

        public OggOpusFileWriter(Stream output, int sampleRate, int channels)
        {
            _output = output;
            _serialNumber = new Random().Next();

            byte[] head = new byte[19];
            Encoding.ASCII.GetBytes("OpusHead").CopyTo(head, 0);
            head[8] = 1; // version
            head[9] = (byte)channels;
            BitConverter.TryWriteBytes(new Span<byte>(head, 10, 2), PreSkip);
            BitConverter.TryWriteBytes(new Span<byte>(head, 12, 4), (uint)sampleRate);
            // output gain (bytes 16-17) and mapping family (byte 18) stay 0
            AddPacket(head, head.Length);
            WritePage(FlagBeginOfStream);

            byte[] vendor = Encoding.ASCII.GetBytes("EvnerexAudioRecorderCore");
            byte[] tags = new byte[8 + 4 + vendor.Length + 4];
            Encoding.ASCII.GetBytes("OpusTags").CopyTo(tags, 0);
            BitConverter.TryWriteBytes(new Span<byte>(tags, 8, 4), vendor.Length);
            vendor.CopyTo(tags, 12);
            // the comment count (last 4 bytes) stays 0
            AddPacket(tags, tags.Length);
            WritePage(0);
        }

        /// <summary>
        /// Adds one Opus packet of frameMs milliseconds; a page is written when the next packet
        /// would not fit in its segment table.
        /// </summary>
        public void AddSingleOpusPacket(byte[] packet, byte length, int frameMs)
        {
            if (_segments.Count + length / 255 + 1 > 255)
            {
                WritePage(0);
            }
            AddPacket(packet, length);
            _granulePosition += frameMs * 48;
        }

        /// <summary>
        /// Writes the pending packets as the last page, flagged EOS.
        /// </summary>
        public void CloseOutput()
        {
            WritePage(FlagEndOfStream);
            _output.Flush();
        }

        private void AddPacket(byte[] packet, int length)
        {
            for (int remaining = length; ; remaining -= 255)
            {
                if (remaining < 255)
                {
                    _segments.Add((byte)remaining);
                    break;
                }
                _segments.Add(255);
            }
            _pageData.Write(packet, 0, length);
        }

        private void WritePage(byte headerType)
        {
            byte[] page = new byte[27 + _segments.Count + _pageData.Length];
            Encoding.ASCII.GetBytes("OggS").CopyTo(page, 0);
            page[4] = 0; // version
            page[5] = headerType;
            BitConverter.TryWriteBytes(new Span<byte>(page, 6, 8), _granulePosition);
            BitConverter.TryWriteBytes(new Span<byte>(page, 14, 4), _serialNumber);
            BitConverter.TryWriteBytes(new Span<byte>(page, 18, 4), _pageSequence++);
            page[26] = (byte)_segments.Count;
            _segments.CopyTo(page, 27);
            Array.Copy(_pageData.GetBuffer(), 0, page, 27 + _segments.Count, _pageData.Length);
            BitConverter.TryWriteBytes(new Span<byte>(page, 22, 4), Crc(page));

            _output.Write(page, 0, page.Length);
            _segments.Clear();
            _pageData.SetLength(0);
        }

        /// <summary>
        /// Ogg's CRC-32: polynomial 0x04C11DB7, no reflection, initial value and final XOR 0.
        /// </summary>
        private static uint Crc(byte[] page)
        {
            uint crc = 0;
            foreach (byte b in page)
            {
                crc = (crc << 8) ^ CrcTable[(crc >> 24) ^ b];
            }
            return crc;
        }

        private static uint[] CreateCrcTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint r = i << 24;
                for (int bit = 0; bit < 8; bit++)
                {
                    r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
                }
                table[i] = r;
            }
            return table;
        }
    }
}
