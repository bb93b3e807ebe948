/*
 * webm is 0 and the configs' default; Y4M is 1.
 */
namespace GallaVik.Interfaces
{
    public enum VideoRecordingOutputType
    {
        webm,
        Y4M
    }
}
