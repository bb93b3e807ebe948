/*
 * Holds settings for a video-only recording, validating scaling (1 to 4), target frame rate (only
 * 1) and file creation duration (at least 5 seconds) in their setters. The constructor applies
 * defaults through those setters and Duplicate copies every public property into a fresh instance,
 * so copies pass the same checks.
 */
using System;
using GallaVik.Interfaces;

namespace GallaVik.Config
{
    /// <summary>
    ///   
    /// Configuration container for the video recorder
    /// contains parameters such as the video frame scaling divisor
    /// the target FPS, path for VPX executable etc...
    /// 
    /// </summary>

    public class VideoRecorderConfig : IVideoRecorderConfig
    {
        private int _targetFrameRate;
        private int _frameScaling;
        private TimeSpan _recordingFileCreationDuration;

        public string VPXFilePath { get; set; }

        /// <summary>
        /// Values outside 1 to 4 throw ArgumentException before the field is touched, so a failed
        /// set keeps the previous scaling.
        /// </summary>
        public int FrameScaling
        { 
            get => _frameScaling;
            set
            {
                if (value < 1)
                {
                    throw new ArgumentException("FrameScaling must be set to a postive number greater than 1");
                }
                if (value > 4)
                {
                    throw new ArgumentException("FrameScaling greater than 4 not supported.");
                }

                _frameScaling = value;
            }
        }

        public string VideoOutputDirectory { get; set; }

        public string VideoOutputPrefix { get; set; }

        public int TargetFrameRate
        {
            get => _targetFrameRate;
            // Only 1 passes both checks; 0 throws the first exception and 2 throws the second.
            set {
                if (value < 1)
                {
                    throw new ArgumentException("TargetFrameRate less than 1 not supported", "TargetFrameRate");
                }
                if (value > 1)
                {
                    throw new ArgumentException("TargetFrameRate greater than 1 not supported", "TargetFrameRate");
                }
                _targetFrameRate = value;
            }
        }

        public VideoRecordingOutputType VideoOutputType { get; set; }
        public RecordingFileCreationMode RecordingFileCreationMode { get; set; }

        public TimeSpan RecordingFileCreationDuration
        {
            get => _recordingFileCreationDuration;
            set
            {
                // The bound is strict, so TimeSpan.FromSeconds(5) is accepted and anything shorter
                // throws.
                if (value.TotalMilliseconds < 5000)
                {
                    throw new ArgumentException("Recording File Creation Duration cannot be less that 5 seconds", "RecordingFileCreationDuration");
                }
                _recordingFileCreationDuration = value;
            }
        }

        public bool EnableDebugMode { get; set; }

        /// <summary>
        /// Starts from a new instance whose defaults are then overwritten property by property;
        /// string values are shared references, which strings being immutable makes harmless.
        /// </summary>
        public IVideoRecorderConfig Duplicate()
        {
            VideoRecorderConfig newConfig = new VideoRecorderConfig();
            newConfig.FrameScaling = this.FrameScaling;
            newConfig.TargetFrameRate = this.TargetFrameRate;
            newConfig.VideoOutputDirectory = this.VideoOutputDirectory;
            newConfig.VideoOutputPrefix = this.VideoOutputPrefix;
            newConfig.VPXFilePath = this.VPXFilePath;
            newConfig.VideoOutputType = this.VideoOutputType;
            newConfig.RecordingFileCreationMode = this.RecordingFileCreationMode;
            newConfig.RecordingFileCreationDuration = this.RecordingFileCreationDuration;
            newConfig.EnableDebugMode = this.EnableDebugMode;

            return newConfig;
        }

        /// <summary>
        /// VideoOutputDirectory and VPXFilePath are left null here; only the validated properties
        /// and the prefix, type and mode get values.
        /// </summary>
        public VideoRecorderConfig()
        {
            // Recommended Defaults
            this.FrameScaling = 2;
            this.VideoOutputPrefix = "VideoRecording";
            this.TargetFrameRate = 1;
            this.VideoOutputType = VideoRecordingOutputType.webm;
            this.RecordingFileCreationMode = RecordingFileCreationMode.SingleFile;
            this.RecordingFileCreationDuration = TimeSpan.FromMinutes(2);
            this.EnableDebugMode = false;
        }
    }
}
