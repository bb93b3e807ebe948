/*
 * Opus application modes for CreateOpusEncoder; VOIP is the only one defined.
 */
namespace EvnerexAudioRecorderCore.Interfaces
{
    public enum OpusApplicationType
    {
        OPUS_APPLICATION_VOIP
    }
}
