using GallaVik.Interfaces;
using System;

namespace GallaVik.Interfaces
{
    public interface IAudioVideoRecorderConfig
    {
        /// <summary>
        /// 
        /// Path to the MUX executable used to combine the audio and video recordings 
        /// 
        /// </summary>
        string MUXFilePath { get; set; }

        /// <summary>
        /// Path to the vpxenc executable, which encodes the WebM output (VideoOutputType webm).
        /// </summary>
        string VPXFilePath { get; set; }

        /// <summary>
        /// The setter accepts only 1 to 4.
        /// </summary>
        int VideoFrameScaling { get; set; }
        string AudioVideoOutputDirectory { get; set; }
        string AudioVideoOutputPrefix { get; set; }
        /// <summary>
        /// The setter accepts only 1.
        /// </summary>
        int VideoTargetFrameRate { get; set; }
        VideoRecordingOutputType VideoOutputType { get; set; }
        AudioRecordingOutputType AudioOutputType { get; set; }
        RecordingFileCreationMode RecordingFileCreationMode { get; set; }
        /// <summary>
        /// The setter rejects durations under 5 seconds.
        /// </summary>
        TimeSpan RecordingFileCreationDuration { get; set; }
        bool EnableDebugMode { get; set; }
        /// <summary>
        /// Despite the name, the default stored here is 16000.
        /// </summary>
        int AudioSampleRateKhz { get; set; }
        int AudioChannels { get; set; }
        int AudioBitsPerSample { get; set; }
        bool AudioCaptureDefaultInput { get; set; }
        bool AudioCaptureDefaultOutput { get; set; }
        bool DeleteMuxInputFiles { get; set; }

        /// <summary>
        /// Returns an independent config of the same settings.
        /// </summary>
        IAudioVideoRecorderConfig Duplicate();
    }
}
