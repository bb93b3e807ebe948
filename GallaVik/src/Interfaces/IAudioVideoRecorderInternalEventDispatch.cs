/*
 * Declares one method that hands an AudioVideoRecorderEventArgs on for dispatch.
 */
namespace GallaVik.Interfaces
{
    public interface IAudioVideoRecorderInternalEventDispatch
    {
        void DispatchEvent(AudioVideoRecorderEventArgs Args);
    }
}
