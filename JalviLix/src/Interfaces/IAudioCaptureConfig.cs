using System;

namespace EvnerexAudioRecorderCore.Interfaces
{
    /// <summary>
    /// Settings of one capture session; CallBackFunc receives the captured PCM.
    /// </summary>
    public interface IAudioCaptureConfig
    {
        bool CaptureDefaultOutput { get; set; }
        bool CaptureDefaultInput { get; set; }
        Func<IAudioPacket, CaptureFuncResult> CallBackFunc { get; set; }
        int AudioOutputChannels { get; set; }
        int AudioOutputSampleRate { get; set; }
        string RecordingOutputPath { get; set; }
        bool DebugMode { get; set; }
    }
}
