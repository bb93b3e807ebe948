/*
 * Carries the type, message and output file name of a video recorder event. Its fields are mutable
 * after construction.
 */
namespace GallaVik.Interfaces
{
    public class VideoRecorderEventArgs
    {
        public VideoRecorderEventType EventType { get; set; }
        public string Message { get; set; }

        public string OutputFileName { get; set; }

        public VideoRecorderEventArgs(VideoRecorderEventType aType, string aMessage, string aOutputFileName)
        {
            EventType = aType;
            Message = aMessage;
            OutputFileName = aOutputFileName;
        }
    }
}
