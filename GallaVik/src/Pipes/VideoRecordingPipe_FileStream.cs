/*
 * Writes recording output straight to a local file through a StreamWriter. OpenPipe creates the
 * file and ClosePipe closes it. IsOpen is just whether a writer is currently held, and consumers
 * write through WriteStream while it is open.
 */
using GallaVik.Interfaces;
using System;
using System.IO;

namespace GallaVik.Pipes
{
    class VideoRecordingPipe_FileStream : IVideoRecordingPipe
    {
        private IVideoRecordingLogger _logger;

        public StreamWriter WriteStream { get; private set; }
        public string OutputFileName { get; private set; }

        public VideoRecordingPipe_FileStream(string FileName, IVideoRecordingLogger logger)
        {
            OutputFileName = FileName;
            _logger = logger;
        }

        public bool IsOpen
        {
            get
            {
                return WriteStream != null;
            }
        }

        public bool ClosePipe()
        {
            try
            {
                if (WriteStream != null)
                {
                    WriteStream.Close();
                    WriteStream = null;
                }
                // Closing when nothing is open still returns true, so ClosePipe can be called
                // repeatedly.
                return true;
            }
            catch (Exception E)
            {
                if (_logger != null) _logger.Error("PIPE(FILE): Exception closing stream", E);
            }
            return false;
        }

        public bool OpenPipe()
        {
            // Any writer left from an earlier open is closed first, so reopening never leaks a
            // handle.
            ClosePipe();
            try
            {
                // FileMode.CreateNew throws if the file already exists. That exception is logged
                // and OpenPipe returns false, leaving WriteStream null.
                FileStream fs = new FileStream(OutputFileName, FileMode.CreateNew);
                WriteStream = new StreamWriter(fs);
                return true;
            }
            catch (Exception E)
            {
                if (_logger != null) _logger.Error("PIPE(FILE): Unable to open stream to " + OutputFileName + ".", E);
            }
            return false;
        }
    }
}
