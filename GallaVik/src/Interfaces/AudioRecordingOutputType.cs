/*
 * Wav is 0 and OggOpus 1; both config constructors default to OggOpus.
 */
namespace GallaVik.Interfaces
{
    public enum AudioRecordingOutputType
    {
        Wav = 0,
        OggOpus
    }
}
