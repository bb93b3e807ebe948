namespace GallaVik.Interfaces
{
    /// <summary>
    /// 
    /// Interface defining a video frame capture API 
    /// Default behaviour should be to capture the main screen 
    /// Optionally to capture a process GameWindow 
    /// 
    /// Also supports adjustable frame scaling to capture smaller recordings 
    /// </summary>
    public interface IVideoRecordingScreenCapture
    {
        int CaptureFrameWidth { get; }
        int CaptureFrameHeight { get; }

        /// <summary>
        /// Divisor applied to the screen size, so a larger divisor gives a smaller frame.
        /// </summary>
        int CaptureFrameScalingDivisor { get; set; }
        /// <summary>
        /// The returned frame is disposable, and callers wrap it in a using block.
        /// </summary>
        IVideoRecordingFrame_YCbCr CaptureFrame();
    }
}
