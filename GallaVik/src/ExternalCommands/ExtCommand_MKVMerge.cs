/*
 * Runs an external merge program once, passing it a WebM video file, an audio file and an output
 * path, and waits for it to finish. The constructor only stores the paths and logger.
 * ExecuteCommand builds the quoted argument string, starts the process, blocks until it exits, and
 * maps the exit code or any exception onto the ErrorMessage and HadError properties. A debug-mode
 * logger wrapper decides whether the child's console window is shown.
 */
using GallaVik.Interfaces;
using GallaVik.Logging;
using System;
using System.Diagnostics;

namespace GallaVik.ExternalCommands
{
    public class ExtCommand_MKVMerge : IVideoRecordingExternalCommand
    {
        private string _muxVideoStream;
        private string _muxAudioStream;
        private string _muxOutputStream;
        private string _muxApplicationPath;

        public string ErrorMessage { get; private set; }
        public bool HadError { get; private set; }

        public IVideoRecordingLogger Logger { get; private set; }

        public ExtCommand_MKVMerge(string MuxApplicationPath, string MuxVideoStream, string MuxAudioStream, string MuxOutputStream, IVideoRecordingLogger logger)
        {
            ErrorMessage = "";
            HadError = false;
            _muxVideoStream = MuxVideoStream;
            _muxAudioStream = MuxAudioStream;
            _muxOutputStream = MuxOutputStream;
            _muxApplicationPath = MuxApplicationPath;
            this.Logger = logger;
        }

        private string GetMUXArgs()
        {
            // Every path is escaped and wrapped in quotes, so spaces and embedded quotes in file
            // names reach the child as single arguments. The video comes after the --webm flag and
            // the audio follows as a separate input.
            return "-v --output \"" + CommandLineArgument.Escape(_muxOutputStream) + "\" --webm \"" + CommandLineArgument.Escape(_muxVideoStream) + "\" \"" + CommandLineArgument.Escape(_muxAudioStream) + "\"";
        }

        /// <summary>
        /// Blocks until the merge process exits. Only exit code 0 counts as success; a non-zero
        /// code, or a process that cannot be started, is recorded in ErrorMessage and sets
        /// HadError. Logger is used without a null check.
        /// </summary>
        public bool ExecuteCommand()
        {
            bool bSuccess = false;
            Logger.Info("Enter >> ExtCommand_MKVMerge.ExecuteCommand");
            Process p = new Process();
            p.StartInfo.FileName = _muxApplicationPath;
            p.StartInfo.Arguments = GetMUXArgs();

            Logger.Info("EXTCOMMAND(MKVMerge): FileName: " + p.StartInfo.FileName);
            Logger.Info("EXTCOMMAND(MKVMerge): Args: " + p.StartInfo.Arguments);

            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = false;
            // The window is shown only when the logger is the wrapper type with debug mode on. Any
            // other logger keeps the child hidden.
            if (Logger is VideoRecorderLogWrapper logWrapper && logWrapper.EnableDebugMode)
            {
                p.StartInfo.CreateNoWindow = false;
            }
            else
            {
                p.StartInfo.CreateNoWindow = true;
            }

            try
            {
                // If Start returns false without throwing, nothing below runs: the method returns
                // false and leaves HadError and ErrorMessage unchanged.
                bool process_start = p.Start();
                if (process_start)
                {
                    Logger.Info(String.Format("EXTCOMMAND(MKVMerge): Open (DidStart: {0}, HasExited: {1})", process_start, p.HasExited));
                    p.WaitForExit();
                    if (p.ExitCode == 0)
                    {
                        Logger.Info("EXTCOMMAND(MKVMerge): Exit Success");
                        bSuccess = true;
                    }
                    else
                    {
                        ErrorMessage = "Exit Code Error " + p.ExitCode.ToString();
                        HadError = true;
                        Logger.Info("EXTCOMMAND(MKVMerge): Exit Failure - " + ErrorMessage);
                    }
                    // p is set to null after disposal so the catch block below cannot dispose it a
                    // second time.
                    p.Dispose();
                    p = null;
                }

                return bSuccess;
            }
            catch (Exception E)
            {
                Logger.Error("EXTCOMMAND(MKVMerge): Error opening stream", E);
                ErrorMessage = E.Message;
                HadError = true;
                // Reached when Start or WaitForExit throws, for example when the application path
                // does not exist. The exception message becomes ErrorMessage.
                if (p != null) p.Dispose();
            }
            return false;
        }
    }
}
