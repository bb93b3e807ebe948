namespace EvnerexAudioRecorderCore.Interfaces
{
    public interface IAudioPacket
    {
        /// <summary>
        /// Interleaved PCM in the session's rate and channels.
        /// </summary>
        byte[] PCMBuffer { get; }
    }
}
