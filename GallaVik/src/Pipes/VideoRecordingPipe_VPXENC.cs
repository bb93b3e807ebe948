/*
 * Streams frames into an external VPX encoder process through its standard input, and the encoder
 * writes a WebM file. OpenPipe starts the process with stdin redirected and marks the pipe open.
 * WriteStream then exposes that stdin for callers to write into. ClosePipe flushes and closes
 * stdin, waits for the encoder to exit, and releases the process. The child's window and the
 * encoder's quiet or verbose flags follow the debug-mode setting of the logger wrapper. _logger is
 * used without null checks in opening and closing.
 */
using GallaVik.ExternalCommands;
using GallaVik.Interfaces;
using GallaVik.Logging;
using System;
using System.Diagnostics;
using System.IO;

namespace GallaVik.Pipes
{
    class VideoRecordingPipe_VPXENC : IVideoRecordingPipe
    {
        private Process _childProcess = null;
        private string _VPXEncFilePath = null;
        private IVideoRecordingLogger _logger = null;
        private bool _isOpen = false;

        public string OutputFileName { get; private set; }

        public bool IsOpen
        {
            get
            {
                return _isOpen;
            }
        }

        public StreamWriter WriteStream
        {
            get
            {
                if (IsOpen)
                {
                    // Writes go directly to the child's redirected stdin. This is valid only
                    // between OpenPipe and ClosePipe, and outside that window the getter returns
                    // null.
                    return _childProcess.StandardInput;
                } else
                {
                    return null;
                }
            }
        }

        public VideoRecordingPipe_VPXENC(string VPXEncPath, string OutputFileName, IVideoRecordingLogger logger)
        {
            _VPXEncFilePath = VPXEncPath;
            this.OutputFileName = OutputFileName;
            _isOpen = false;
            _logger = logger;
        }

        /// <summary>
        /// The leading "-" makes the encoder read its input from stdin. Debug mode replaces -q with
        /// --debug and -v, and all other options are the same in both variants. The output name is
        /// escaped and quoted.
        /// </summary>
        public string GetVPXEncArgs()
        {
            if (_logger is VideoRecorderLogWrapper logWrapper && logWrapper.EnableDebugMode)
            {
                return String.Format("- -o \"{0}\" --debug --threads=8 --rt -v --profile=1 --codec=vp8 --webm --target-bitrate=64 --kf-max-dist=2", CommandLineArgument.Escape(OutputFileName));
            }
            else
            {
                return String.Format("- -o \"{0}\" -q --threads=8 --rt --profile=1 --codec=vp8 --webm --target-bitrate=64 --kf-max-dist=2", CommandLineArgument.Escape(OutputFileName));
            }
        }

        /// <summary>
        /// Closing stdin is what signals end of input to the encoder; WaitForExit then blocks until
        /// the file is finished. _isOpen is cleared and the process released even when this fails,
        /// which returns false.
        /// </summary>
        public bool ClosePipe()
        {
            if (IsOpen)
            {
                try
                {
                    try
                    {
                        _childProcess.StandardInput.Flush();
                        _childProcess.StandardInput.Close();
                        _childProcess.WaitForExit();
                    }
                    finally
                    {
                        // The finally block runs even if flushing, closing or waiting throws.
                        // Because of that, the pipe always ends up closed and can be opened again.
                        _childProcess.Dispose();
                        _childProcess = null;
                        _isOpen = false;
                    }
                    return true;
                }
                catch (Exception E)
                {
                    _logger.Error("PIPE(VPXENC): Error closing stream", E);
                    return false;
                }
            }
            // Closing a pipe that is not open counts as success.
            return true;
        }

        public bool OpenPipe()
        {
            _logger.Info("Enter >> VPXEnc OpenPipe");
            // Calling OpenPipe on a pipe that is already open returns false and leaves the running
            // process untouched.
            if (!IsOpen)
            {
                Process p = new Process();
                p.StartInfo.FileName = _VPXEncFilePath;
                p.StartInfo.Arguments = GetVPXEncArgs();

                _logger.Info("PIPE(VPXENC): FileName: " + p.StartInfo.FileName);
                _logger.Info("PIPE(VPXENC): Args: " + p.StartInfo.Arguments);

                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                if (_logger is VideoRecorderLogWrapper logWrapper && logWrapper.EnableDebugMode)
                {
                    p.StartInfo.CreateNoWindow = false;
                }
                else
                {
                    p.StartInfo.CreateNoWindow = true;
                }

                try
                {
                    bool process_start = p.Start();
                    // The pipe is marked open as soon as Start returns without throwing. The
                    // result of Start is only written to the log.
                    _childProcess = p;
                    _isOpen = true;
                    _logger.Info(String.Format("PIPE(VPXENC): Open (DidStart: {0}, HasExited: {1})", process_start, p.HasExited));
                    return true;
                }

                catch (Exception E)
                {
                    _logger.Error("PIPE(VPXENC): Error opening stream", E);
                    // On failure _childProcess and _isOpen keep their earlier values, so the pipe
                    // stays closed.
                    if (p != null) p.Dispose();
                }
            }
            return false;
        }
    }
}
