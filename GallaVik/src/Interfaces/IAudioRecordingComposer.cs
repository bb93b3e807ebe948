namespace GallaVik.Interfaces
{
    /// <summary>
    /// 
    /// Defines a recording composer that outputs encoded audio samples to an output pipe 
    /// 
    /// </summary>
    interface IAudioRecordingComposer
    {
        /// <summary>
        /// Returns an empty string when there is no output pipe.
        /// </summary>
        string OutputFileName { get; }
        // Initialise and beginning recording 
        bool InitialiseRecording();

        // Finish and complete recording to output 
        bool FinishRecording();

        /// <summary>
        /// Input method to append raw PCM samples to encode 
        /// </summary>
        /// <param name="PCMBuffer"></param>
        /// <param name="PCMBufferLength"></param>
        void AddPCMSample(byte[] PCMBuffer, int PCMBufferLength);

        int AudioInputSampleRate { get; }

        int AudioInputChannels { get; }

        int AudioInputSampleBits { get; }

    }
}
