namespace GallaVik.Interfaces
{
    /// <summary>
    /// 
    /// Defines a recording composer that outputs encoded video frames to an output pipe 
    /// 
    /// </summary>
    interface IVideoRecordingComposer
    {
        /// <summary>
        /// Name of the videoRecordingOutputpipe 
        /// </summary>
        string OutputFileName { get; }

        // Initialise and beginning recording 

        bool InitialiseRecording();

        // Finish and complete recording to output 

        bool FinishRecording();

        // Capture and encode a single frame - this can be called many times per second depending on targetFramesPerSec etc... 

        void CaptureFrame();


    }
}
