using System;
using GallaVik.Interfaces;

using JalviLix;
using EvnerexAudioRecorderCore.Interfaces;
using EvnerexAudioRecorderCore.OggWriter;

namespace GallaVik.Composer
{
    /// <summary>
    /// 
    /// Implements an AudioRecordingComposer outputting 
    /// audio as OGG/Opus via an output pipe 
    /// 
    /// No recording occurs until the outputpipe is created and opened 
    /// 
    /// </summary>
    class AudioRecorderComposerOpus : IAudioRecordingComposer, IDisposable
    {
        /// <summary>
        /// When this pipe is null, OutputFileName returns an empty string and FinishRecording and
        /// InitialiseRecording return false. FinishRecording also returns false while no recording
        /// was initialised.
        /// </summary>
        private IVideoRecordingPipe _outputpipe;
        private IVideoRecordingLogger _logger;

        public string OutputFileName
        {
            get
            {
                if (_outputpipe != null)
                {
                    return _outputpipe.OutputFileName;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// InputSampleRate is in Hz. Only 16 or 32 bit samples are accepted, and the shared
        /// AudioManager must be initialised before construction or it throws.
        /// </summary>
        public AudioRecorderComposerOpus(IVideoRecordingPipe OutputPipe, int InputSampleRate, int InputSampleChannels, int InputSampleBits, int OpusTargetFrameMs, IVideoRecordingLogger logger)
        {
            _outputpipe = OutputPipe;
            _logger = logger;

            _audioInputSampleRate = InputSampleRate;
            _audioInputChannels = InputSampleChannels;
            _audioInputSampleBits = InputSampleBits;

            _audioOpusTargetFrameMs = OpusTargetFrameMs;

            if (InputSampleBits == 16)
            {
                _audioBytesPerSample = 2;
            }
            else if (InputSampleBits == 32)
            {
                _audioBytesPerSample = 4;
            }
            else
            {
                throw new ArgumentException("Valid values are 16 or 32", "InputSampleBits");
            }

            // The encoder is created from the shared AudioManager driver, so that driver must be
            // initialised first.
            if (!AudioManager.AudioManagerInstance().IsInitialised)
            {
                throw new NullReferenceException("Audio Manager is not initialised!!");
            }

            // Opus encoder needs to be same channels/samples as the inpput 

            _opusEncoder = AudioManager.AudioManagerInstance().AudioDriver.CreateOpusEncoder(OpusApplicationType.OPUS_APPLICATION_VOIP, _audioInputSampleRate, _audioInputChannels);
        }

        public int AudioInputSampleRate => _audioInputSampleRate;

        public int AudioInputChannels => _audioInputChannels;

        public int AudioInputSampleBits => _audioInputSampleBits;

        /// <summary>
        /// The buffer is cut into whole Opus frames. With 64 bytes per ms and a 20 ms target, each
        /// frame is 1280 bytes. Bytes past the last whole frame are kept in the overflow buffer and
        /// go in front of the next call's bytes.
        /// </summary>
        public void AddPCMSample(byte[] PCMBuffer, int PCMBufferLength)
        {
            int bytesPerOpusFrame = this.CalcPCMBytesPerOpusFrame();

            if (_overflow != null && _overflow.Length > 0)
            {
                byte[] joinedPCMBuffer = new byte[_overflow.Length + PCMBufferLength];
                System.Array.Copy(_overflow, joinedPCMBuffer, _overflow.Length);
                System.Array.Copy(PCMBuffer, 0, joinedPCMBuffer, _overflow.Length, PCMBufferLength);
                PCMBuffer = joinedPCMBuffer;
                PCMBufferLength = joinedPCMBuffer.Length;
            }

            // Calc number of output frames/samples as an integer 
            int frameEncodeCount = PCMBufferLength / bytesPerOpusFrame;

            // Encode whole buffer of samples in target frame sized chunks 
            byte[] workingPCMBuffer = new byte[bytesPerOpusFrame];
            // Each encoded packet goes into a buffer of OpusPacketMaxLength bytes, and the encoder
            // is told that limit.
            byte[] encodeBuffer = new byte[OpusPacketMaxLength];

            for (int frame = 0; frame < frameEncodeCount; frame++)
            {
                // Copy bytes into buffer
                System.Array.Copy(PCMBuffer, frame * bytesPerOpusFrame, workingPCMBuffer, 0, bytesPerOpusFrame);
                // Encode the bytes 
                int encodeLength = _opusEncoder.Encode(workingPCMBuffer, bytesPerOpusFrame, encodeBuffer, OpusPacketMaxLength);

                // InitialiseRecording must have run first, because it creates _oggOpusWriter.
                _oggOpusWriter.AddSingleOpusPacket(encodeBuffer, (byte)encodeLength, _audioOpusTargetFrameMs);

            }

            _overflow = new byte[PCMBufferLength - frameEncodeCount * bytesPerOpusFrame];
            System.Array.Copy(PCMBuffer, frameEncodeCount * bytesPerOpusFrame, _overflow, 0, _overflow.Length);
        }

        /// <summary>
        /// Integer division truncates the rate to whole kHz. For example, 44100 Hz becomes 44, so
        /// the result is 44 * 2 * 2 = 176 bytes per ms for 16 bit stereo.
        /// </summary>
        private int CalcInputBytesPerMs()
        {
            return ((_audioInputSampleRate / 1000) * _audioBytesPerSample) * _audioInputChannels;
        }

        private int CalcSampleLengthMs(int PCMBufferLength)
        {
            return PCMBufferLength / (((_audioInputSampleRate / 1000) * _audioBytesPerSample) * _audioInputChannels);
        }

        /// <summary>
        /// Bytes for one Opus frame. For example, 64 bytes per ms times 20 ms gives 1280 bytes.
        /// </summary>
        private int CalcPCMBytesPerOpusFrame()
        {
            return CalcInputBytesPerMs() * _audioOpusTargetFrameMs;
        }


        /// <summary>
        /// The Ogg writer is closed before the pipe, so its trailing data is written while the
        /// stream is still open.
        /// </summary>
        public bool FinishRecording()
        {
            if (_outputpipe != null && _oggOpusWriter != null)
            {
                _oggOpusWriter.CloseOutput();

                return _outputpipe.ClosePipe();
            }
            return false;
        }

        /// <summary>
        /// This returns true only when the pipe was closed before and opens now. The Ogg writer is
        /// created on the pipe's underlying stream, bypassing the StreamWriter.
        /// </summary>
        public bool InitialiseRecording()
        {
            if (_outputpipe != null)
            {
                if (!_outputpipe.IsOpen)
                {
                    if (_outputpipe.OpenPipe())
                    {

                        _oggOpusWriter = new OggOpusFileWriter(_outputpipe.WriteStream.BaseStream, _audioInputSampleRate, _audioInputChannels);

                        return true;
                    }
                    else
                    {
                        if (_logger != null)
                        {
                            _logger.Error("OpusComposer: Unable to open output pipe", null);
                        }
                    }
                }
            }
            return false;
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls
        private int _audioInputSampleRate;
        private int _audioInputChannels;
        private int _audioInputSampleBits;
        private int _audioBytesPerSample;
        private OggOpusFileWriter _oggOpusWriter;
        private IOpusEncoder _opusEncoder;

        /// <summary>
        /// Overflow buffer - when audio comes in it is not guaranteed to be in frame size chunks, exteremly unlikely but we need to cater for this 
        /// </summary>
        byte[] _overflow;

        private int _audioOpusTargetFrameMs;

        /// <summary>
        /// Maximum length in bytes of a single encoded Opus packet 
        /// </summary>
        private const int OpusPacketMaxLength = 254; // decision affects lots of buffer operations related to encode/decoded packets

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {

                    this._opusEncoder = null;
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
