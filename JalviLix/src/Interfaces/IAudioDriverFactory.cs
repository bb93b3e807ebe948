namespace EvnerexAudioRecorderCore.Interfaces
{
    /// <summary>
    /// Entry point of a platform audio driver library; the audio manager creates it by name.
    /// </summary>
    public interface IAudioDriverFactory
    {
        IAudioDriver CreateAudioDriverObject(IAudioRecorderLogger logger);
    }
}
