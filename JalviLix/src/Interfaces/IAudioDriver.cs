namespace EvnerexAudioRecorderCore.Interfaces
{
    /// <summary>
    /// Platform audio driver: Opus encoders and audio capture sessions.
    /// </summary>
    public interface IAudioDriver
    {
        IOpusEncoder CreateOpusEncoder(OpusApplicationType applicationType, int sampleRate, int channels);
        IAudioCaptureConfig CreateAudioCaptureConfig();
        /// <summary>
        /// Always returns a session; check HasError before starting it.
        /// </summary>
        IAudioStreamSession CreateAudioCaptureSession(IAudioCaptureConfig config);
        void StartAudioCaptureSession(IAudioStreamSession session);
        /// <summary>
        /// Returns once the capture has stopped, so no callback follows it.
        /// </summary>
        void EndAudioCaptureSession(IAudioStreamSession session);
    }
}
