// Stand-in for the platform audio driver: the capture device is the 16-bit PCM WAV file named by
// the environment variable AUDIO_STANDIN_WAV, played to the callback in real time.
using System;
using System.Runtime.InteropServices;
using Concentus.Enums;
using EvnerexAudioRecorderCore.Interfaces;

namespace EvnerexWindowsAudio
{
    public class AudioDriver : IAudioDriver
    {
        public const string DeviceVariable = "AUDIO_STANDIN_WAV";

        private readonly IAudioRecorderLogger _logger;

        public AudioDriver(IAudioRecorderLogger logger)
        {
            _logger = logger;
        }

        public IOpusEncoder CreateOpusEncoder(OpusApplicationType applicationType, int sampleRate, int channels)
        {
            return new OpusEncoder(Concentus.OpusCodecFactory.CreateEncoder(sampleRate, channels, OpusApplication.OPUS_APPLICATION_VOIP), channels);
        }

        public IAudioCaptureConfig CreateAudioCaptureConfig()
        {
            return new AudioCaptureConfig();
        }

        public IAudioStreamSession CreateAudioCaptureSession(IAudioCaptureConfig config)
        {
            return new WavCaptureSession(config, Environment.GetEnvironmentVariable(DeviceVariable), _logger);
        }

        public void StartAudioCaptureSession(IAudioStreamSession session)
        {
            ((WavCaptureSession)session).Start();
        }

        public void EndAudioCaptureSession(IAudioStreamSession session)
        {
            ((WavCaptureSession)session).Dispose();
        }
    }

    public class AudioCaptureConfig : IAudioCaptureConfig
    {
        public bool CaptureDefaultOutput { get; set; }
        public bool CaptureDefaultInput { get; set; }
        public Func<IAudioPacket, CaptureFuncResult> CallBackFunc { get; set; }
        public int AudioOutputChannels { get; set; }
        public int AudioOutputSampleRate { get; set; }
        public string RecordingOutputPath { get; set; }
        public bool DebugMode { get; set; }
    }

    /// <summary>
    /// Hands 16-bit interleaved PCM to Concentus, one frame in, one packet out.
    /// </summary>
    public class OpusEncoder : IOpusEncoder
    {
        private readonly Concentus.IOpusEncoder _encoder;
        private readonly int _channels;

        public OpusEncoder(Concentus.IOpusEncoder encoder, int channels)
        {
            _encoder = encoder;
            _channels = channels;
        }

        public int Encode(byte[] pcm, int pcmLength, byte[] output, int maxOutputLength)
        {
            ReadOnlySpan<short> samples = MemoryMarshal.Cast<byte, short>(new ReadOnlySpan<byte>(pcm, 0, pcmLength));
            return _encoder.Encode(samples, samples.Length / _channels, output, maxOutputLength);
        }
    }
}
