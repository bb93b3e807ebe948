/*
 * Why a capture session failed; None, the zero value, means no error.
 */
namespace EvnerexAudioRecorderCore.Interfaces
{
    public enum AudioCaptureError
    {
        None = 0,
        DeviceNotFound,
        FormatNotSupported
    }
}
