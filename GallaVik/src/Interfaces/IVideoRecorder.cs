using System;

namespace GallaVik.Interfaces
{
    /// <summary>
    /// 
    /// Interface defining a VideoRecorder class to record video from the app
    /// each call to StartRecording must be paired with a call to StopRecording before opening 
    /// a new recording 
    /// 
    /// The VideoRecorder user IVideoRecordingScreenCapture by default 
    /// 
    /// </summary>

    public interface IVideoRecorder : IDisposable
    {
        /// <summary>
        /// Each StartVideoRecording is paired with a StopVideoRecording before another recording is
        /// started.
        /// </summary>
        bool IsRecording { get; }
        bool StartVideoRecording(IVideoRecorderConfig configuration);
        bool StopVideoRecording();
        IVideoRecorderConfig CreateConfiguration();
        bool Shutdown();

        event VideoRecorderEventHandler VideoRecorderEvents;

    }
}
