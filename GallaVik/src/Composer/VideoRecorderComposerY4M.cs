/*
 * Streams captured frames into an output pipe as a Y4M stream. InitialiseRecording opens the pipe
 * and writes the stream header, each later CaptureFrame call asks the capture source for a frame
 * and appends a FRAME record with its three planes, and FinishRecording closes the pipe. Header
 * and frame writes both do nothing while the pipe is null or not open, so no frame is requested
 * from the source before InitialiseRecording succeeds.
 */
using GallaVik.Interfaces;

namespace GallaVik.Composer
{
    /// <summary>
    /// 
    /// Implements a VideoRecordingComposer outputting video as Y4M via an output pipe 
    /// 
    /// No recording occurs until the outputpipe is created and opened 
    /// 
    /// </summary>
    internal class VideoRecorderComposerY4M : IVideoRecordingComposer
    {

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

        public VideoRecorderComposerY4M(IVideoRecordingScreenCapture ScreenCaptureSource, IVideoRecordingPipe OutputPipe, int TargetFrameRate, IVideoRecordingLogger logger)
        {
            _captureSource = ScreenCaptureSource;
            _outputpipe = OutputPipe;
            _logger = logger;

            _targetFrameRate = TargetFrameRate;
        }

        /// <summary>
        /// Returns true only when the pipe exists, is not yet open, a capture source is set and
        /// OpenPipe succeeds; a pipe that is already open yields false and no second header is
        /// written.
        /// </summary>
        public bool InitialiseRecording()
        {
            if (_outputpipe != null)
            {
                if (!_outputpipe.IsOpen)
                {
                    if (_captureSource != null)
                    {
                        if (_outputpipe.OpenPipe())
                        {
                            WriteY4MHeader();
                            return true;
                        }
                        else
                        {
                            if (_logger != null)
                            {
                                _logger.Error("Y4M: Unable to open output pipe", null);
                            }
                        }
                    }
                }
            }
            return false;
        }

        public bool FinishRecording()
        {
            if (_outputpipe != null)
            {
                return _outputpipe.ClosePipe();
            }
            return false;
        }

        public void WriteY4MHeader()
        {
            if (_outputpipe != null)
            {
                if (_outputpipe.IsOpen)
                {
                    // Width and height come from the capture source and the rate goes in as
                    // F{rate}:1, so a rate of 1 gives F1:1; C444 declares both chroma planes at
                    // full frame size.
                    string headerString = string.Format("YUV4MPEG2 W{0} H{1} F{2}:1 Ip A1:1 C444\n", _captureSource.CaptureFrameWidth, _captureSource.CaptureFrameHeight, _targetFrameRate);
                    _outputpipe.WriteStream.Write(headerString);
                }
            }
        }

        public void CaptureFrame()
        {
            if (_captureSource != null)
            {
                if (_outputpipe != null)
                {
                    if (_outputpipe.IsOpen)
                    {
                        // The using block disposes each captured frame once its planes are
                        // written.
                        using (var capturedFrame = _captureSource.CaptureFrame())
                        {
                            _outputpipe.WriteStream.Write("FRAME\n");
                            // Flushing the text writer before writing planes to its base stream
                            // keeps the FRAME marker ahead of the plane bytes.
                            _outputpipe.WriteStream.Flush();
                            _outputpipe.WriteStream.BaseStream.Write(capturedFrame.YPlane, 0, capturedFrame.YPlane.Length);
                            _outputpipe.WriteStream.BaseStream.Write(capturedFrame.CbPlane, 0, capturedFrame.CbPlane.Length);
                            _outputpipe.WriteStream.BaseStream.Write(capturedFrame.CrPlane, 0, capturedFrame.CrPlane.Length);
                        };
                    }
                }
            }
        }

        private IVideoRecordingScreenCapture _captureSource;
        private IVideoRecordingPipe _outputpipe;
        private IVideoRecordingLogger _logger;
        private int _targetFrameRate;

    }
}
