using System.IO;

namespace GallaVik.Interfaces
{
    /// <summary>
    /// 
    /// Interface definition of an output pipe directed to write raw stream of recording bytes 
    /// 
    /// </summary>
    interface IVideoRecordingPipe
    {
        string OutputFileName { get; }
        // Open an output pipe 
        bool OpenPipe();

        /// <summary>
        /// Close the output pipe 
        /// </summary>
        /// <returns>true on success, false on failure</returns>
        bool ClosePipe();

        /// <summary>
        /// Has this output pipe been opened 
        /// </summary>
        /// <returns>true if opened, false otherwise</returns>
        bool IsOpen { get; }

        /// <summary>
        /// The recording pipe (usually a file or STDOUT to an application) to write byte streams for the video recording to 
        /// </summary>
        StreamWriter WriteStream { get; }
    }

}
