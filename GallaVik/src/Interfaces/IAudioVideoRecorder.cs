using System;

namespace GallaVik.Interfaces
{
    /// <summary>
    /// 
    /// Interface defining an AudioVideoRecorder class to record audio and video from the app
    /// each call to StartXXXRecording must be paired with a call to StopXXXRecording before opening 
    /// a new recording via either the video recording pair of calls 
    /// 
    /// The VideoRecorder user IVideoRecordingScreenCapture by default 
    /// 
    /// </summary>

    public interface IAudioVideoRecorder : IDisposable
    {
        /// <summary>
        /// Each Start call is paired with a Stop before another recording is started.
        /// </summary>
        bool IsRecording { get; }
        bool StartAudioVideoRecording(IAudioVideoRecorderConfig configuration);
        bool StopAudioVideoRecording();
        IAudioVideoRecorderConfig CreateConfiguration();
        /// <summary>
        /// Shuts down the recorder, separately from the Start/Stop pairing.
        /// </summary>
        bool Shutdown(); 

        event AudioVideoRecorderEventHandler AudioVideoRecorderEvents;

    }
}
