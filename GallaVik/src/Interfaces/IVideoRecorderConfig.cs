using System;

namespace GallaVik.Interfaces
{
    public interface IVideoRecorderConfig
    {
        /// <summary>
        /// 
        /// Path to the vpxenc executable, which encodes the WebM output (VideoOutputType webm).
        /// 
        /// </summary>
        string VPXFilePath { get; set; }
        /// <summary>
        /// The setter accepts only 1 to 4.
        /// </summary>
        int FrameScaling { get; set; }
        string VideoOutputDirectory { get; set; }
        string VideoOutputPrefix { get; set; }
        /// <summary>
        /// The setter accepts only 1, and the value becomes the Y4M header rate.
        /// </summary>
        int TargetFrameRate { get; set; }
        VideoRecordingOutputType VideoOutputType { get; set; }
        RecordingFileCreationMode RecordingFileCreationMode { get; set; }
        /// <summary>
        /// The setter rejects durations under 5 seconds.
        /// </summary>
        TimeSpan RecordingFileCreationDuration { get; set; }
        bool EnableDebugMode { get; set; }

        IVideoRecorderConfig Duplicate();
    }
}
