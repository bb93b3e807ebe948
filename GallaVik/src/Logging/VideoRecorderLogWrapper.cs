/*
 * Forwards log calls to an optional base logger and serves as both the video and the audio logger
 * interface. The same EnableDebugMode flag is read elsewhere to show child-process windows and
 * pick verbose encoder options.
 */
using EvnerexAudioRecorderCore.Interfaces;
using GallaVik.Interfaces;
using System;

namespace GallaVik.Logging
{
    public class VideoRecorderLogWrapper : IVideoRecordingLogger, IAudioRecorderLogger
    {
        private IVideoRecordingLogger _baseLogger;

        public bool EnableDebugMode { get; set; }

        public VideoRecorderLogWrapper(IVideoRecordingLogger baseLogger)
        {
            this._baseLogger = baseLogger;
        }

        /// <summary>
        /// Debug messages are dropped unless debug mode is on. Info and Error always pass through.
        /// A null base logger turns every call into a no-op.
        /// </summary>
        public void Debug(string message)
        {
            if (_baseLogger != null && EnableDebugMode)
            {
                _baseLogger.Debug(message);
            }
        }

        public void Error(string message, Exception Ex)
        {
            if (_baseLogger != null)
            {
                _baseLogger.Error(message, Ex);
            }
        }

        public void Info(string message)
        {
            if (_baseLogger != null)
            {
                _baseLogger.Info(message);
            }
        }
    }
}
