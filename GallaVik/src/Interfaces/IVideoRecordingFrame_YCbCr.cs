using System;

namespace GallaVik.Interfaces
{
    /// <summary>
    /// 
    /// VideoRecorder Interface defining a single captured frame encoded as YCbCr 
    /// Native format for the VPX Video Codecs 
    /// 
    /// </summary>
    public interface IVideoRecordingFrame_YCbCr : IDisposable
    {
        /// <summary>
        /// Timestamp of the capture in milliseconds.
        /// </summary>
        int FrameCaptureMS { get; }
        int FrameWidth { get; }
        int FrameHeight { get; }
        /// <summary>
        /// Planes are written back to back, Y then Cb then Cr, after each FRAME marker.
        /// </summary>
        byte[] YPlane { get; }
        byte[] CbPlane { get; }
        byte[] CrPlane { get; }

    }

}
