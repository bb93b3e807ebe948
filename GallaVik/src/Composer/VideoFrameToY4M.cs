/*
 * Writes one YCbCr frame as a complete single-frame Y4M file: a text header, a FRAME marker, then
 * the raw Y, Cb and Cr planes in that order, overwriting any file already at the path.
 */
using System.IO;
using GallaVik.Interfaces;

namespace GallaVik.Composer
{
    /// <summary>
    /// 
    /// Saves a single captured YCbCr frame to disk as a Y4M file 
    /// 
    /// </summary>
    public class VideoFrameToY4M
    {
        public void SaveFrameToY4M(string path, IVideoRecordingFrame_YCbCr Frame)
        {
            using (var streamWriter = new StreamWriter(new FileStream(path, FileMode.Create)))
            {
                string headerString = string.Format("YUV4MPEG2 W{0} H{1} F1:1 Ip A1:1 C444\n", Frame.FrameWidth, Frame.FrameHeight);
                streamWriter.Write(headerString);
                streamWriter.Write("FRAME\n");
                // Text goes through the writer's buffer while the planes go straight to the base
                // stream, so this flush puts the header and marker ahead of the plane bytes.
                streamWriter.Flush();

                streamWriter.BaseStream.Write(Frame.YPlane, 0, Frame.YPlane.Length);
                streamWriter.BaseStream.Write(Frame.CbPlane, 0, Frame.CbPlane.Length);
                streamWriter.BaseStream.Write(Frame.CrPlane, 0, Frame.CrPlane.Length);
            }
        }
    }
}
