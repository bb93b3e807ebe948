namespace EvnerexAudioRecorderCore.Interfaces
{
    /// <summary>
    /// Loads the platform audio driver and hands it out once initialised.
    /// </summary>
    public interface IAudioManager
    {
        bool Initialise(IAudioRecorderLogger logger);
        bool IsInitialised { get; }
        IAudioDriver AudioDriver { get; }
    }
}
