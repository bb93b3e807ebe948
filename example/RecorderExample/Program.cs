/*
 * Runs a recorder for a fixed time from the command line. It checks the four arguments, creates
 * the output folder, and builds either a video-only or an audio-and-video recorder over a
 * synthetic moving pattern. It then prints each recorder event, starts recording, sleeps for the
 * given number of seconds, stops and shuts down. The exit code is 2 on bad arguments and 0
 * otherwise, whatever the recording's outcome.
 */
using System;
using System.IO;
using System.Threading;
using GallaVik;
using GallaVik.Frames;
using GallaVik.Interfaces;

namespace RecorderExample
{
    /// <summary>
    /// The caller's screen capture: a 320x240 "screen" with a moving pattern, scaled down by the
    /// recorder's divisor.
    /// </summary>
    class MovingPatternCapture : IVideoRecordingScreenCapture
    {
        private int _frameCount;
        public int CaptureFrameScalingDivisor { get; set; } = 1;
        /// <summary>
        /// With divisor 4 the frame is 80 by 60; integer division drops any remainder, so divisor 3
        /// gives 106 by 80.
        /// </summary>
        public int CaptureFrameWidth => 320 / CaptureFrameScalingDivisor;
        public int CaptureFrameHeight => 240 / CaptureFrameScalingDivisor;

        public IVideoRecordingFrame_YCbCr CaptureFrame()
        {
            var frame = new VideoRecordingFrame_YCbCr(CaptureFrameWidth, CaptureFrameHeight);
            // The product is divided, not the 16, so the pattern moves 16 screen pixels per
            // captured frame; frame 3 at divisor 4 gives a shift of 48 / 4 = 12.
            int shift = _frameCount++ * 16 / CaptureFrameScalingDivisor;
            for (int y = 0; y < frame.FrameHeight; y++)
            {
                for (int x = 0; x < frame.FrameWidth; x++)
                {
                    int i = y * frame.FrameWidth + x;
                    // Luma is a checkerboard of 8 by 8 frame-pixel squares at 220 and 40 that
                    // slides left as shift grows; at x 0, y 0 and shift 12 the cell index is 1,
                    // odd, so the pixel is 40.
                    frame.YPlane[i] = (byte)(((x + shift) / 8 + y / 8) % 2 == 0 ? 220 : 40);
                    // Chroma ramps from 0 to just under 255 across and down the frame; all three
                    // planes are indexed with the same i, so each gets one sample per pixel.
                    frame.CbPlane[i] = (byte)(x * 255 / frame.FrameWidth);
                    frame.CrPlane[i] = (byte)(y * 255 / frame.FrameHeight);
                }
            }
            return frame;
        }
    }

    class ConsoleLogger : IVideoRecordingLogger
    {
        public void Error(string message, Exception Ex) => Console.WriteLine("ERROR " + message + (Ex != null ? ": " + Ex.Message : ""));
        public void Info(string message) => Console.WriteLine("INFO  " + message);
        public void Debug(string message) => Console.WriteLine("DEBUG " + message);
    }

    class Program
    {
        static int Main(string[] args)
        {
            // Everything is checked before anything is created: exactly four arguments, a whole
            // number of seconds, and a mode and format compared case-sensitively.
            if (args.Length != 4 || !int.TryParse(args[1], out int seconds) || (args[2] != "video" && args[2] != "av") || (args[3] != "webm" && args[3] != "y4m"))
            {
                Console.WriteLine("usage: RecorderExample <output folder> <seconds> video|av webm|y4m");
                return 2;
            }
            // A relative folder is resolved against the current directory, and CreateDirectory
            // does nothing if the folder already exists.
            string folder = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(folder);
            var outputType = args[3] == "webm" ? VideoRecordingOutputType.webm : VideoRecordingOutputType.Y4M;
            var capture = new MovingPatternCapture();
            var logger = new ConsoleLogger();

            if (args[2] == "video")
            {
                using IVideoRecorder recorder = VideoRecording.CreateVideoRecorder(capture, logger);
                recorder.VideoRecorderEvents += (s, e) => Console.WriteLine("EVENT {0}: {1} {2}", e.EventType, e.Message, e.OutputFileName);
                IVideoRecorderConfig config = recorder.CreateConfiguration();
                config.VideoOutputDirectory = folder;
                config.VideoOutputType = outputType;
                config.VPXFilePath = "vpxenc";
                recorder.StartVideoRecording(config);
                Thread.Sleep(seconds * 1000);
                recorder.StopVideoRecording();
                // Shutdown runs before the using declaration disposes the recorder at the end of
                // this block.
                recorder.Shutdown();
            }
            else
            {
                using IAudioVideoRecorder recorder = VideoRecording.CreateAudioVideoRecorder(capture, logger);
                recorder.AudioVideoRecorderEvents += (s, e) => Console.WriteLine("EVENT {0}: {1} {2}", e.EventType, e.Message, e.OutputFileName);
                IAudioVideoRecorderConfig config = recorder.CreateConfiguration();
                config.AudioVideoOutputDirectory = folder;
                config.VideoOutputType = outputType;
                config.VPXFilePath = "vpxenc";
                config.MUXFilePath = "mkvmerge";
                recorder.StartAudioVideoRecording(config);
                Thread.Sleep(seconds * 1000);
                recorder.StopAudioVideoRecording();
                recorder.Shutdown();
            }
            // events are delivered on the thread pool: give the last ones time to print
            Thread.Sleep(500);
            return 0;
        }
    }
}
