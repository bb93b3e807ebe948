// Stand-in for a capture session of the platform audio driver: it reads a 16-bit PCM WAV file
// and hands it to the callback in 20 ms blocks in real time, then silence once the file ends.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EvnerexAudioRecorderCore.Interfaces;

namespace EvnerexWindowsAudio
{
    public class WavCaptureSession : IAudioStreamSession, IDisposable
    {
        private const int BlockMs = 20;

        private readonly IAudioCaptureConfig _config;
        private readonly IAudioRecorderLogger _logger;
        private byte[] _pcm = Array.Empty<byte>();
        private Thread _thread;
        private volatile bool _stop;

        public bool HasError => CaptureError != AudioCaptureError.None;
        public AudioCaptureError CaptureError { get; private set; }

        public WavCaptureSession(IAudioCaptureConfig config, string wavPath, IAudioRecorderLogger logger)
        {
            _config = config;
            _logger = logger;
            if (string.IsNullOrEmpty(wavPath) || !File.Exists(wavPath))
            {
                _logger?.Error("No capture device: set " + AudioDriver.DeviceVariable + " to a WAV file", null);
                CaptureError = AudioCaptureError.DeviceNotFound;
                return;
            }
            ReadWav(File.ReadAllBytes(wavPath));
        }

        private void ReadWav(byte[] wav)
        {
            int channels = 0, rate = 0, bits = 0;
            for (int pos = 12; pos + 8 <= wav.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
                int size = Math.Min(BitConverter.ToInt32(wav, pos + 4), wav.Length - pos - 8);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(wav, pos + 10);
                    rate = BitConverter.ToInt32(wav, pos + 12);
                    bits = BitConverter.ToInt16(wav, pos + 22);
                }
                else if (id == "data")
                {
                    _pcm = new byte[size];
                    Array.Copy(wav, pos + 8, _pcm, 0, size);
                }
                pos += 8 + size + (size & 1);
            }
            if (bits != 16 || rate != _config.AudioOutputSampleRate || channels != _config.AudioOutputChannels)
            {
                _logger?.Error(string.Format("WAV format {0} Hz, {1} channels, {2} bits is not the session's {3} Hz, {4} channels, 16 bits", rate, channels, bits, _config.AudioOutputSampleRate, _config.AudioOutputChannels), null);
                CaptureError = AudioCaptureError.FormatNotSupported;
            }
        }

        public void Start()
        {
            _thread = new Thread(Capture) { IsBackground = true };
            _thread.Start();
        }

        private void Capture()
        {
            int blockBytes = _config.AudioOutputSampleRate / 1000 * BlockMs * 2 * _config.AudioOutputChannels;
            Stopwatch clock = Stopwatch.StartNew();
            for (long block = 0; !_stop; block++)
            {
                int wait = (int)((block + 1) * BlockMs - clock.ElapsedMilliseconds);
                if (wait > 0)
                {
                    Thread.Sleep(wait);
                }
                byte[] buffer = new byte[blockBytes];
                long offset = block * blockBytes;
                if (offset < _pcm.Length)
                {
                    Array.Copy(_pcm, offset, buffer, 0, Math.Min(blockBytes, _pcm.Length - offset));
                }
                _config.CallBackFunc?.Invoke(new AudioPacket(buffer));
            }
        }

        /// <summary>
        /// Stops the capture thread and waits for it, so no callback comes after this returns.
        /// </summary>
        public void Dispose()
        {
            _stop = true;
            _thread?.Join();
            _thread = null;
        }
    }

    public class AudioPacket : IAudioPacket
    {
        public byte[] PCMBuffer { get; }

        public AudioPacket(byte[] pcm)
        {
            PCMBuffer = pcm;
        }
    }
}
