/*
 * Holds one captured frame as three separate byte planes, Y, Cb and Cr, each with one byte per
 * pixel. Chroma is not subsampled, so every plane is the full width times height. FrameCaptureMS
 * is the only member callers can set.
 */
using System;
using GallaVik.Interfaces;

namespace GallaVik.Frames
{
    public class VideoRecordingFrame_YCbCr : IVideoRecordingFrame_YCbCr, IDisposable
    {
        public int FrameCaptureMS { get; set; }
        public int FrameWidth { get; private set; }
        public int FrameHeight { get; private set; }
        public byte[] YPlane { get; private set; }
        public byte[] CbPlane { get; private set; }
        public byte[] CrPlane { get; private set; }
        public int PlaneBytes { get; private set; }

        public VideoRecordingFrame_YCbCr(int FrameWidth, int FrameHeight)
        {
            this.FrameHeight = FrameHeight;
            this.FrameWidth = FrameWidth;
            // For example, 640 by 480 gives 307200 bytes per plane, or 921600 bytes for the frame.
            this.PlaneBytes = FrameWidth * FrameHeight;
            this.YPlane = new byte[PlaneBytes];
            this.CbPlane = new byte[PlaneBytes];
            this.CrPlane = new byte[PlaneBytes];
        }

        public void Dispose()
        {
            // Only the references are dropped, so the arrays become collectable. Any caller that
            // still holds a plane keeps its data.
            CbPlane = null;
            CrPlane = null;
            YPlane = null;
        }
    }
}
