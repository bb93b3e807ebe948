/*
 * SingleFile is 0 and the configs' default; MultipleFiles is 1.
 */
namespace GallaVik.Interfaces
{
    public enum RecordingFileCreationMode
    {
        SingleFile,
        MultipleFiles
    }

}
