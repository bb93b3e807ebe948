using System.IO;
using GallaVik.Interfaces;

namespace GallaVik.Composer
{
    /// <summary>
    /// 
    /// Implements an AudioRecordingComposer outputting 
    /// audio as wave PCM via an output pipe 
    /// 
    /// No recording occurs until the outputpipe is created and opened 
    /// 
    /// </summary>
    class AudioRecorderComposerWav : IAudioRecordingComposer
    {
        private IVideoRecordingPipe _outputpipe;
        private IVideoRecordingLogger _logger;
        private Stream _outputStream;
        private long _dataLength;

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

        public AudioRecorderComposerWav(IVideoRecordingPipe OutputPipe, int InputSampleRate, int InputSampleChannels, int InputSampleBits, IVideoRecordingLogger logger)
        {
            _outputpipe = OutputPipe;
            _logger = logger;

            AudioInputSampleRate = InputSampleRate;
            AudioInputChannels = InputSampleChannels;
            AudioInputSampleBits = InputSampleBits;
        }

        public int AudioInputSampleRate { get; }

        public int AudioInputChannels { get; }

        public int AudioInputSampleBits { get; }

        /// <summary>
        /// The samples are written as they come, after the header.
        /// </summary>
        public void AddPCMSample(byte[] PCMBuffer, int PCMBufferLength)
        {
            _outputStream.Write(PCMBuffer, 0, PCMBufferLength);
            _dataLength += PCMBufferLength;
        }

        /// <summary>
        /// The header is written again with the final lengths before the pipe is closed.
        /// </summary>
        public bool FinishRecording()
        {
            if (_outputStream != null)
            {
                _outputStream.Seek(0, SeekOrigin.Begin);
                WriteHeader();
                _outputStream = null;

                return _outputpipe.ClosePipe();
            }
            return false;
        }

        /// <summary>
        /// This returns true only when the pipe was closed before and opens now. The header is
        /// written with zero lengths, on the pipe's underlying stream.
        /// </summary>
        public bool InitialiseRecording()
        {
            if (_outputpipe != null)
            {
                if (!_outputpipe.IsOpen)
                {
                    if (_outputpipe.OpenPipe())
                    {
                        _outputStream = _outputpipe.WriteStream.BaseStream;
                        _dataLength = 0;
                        WriteHeader();

                        return true;
                    }
                    else
                    {
                        if (_logger != null)
                        {
                            _logger.Error("WavComposer: Unable to open output pipe", null);
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 44 byte RIFF header of an integer PCM wave file.
        /// </summary>
        private void WriteHeader()
        {
            int blockAlign = AudioInputChannels * AudioInputSampleBits / 8;
            BinaryWriter writer = new BinaryWriter(_outputStream, System.Text.Encoding.ASCII, true);
            writer.Write("RIFF"u8);
            writer.Write((int)(36 + _dataLength));
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)AudioInputChannels);
            writer.Write(AudioInputSampleRate);
            writer.Write(AudioInputSampleRate * blockAlign);
            writer.Write((short)blockAlign);
            writer.Write((short)AudioInputSampleBits);
            writer.Write("data"u8);
            writer.Write((int)_dataLength);
            writer.Flush();
        }
    }
}
