namespace GallaVik.Interfaces
{
    /// <summary>
    /// 
    /// Defines a recording external executable / command to execturte 
    /// if codec is standard commandline interface then this is used to actually 
    /// generate the video file to disk from the output 
    /// but you can use for any command line operation as needed 
    /// 
    /// </summary>
    public interface IVideoRecordingExternalCommand
    {
        // Execute final command 

        bool ExecuteCommand(); // Execute final command 

        /// <summary>
        /// Read this only after ExecuteCommand, together with HadError.
        /// </summary>
        string ErrorMessage { get; } // Get any error message if commands fail to execute

        bool HadError { get; } // Test to see if had an issue during execution 
    }

}
