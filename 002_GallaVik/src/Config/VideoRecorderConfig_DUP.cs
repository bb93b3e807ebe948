using GallaVik.Interfaces;

namespace GallaVik.Config
{
    public partial class VideoRecorderConfig : IVideoRecorderConfig
    {
        /// <summary>
        /// Returns an independent copy so later edits to the caller's config do not reach a
        /// recording already in progress.
        /// </summary>
        public IVideoRecorderConfig Duplicate()
        {
            VideoRecorderConfig config = new VideoRecorderConfig();
            config.DoDup(this);
            return config;
        }

        /// <summary>
        /// Every property must be listed here; one left out falls back to its default in the copy.
        /// </summary>
        private void DoDup(VideoRecorderConfig config)
        {
            this.TargetFrameRate = config.TargetFrameRate;
            this.RecordingFileCreationDuration = config.RecordingFileCreationDuration;
            this.EnableDebugMode = config.EnableDebugMode;
            this.VideoOutputDirectory = config.VideoOutputDirectory;
            this.VideoOutputType = config.VideoOutputType;
            this.RecordingFileCreationMode = config.RecordingFileCreationMode;
            this.VideoOutputPrefix = config.VideoOutputPrefix;
            this.VPXFilePath = config.VPXFilePath;
            this.FrameScaling = config.FrameScaling;
        }
    }
}
