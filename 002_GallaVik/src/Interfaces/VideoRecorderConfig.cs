using System;
using GallaVik.Interfaces;

namespace GallaVik.Interfaces
{
    /// <summary>
    /// MultipleFiles restarts the stream once the configured duration's worth of frames has been
    /// captured; OneFile keeps a single stream until stopped.
    /// </summary>
    public enum RecordingFileCreationMode
    {
        MultipleFiles,
        OneFile
    }
}

namespace GallaVik.Config
{
    public enum VideoOutputType
    {
        VPXEnc_Webm,
        YCbCr
    }

    public partial class VideoRecorderConfig : IVideoRecorderConfig
    {
        /// <summary>
        /// Must be non-zero: the recording thread divides 1000 by it when a stream starts.
        /// </summary>
        public int TargetFrameRate { get; set; }
        public TimeSpan RecordingFileCreationDuration { get; set; }
        public bool EnableDebugMode { get; set; }

        public string VideoOutputDirectory { get; set; }
        public VideoOutputType VideoOutputType { get; set; }
        public RecordingFileCreationMode RecordingFileCreationMode { get; set; }
        public string VideoOutputPrefix { get; set; }
        public string VPXFilePath { get; set; }
        /// <summary>
        /// Handed to the capture source as its scaling divisor each time a stream starts.
        /// </summary>
        public int FrameScaling { get; set; }
    }
}
