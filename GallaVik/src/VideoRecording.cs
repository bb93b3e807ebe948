using GallaVik.Interfaces;
using GallaVik.Logging;
using GallaVik.VideoRecorderThread;

namespace GallaVik
{
    /// <summary>
    /// Class with static methods to create IVideoRecorder and IAudioVideoRecorder implementations
    /// </summary>
    public class VideoRecording
    {
        /// <summary>
        /// Create an IVideoRecorder instance
        /// </summary>
        /// <param name="captureSource">An IVideoRecordingScreenCapture implementation that provides  screen capture services</param>
        /// <param name="logger">An IVideoRecordingLogger implementation to capture log output.  use NULL to prevent log output</param>
        /// <returns>The created IVideRecorder instance, requires calling dispose to ensure proper cleanup.</returns>
        public static IVideoRecorder CreateVideoRecorder(IVideoRecordingScreenCapture captureSource, IVideoRecordingLogger logger)
        {
            // A null logger is still wrapped, so the recorder always holds a non-null wrapper and
            // log calls need no null checks.
            VideoRecorderLogWrapper logWrapper = new VideoRecorderLogWrapper(logger);

            return new VideoRecorderThread.VRThreadManager(captureSource, logWrapper);
        }


        /// <summary>
        /// Creates an IAudioVideoRecorder whose worker thread starts in the constructor; the caller
        /// must dispose it to stop that thread.
        /// </summary>
        public static IAudioVideoRecorder CreateAudioVideoRecorder(IVideoRecordingScreenCapture captureSource, IVideoRecordingLogger logger)
        {
            VideoRecorderLogWrapper logWrapper = new VideoRecorderLogWrapper(logger);

            return new VideoRecorderThread.AVRThreadManager(captureSource, logWrapper);
        }
    }
}
