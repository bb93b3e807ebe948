/*
 * Video-only event kinds whose four values, 0 to 3, match the first four of
 * AudioVideoRecorderEventType.
 */
namespace GallaVik.Interfaces
{
    public enum VideoRecorderEventType
    {
        Shutdown = 0,
        VideoRecordingStarted,
        VideoRecordingStopped,
        VideoRecordingError
    }

    public delegate void VideoRecorderEventHandler(object sender, VideoRecorderEventArgs args);
}
