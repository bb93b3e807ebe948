/*
 * Carries one recorder event: its type, a text message and the output file it concerns. All three
 * values are settable after construction.
 */
namespace GallaVik.Interfaces
{
    public class AudioVideoRecorderEventArgs
    {
        public AudioVideoRecorderEventType EventType { get; set; }
        public string Message { get; set; }

        public string OutputFileName { get; set; }

        public AudioVideoRecorderEventArgs(AudioVideoRecorderEventType aType, string aMessage, string aOutputFileName)
        {
            EventType = aType;
            Message = aMessage;
            OutputFileName = aOutputFileName;
        }
    }
}
