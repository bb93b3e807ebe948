namespace EvnerexAudioRecorderCore.Interfaces
{
    /// <summary>
    /// A capture session; the driver's sessions are also IDisposable.
    /// </summary>
    public interface IAudioStreamSession
    {
        bool HasError { get; }
        AudioCaptureError CaptureError { get; }
    }
}
