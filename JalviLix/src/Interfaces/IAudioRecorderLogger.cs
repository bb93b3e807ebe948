using System;

namespace EvnerexAudioRecorderCore.Interfaces
{
    /// <summary>
    /// Logging abstraction handed to the audio manager and the platform audio driver.
    /// </summary>
    public interface IAudioRecorderLogger
    {
        void Error(string message, Exception Ex);
        void Info(string message);
        void Debug(string message);
    }
}
