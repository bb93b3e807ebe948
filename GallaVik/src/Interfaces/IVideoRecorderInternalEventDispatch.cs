/*
 * Declares one method that hands a VideoRecorderEventArgs on for dispatch.
 */
namespace GallaVik.Interfaces
{
    public interface IVideoRecorderInternalEventDispatch
    {
        void DispatchEvent(VideoRecorderEventArgs Args);
    }
}
