using System;

namespace GallaVik.Interfaces
{
    public interface IVideoRecorderConfig
    {
        /// <summary>
        /// 
        /// Path to the VPCEncoder.exe file - really only necessary if debugging encoder issues OR for output to VPCDECOder.exe 
        /// We generally use an embedded codec 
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
