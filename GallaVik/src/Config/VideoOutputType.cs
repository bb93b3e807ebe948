/*
 * Declares two video output kinds, a WebM one and a YCbCr one.
 */
namespace GallaVik.Config
{
    public enum VideoOutputType
    {
        VPXEnc_Webm,
        YCbCr
    }
}
