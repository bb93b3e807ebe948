// Stand-in for the platform audio driver, which is a native per-OS device library. This one
// reads its "device" from a WAV file and encodes Opus through the Concentus package.
using EvnerexAudioRecorderCore.Interfaces;

namespace EvnerexWindowsAudio
{
    /// <summary>
    /// Created by name by AudioManager once it has loaded EvnerexLinuxAudio.o.
    /// </summary>
    public class AudioDriverFactory : IAudioDriverFactory
    {
        public IAudioDriver CreateAudioDriverObject(IAudioRecorderLogger logger)
        {
            return new AudioDriver(logger);
        }
    }
}
