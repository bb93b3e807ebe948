using System;

namespace GallaVik.Interfaces
{
    /// <summary>
    /// 
    /// Logging abstraction interface for the VideoRecorder 
    /// allows clients to use any logging package they choose and this package will 
    /// be responsible for generating the appropriate log output using that API 
    /// 
    /// </summary>
    public interface IVideoRecordingLogger
    {
        /// <summary>
        /// Ex may be null. The composers pass null when a pipe fails to open.
        /// </summary>
        void Error(string message, Exception Ex);
        void Info(string message);
        void Debug(string message);
    }

}
