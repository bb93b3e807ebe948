/*
 * Shared helpers for the recorder tests. A capture source hands out frames of predictable bytes
 * and keeps copies of them, and an event collector lets a test block until a matching recorder
 * event arrives. There are caller-made configuration records, plus file helpers that make unique
 * temp folders, parse Ogg pages with CRC checks, write a WAV tone and ask mkvmerge about a file's
 * tracks. Tests give a PatternCapture to the recorder, subscribe an EventLog to its events, and
 * then compare the written files with the kept frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GallaVik.Frames;
using GallaVik.Interfaces;
using Xunit;

namespace GallaVik.Tests
{
    /// <summary>
    /// The caller's capture source: frames of known bytes, each one kept for comparison.
    /// </summary>
    public class PatternCapture : IVideoRecordingScreenCapture
    {
        /// <summary>
        /// Volatile, so a width the test thread sets during a recording is seen by later
        /// CaptureFrame calls made from another thread.
        /// </summary>
        public volatile int ScreenWidth = 64, ScreenHeight = 48;
        public int CaptureFrameScalingDivisor { get; set; } = 1;
        /// <summary>
        /// The divisor shrinks both sides: a 64x48 screen with divisor 2 gives 32x24 frames.
        /// </summary>
        public int CaptureFrameWidth => ScreenWidth / CaptureFrameScalingDivisor;
        public int CaptureFrameHeight => ScreenHeight / CaptureFrameScalingDivisor;
        public readonly List<VideoRecordingFrame_YCbCr> Frames = new List<VideoRecordingFrame_YCbCr>();

        public IVideoRecordingFrame_YCbCr CaptureFrame()
        {
            var frame = new VideoRecordingFrame_YCbCr(CaptureFrameWidth, CaptureFrameHeight);
            // The frame index n seeds every byte, so frames differ from each other, and a frame
            // written twice or out of order fails the comparison.
            int n = Frames.Count;
            for (int i = 0; i < frame.PlaneBytes; i++)
            {
                frame.YPlane[i] = (byte)(n * 7 + i);
                frame.CbPlane[i] = (byte)(n * 11 + i / 3);
                frame.CrPlane[i] = (byte)(255 - n - i / 5);
            }
            // A separate copy is kept, so the comparison does not depend on what the recorder
            // later does with the frame it is handed.
            lock (Frames) Frames.Add(new VideoRecordingFrame_YCbCr(frame.FrameWidth, frame.FrameHeight));
            frame.YPlane.CopyTo(Frames[n].YPlane, 0);
            frame.CbPlane.CopyTo(Frames[n].CbPlane, 0);
            frame.CrPlane.CopyTo(Frames[n].CrPlane, 0);
            return frame;
        }
    }

    /// <summary>
    /// Collects a recorder's events, which arrive on the thread pool.
    /// </summary>
    public class EventLog<T>
    {
        private readonly List<T> _events = new List<T>();

        public void Add(object sender, T args)
        {
            lock (_events) { _events.Add(args); Monitor.PulseAll(_events); }
        }

        /// <summary>
        /// Scans all collected events from the start, so an event raised before the call is still
        /// found, and returns the first match. Otherwise it waits for the next Add, scans again,
        /// and fails the test once the timeout has passed.
        /// </summary>
        public T WaitFor(Func<T, bool> match, int timeoutMs = 20000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_events)
            {
                while (true)
                {
                    T found = _events.FirstOrDefault(match);
                    if (found != null) return found;
                    TimeSpan left = end - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, "event not raised in time");
                    // Wait releases the lock so that Add can run, and takes it back before the
                    // next scan.
                    Monitor.Wait(_events, left);
                }
            }
        }
    }

    /// <summary>
    /// A caller's own configurations, which are not held to one frame a second.
    /// </summary>
    public record CallerVideoConfig : IVideoRecorderConfig
    {
        public string VPXFilePath { get; set; }
        public int FrameScaling { get; set; } = 1;
        public string VideoOutputDirectory { get; set; }
        public string VideoOutputPrefix { get; set; } = "rec";
        public int TargetFrameRate { get; set; } = 10;
        public VideoRecordingOutputType VideoOutputType { get; set; } = VideoRecordingOutputType.Y4M;
        public RecordingFileCreationMode RecordingFileCreationMode { get; set; }
        public TimeSpan RecordingFileCreationDuration { get; set; } = TimeSpan.FromMinutes(1);
        public bool EnableDebugMode { get; set; }
        /// <summary>
        /// A record's with-expression gives a shallow copy, so later changes to the original's
        /// properties do not show in the duplicate.
        /// </summary>
        public IVideoRecorderConfig Duplicate() => this with { };
    }

    public record CallerAudioVideoConfig : IAudioVideoRecorderConfig
    {
        public string MUXFilePath { get; set; }
        public string VPXFilePath { get; set; }
        public int VideoFrameScaling { get; set; } = 1;
        public string AudioVideoOutputDirectory { get; set; }
        public string AudioVideoOutputPrefix { get; set; } = "av";
        public int VideoTargetFrameRate { get; set; } = 10;
        public VideoRecordingOutputType VideoOutputType { get; set; } = VideoRecordingOutputType.Y4M;
        public AudioRecordingOutputType AudioOutputType { get; set; }
        public RecordingFileCreationMode RecordingFileCreationMode { get; set; }
        public TimeSpan RecordingFileCreationDuration { get; set; } = TimeSpan.FromMinutes(1);
        public bool EnableDebugMode { get; set; }
        public int AudioSampleRateKhz { get; set; }
        public int AudioChannels { get; set; }
        public int AudioBitsPerSample { get; set; }
        public bool AudioCaptureDefaultInput { get; set; }
        public bool AudioCaptureDefaultOutput { get; set; }
        public bool DeleteMuxInputFiles { get; set; }
        public IAudioVideoRecorderConfig Duplicate() => this with { };
    }

    public record OggPage(byte HeaderType, long Granule, int Serial, int Sequence, bool CrcOk, List<byte[]> Packets);

    public static class TestFiles
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gallavik-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Reads Ogg pages, checking each CRC against its own computation (polynomial 0x04C11DB7).
        /// Packets that span pages are not joined: the writer's packets never do.
        /// </summary>
        public static List<OggPage> ReadOggPages(byte[] data)
        {
            var pages = new List<OggPage>();
            for (int pos = 0; pos < data.Length;)
            {
                Assert.Equal("OggS", System.Text.Encoding.ASCII.GetString(data, pos, 4));
                Assert.Equal(0, data[pos + 4]);
                // Byte 26 holds the segment count, and the lacing table follows the 27-byte fixed
                // header; length grows over the table and each segment until it ends at the page's
                // last byte.
                int segments = data[pos + 26];
                int length = 27 + segments;
                var packets = new List<byte[]>();
                var packet = new List<byte>();
                for (int s = 0; s < segments; s++)
                {
                    int lace = data[pos + 27 + s];
                    packet.AddRange(data.Skip(pos + length).Take(lace));
                    length += lace;
                    // A lacing value under 255 ends a packet and 255 means it goes on, so a packet
                    // of exactly 255 bytes is laced as 255 then 0.
                    if (lace < 255) { packets.Add(packet.ToArray()); packet.Clear(); }
                }
                byte[] page = data.Skip(pos).Take(length).ToArray();
                uint stored = BitConverter.ToUInt32(page, 22);
                // The Ogg CRC is computed with its own field zeroed, starting from 0, most
                // significant bit first, with no final XOR.
                page[22] = page[23] = page[24] = page[25] = 0;
                uint crc = 0;
                foreach (byte b in page)
                {
                    crc ^= (uint)b << 24;
                    for (int bit = 0; bit < 8; bit++) crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
                }
                // Fields are read at their Ogg header offsets: header type at 5, granule position
                // at 6, serial at 14 and page sequence at 18.
                pages.Add(new OggPage(data[pos + 5], BitConverter.ToInt64(data, pos + 6), BitConverter.ToInt32(data, pos + 14),
                    BitConverter.ToInt32(data, pos + 18), crc == stored, packets));
                pos += length;
            }
            return pages;
        }

        /// <summary>
        /// A 16-bit PCM WAV of a 440 Hz tone.
        /// </summary>
        public static string WriteToneWav(string dir, int rate, int channels, double seconds)
        {
            string path = Path.Combine(dir, "tone.wav");
            // Frames are sample sets across all channels, truncated: 16000 Hz for 1.5 seconds
            // gives 24000 frames, or 96000 data bytes in stereo.
            int frames = (int)(rate * seconds);
            using var w = new BinaryWriter(File.Create(path));
            // The RIFF size counts everything after its own field: the 36 bytes from WAVE to the
            // data size field, plus the samples.
            w.Write("RIFF"u8.ToArray()); w.Write(36 + frames * channels * 2); w.Write("WAVEfmt "u8.ToArray());
            // Format chunk: length 16, format 1 for PCM, then the channel count, the rate and the
            // bytes per second. The block align and bits per sample follow on the next line.
            w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * 2);
            w.Write((short)(channels * 2)); w.Write((short)16); w.Write("data"u8.ToArray()); w.Write(frames * channels * 2);
            for (int i = 0; i < frames; i++)
                for (int c = 0; c < channels; c++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / rate)));
            return path;
        }

        /// <summary>
        /// Checks with mkvmerge -J that a file holds a VP8 and an Opus track.
        /// </summary>
        public static void AssertVp8AndOpusTracks(string path)
        {
            // mkvmerge must be on the PATH; -J prints the file's identification as JSON.
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mkvmerge", "-J \"" + path + "\"") { RedirectStandardOutput = true });
            string json = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // These are plain substring checks, so they depend on the exact spacing of mkvmerge's
            // JSON.
            Assert.Contains("\"codec\": \"VP8\"", json);
            Assert.Contains("\"codec\": \"Opus\"", json);
        }
    }
}
