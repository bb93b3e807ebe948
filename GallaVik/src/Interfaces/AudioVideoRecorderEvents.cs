/*
 * Lists the recorder's event kinds, numbered from Shutdown at 0, and the handler delegate that
 * receives them.
 */
namespace GallaVik.Interfaces
{
    public enum AudioVideoRecorderEventType
    {
        Shutdown = 0,
        VideoRecordingStarted,
        VideoRecordingStopped,
        VideoRecordingError,
        AudioRecordingStarted,
        AudioRecordingStopped,
        AudioRecordingError,
        MuxStarted,
        MuxStopped,
        MuxError,
        AudioRecorderDebugMessage,
        VideoRecorderDebugMessage
    }

    /// <summary>
    /// Handlers receive the sender and an AudioVideoRecorderEventArgs.
    /// </summary>
    public delegate void AudioVideoRecorderEventHandler(object sender, AudioVideoRecorderEventArgs args);
}
