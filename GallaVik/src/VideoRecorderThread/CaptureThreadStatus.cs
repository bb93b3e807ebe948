namespace GallaVik.VideoRecorderThread
{
    // Status of a frame capture thread 

    public enum CaptureThreadStatus
    {
        /// <summary>
        /// Stopped is pinned to 0 so that a default value means stopped.
        /// </summary>
        Stopped = 0,
        Starting,
        Started,
        Stopping
    }
}
