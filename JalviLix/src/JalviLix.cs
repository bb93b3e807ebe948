/*
 * Provides one process-wide audio manager that picks a driver library by operating system and
 * process bitness, loads it as a managed assembly from the application base directory, and asks a
 * factory type inside it to build the audio driver. Logging goes through a proxy that prefixes
 * each message with "[AUDIO]" and forwards it to the logger last passed to Initialise. Callers
 * must call Initialise before reading AudioDriver, which stays null until a load attempt assigns
 * it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using EvnerexAudioRecorderCore.Interfaces;

namespace JalviLix
{
    /// <summary>
    /// Lets the manager keep one fixed logger object from construction while the real target is
    /// swapped in later; with no target set, every call does nothing because of the
    /// null-conditional.
    /// </summary>
    internal class AudioLoggerProxy : IAudioRecorderLogger
    {
        private IAudioRecorderLogger _logger;

        public IAudioRecorderLogger Logger
        {
            set => _logger = value;
            get => _logger;
        }

        public void Error(string message, Exception Ex)
        {
            _logger?.Error("[AUDIO] " + message, Ex);
        }

        public void Info(string message)
        {
            _logger?.Info("[AUDIO] " + message);
        }

        public void Debug(string message)
        {
            _logger?.Debug("[AUDIO] " + message);
        }
    }

    public class AudioManager : IAudioManager
    {
        private readonly IAudioRecorderLogger _logger;

        private bool _Initialised = false;
        private IAudioDriver _AudioDriver;
        private IAudioDriverFactory _AudioDriverFactory;

        public IAudioDriver AudioDriver => _AudioDriver;
        public bool IsInitialised => _Initialised;

        public IAudioRecorderLogger Logger => _logger;

        /// <summary>
        /// Created eagerly, once per process; because the constructor is private,
        /// AudioManagerInstance is the only way to reach it.
        /// </summary>
        private static readonly AudioManager _Instance = new AudioManager();

        private AudioManager()
        {
            _logger = new AudioLoggerProxy();
        }

        /// <summary>
        /// The proxy is re-pointed on every call, even after success, so later driver output
        /// follows the newest logger. A failed load can be retried by calling again, while a
        /// successful one returns true at once without reloading.
        /// </summary>
        public bool Initialise(IAudioRecorderLogger logger)
        {
            ((AudioLoggerProxy)_logger).Logger = logger;

            if (!_Initialised)
            {
                try
                {
                    _logger.Info("Initialising Audio Manager");
                    if (LoadPlatformAudioLibrary())
                    {
                        _Initialised = true;
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Exception occured initialising AutoManager", e);
                    _Initialised = false;
                }
            }

            return _Initialised;
        }

        private string GetPlatformBasePath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// For example, a 64-bit Windows process resolves to the base directory plus
        /// "EvnerexWindowsAudio_x64r.dll". The method returns true only when the factory type is
        /// found, instantiated and has been asked for a driver; exceptions are logged and caught
        /// here, so Initialise sees false.
        /// </summary>
        private bool LoadPlatformAudioLibrary()
        {
            // determine OS platform
            string sDLLName = string.Empty;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    sDLLName = "EvnerexWindowsAudio_x64r.dll";
                }
                else
                {
                    sDLLName = "EvnerexWindowsAudio_x86r.dll";
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                sDLLName = "EvnerexMacAudio.dylib";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                sDLLName = "EvnerexLinuxAudio.o";
            }

            if (!string.IsNullOrEmpty(sDLLName))
            {
                string sAudioDriverPath = Path.Combine(GetPlatformBasePath(), sDLLName);
                try
                {
                    _logger.Info("Loading Audio Driver " + sAudioDriverPath);
                    Assembly asm = Assembly.LoadFile(sAudioDriverPath);
                    if (asm != null)
                    {
                        // The same fully qualified type name is looked up whichever platform
                        // library was loaded.
                        var type = asm.GetType("EvnerexWindowsAudio.AudioDriverFactory");
                        if (type != null)
                        {
                            _AudioDriverFactory = (IAudioDriverFactory)Activator.CreateInstance(type);
                            if (_AudioDriverFactory != null)
                            {
                                // The proxy, not the caller's logger, is given to the driver, so
                                // its messages carry the prefix and follow later logger changes.
                                _AudioDriver = _AudioDriverFactory.CreateAudioDriverObject(this.Logger);
                                return true;
                            }
                        }
                        else
                        {
                            _logger.Error("Failed to get reference to Audio Driver", null);
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error("Error loading AudioDriver " + sDLLName, e);
                }
            }
            else
            {
                // Reached on any platform other than Windows, macOS or Linux, because the file
                // name was left empty.
                _logger.Info("Unable to load AudioDriver for platform " + RuntimeInformation.OSDescription);
            }

            return false;
        }

        public static IAudioManager AudioManagerInstance()
        {
            return _Instance;
        }
    }
}
