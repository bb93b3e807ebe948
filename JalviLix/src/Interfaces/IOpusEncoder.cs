namespace EvnerexAudioRecorderCore.Interfaces
{
    public interface IOpusEncoder
    {
        /// <summary>
        /// Encodes one whole Opus frame of interleaved PCM into output and returns the packet length.
        /// </summary>
        int Encode(byte[] pcm, int pcmLength, byte[] output, int maxOutputLength);
    }
}
