/*
 * Result a capture callback returns; CaptureOK is its only value.
 */
namespace EvnerexAudioRecorderCore.Interfaces
{
    public enum CaptureFuncResult
    {
        CaptureOK
    }
}
