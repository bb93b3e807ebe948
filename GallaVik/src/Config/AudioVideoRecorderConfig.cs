/*
 * Holds settings for a combined audio and video recording and checks three of them as they are
 * set: frame scaling must lie in 1 to 4, the target frame rate must be exactly 1, and the file
 * creation duration must be at least 5 seconds. The constructor fills in defaults through the same
 * setters, and Duplicate builds a new instance by assigning every public property in turn, so both
 * paths rerun these checks.
 */
using System;
using GallaVik.Interfaces;

namespace GallaVik.Config
{
    /// <summary>
    ///   
    /// Configuration container for the AudioVideo recorder
    /// contains parameters such as the video frame scaling divisor
    /// the target FPS, path for VPX executable etc...
    /// 
    /// </summary>

    public class AudioVideoRecorderConfig : IAudioVideoRecorderConfig
    {
        private int _targetFrameRate;
        private int _frameScaling;
        private TimeSpan _recordingFileCreationDuration;

        public string VPXFilePath { get; set; }

        public string MUXFilePath { get; set; }

        /// <summary>
        /// Accepts 1 through 4 inclusive; 0 or 5 throws ArgumentException and leaves the stored
        /// value unchanged.
        /// </summary>
        public int VideoFrameScaling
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

        public string AudioVideoOutputDirectory { get; set; }

        public string AudioVideoOutputPrefix { get; set; }

        public int VideoTargetFrameRate
        {
            get => _targetFrameRate;
            // The two checks together admit only 1: 0 fails the first and 2 fails the second.
            set
            {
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
        public AudioRecordingOutputType AudioOutputType { get; set; }
        public RecordingFileCreationMode RecordingFileCreationMode { get; set; }

        public TimeSpan RecordingFileCreationDuration
        {
            get => _recordingFileCreationDuration;
            set
            {
                // The test is strictly less than 5000 ms, so exactly 5 seconds passes while 4.999
                // seconds throws.
                if (value.TotalMilliseconds < 5000)
                {
                    throw new ArgumentException("Recording File Creation Duration cannot be less that 5 seconds", "RecordingFileCreationDuration");
                }
                _recordingFileCreationDuration = value;
            }
        }

        public bool EnableDebugMode { get; set; }

        public int AudioSampleRateKhz { get; set; }

        public int AudioChannels { get; set; }

        public int AudioBitsPerSample { get; set; }

        public bool AudioCaptureDefaultInput { get; set; }

        public bool AudioCaptureDefaultOutput { get; set; }

        public bool DeleteMuxInputFiles { get; set; }

        /// <summary>
        /// Starts from a new instance whose constructor defaults are then overwritten one property
        /// at a time, so no default survives in the copy; strings are assigned by reference and
        /// value types by value.
        /// </summary>
        public IAudioVideoRecorderConfig Duplicate()
        {
            AudioVideoRecorderConfig newConfig = new AudioVideoRecorderConfig();
            newConfig.VideoFrameScaling = this.VideoFrameScaling;
            newConfig.VideoTargetFrameRate = this.VideoTargetFrameRate;
            newConfig.AudioVideoOutputDirectory = this.AudioVideoOutputDirectory;
            newConfig.AudioVideoOutputPrefix = this.AudioVideoOutputPrefix;
            newConfig.VPXFilePath = this.VPXFilePath;
            newConfig.MUXFilePath = this.MUXFilePath;
            newConfig.VideoOutputType = this.VideoOutputType;
            newConfig.AudioOutputType = this.AudioOutputType;
            newConfig.RecordingFileCreationMode = this.RecordingFileCreationMode;
            newConfig.RecordingFileCreationDuration = this.RecordingFileCreationDuration;
            newConfig.EnableDebugMode = this.EnableDebugMode;
            newConfig.AudioSampleRateKhz = this.AudioSampleRateKhz;
            newConfig.AudioChannels = this.AudioChannels;
            newConfig.AudioCaptureDefaultInput = this.AudioCaptureDefaultInput;
            newConfig.AudioCaptureDefaultOutput = this.AudioCaptureDefaultOutput;
            newConfig.AudioBitsPerSample = this.AudioBitsPerSample;
            newConfig.DeleteMuxInputFiles = this.DeleteMuxInputFiles;

            return newConfig;
        }

        /// <summary>
        /// Scaling, frame rate and duration go through their setters, so the defaults also pass
        /// validation; the output directory, VPX path and MUX path are left null here.
        /// </summary>
        public AudioVideoRecorderConfig()
        {
            // Recommended Defaults
            this.VideoFrameScaling = 2;
            this.AudioVideoOutputPrefix = "VideoRecording";
            this.VideoTargetFrameRate = 1;
            this.VideoOutputType = VideoRecordingOutputType.webm;
            this.AudioOutputType = AudioRecordingOutputType.OggOpus;
            this.RecordingFileCreationMode = RecordingFileCreationMode.SingleFile;
            this.RecordingFileCreationDuration = TimeSpan.FromMinutes(2);
            this.EnableDebugMode = false;
            this.AudioSampleRateKhz = 16000;
            this.AudioChannels = 2;
            this.AudioBitsPerSample = 16;
            this.AudioCaptureDefaultInput = true;
            this.AudioCaptureDefaultOutput = true;
            this.DeleteMuxInputFiles = true;
        }
    }
}
