/*
 * Runs a worker loop that records screen video, and audio when it is available, into files, and
 * muxes the two files into one when both were open. Run waits on a quit event and a message event,
 * with a timeout equal to the frame interval. Each timeout captures one frame through the video
 * composer, each message becomes StartNewStream or StopCurrentStream, and quit ends the loop with
 * a final stop. Other threads reach it only through UpdateConfiguration and PostMessage, and the
 * audio driver pushes samples through HandleAudioRecordingCallBack. Streams are rotated by
 * stopping and restarting when a segment's frame budget runs out or the capture size changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using JalviLix;
using EvnerexAudioRecorderCore.Interfaces;
using GallaVik.Composer;
using GallaVik.Config;
using GallaVik.ExternalCommands;
using GallaVik.Interfaces;
using GallaVik.Pipes;

namespace GallaVik.VideoRecorderThread
{
    public class AVRRecordingThread
    {
        /// <summary>
        /// StartNewStream tries audio only when this manager reports IsInitialised.
        /// </summary>
        private IAudioManager _audioManager = AudioManager.AudioManagerInstance();
        /// <summary>
        /// These are indexes into _waitHandles as returned by WaitHandle.WaitAny: 0 is the quit
        /// event and 1 the message event. WaitAny reports the lowest signalled index, so quit wins
        /// over a signalled message event, and messages still queued at that point are not
        /// processed.
        /// </summary>
        private const int QUITEVENT = 0x00;
        private const int MESSAGEEVENT = 0x01;

        /// <summary>
        /// Init complete and shutdown are set by this thread for its owner, and quit is set by the
        /// owner. The message event belongs to this thread and is manual reset, so Run clears it
        /// itself.
        /// </summary>
        private EventWaitHandle _initCompleteEvent;
        private EventWaitHandle _ShutdownEvent;
        private EventWaitHandle _quitEvent;
        private EventWaitHandle _MessageInQueueEvent;
        /// <summary>
        /// Carries message codes from PostMessage on other threads to the worker loop, which takes
        /// one code per wake.
        /// </summary>
        private ConcurrentQueue<int> _messageQueue;
        private WaitHandle[] _waitHandles;
        /// <summary>
        /// Time that the current capture session started, used to calculate components writing offset into stream.
        /// All capture outputs must use the same timing base.
        /// </summary>
        private DateTime _recordingStartTime;
        /// <summary>
        /// Frames left in the current segment. It is set to the whole seconds of
        /// RecordingFileCreationDuration times the target frame rate and decremented after each
        /// successful capture. Example: 60 s at 25 fps gives 1500, and in MultipleFiles mode
        /// rotation happens once it drops below zero, after 1501 captures.
        /// </summary>
        private int _recordingFrameToCapture;

        /// <summary>
        /// _currentConfig is read and replaced only on the worker thread. _newConfig is written by
        /// UpdateConfiguration on the caller's thread and taken atomically in StartNewStream, so a
        /// change applies at the next stream start, including an automatic segment rotation.
        /// </summary>
        private IAudioVideoRecorderConfig _currentConfig;
        private IAudioVideoRecorderConfig _newConfig;
        private IVideoRecordingScreenCapture _captureSource;
        private IVideoRecordingLogger _logger;

        /// <summary>
        /// Wait timeout for Run in milliseconds. It is 1000 until a stream starts, then the frame
        /// interval, and it keeps the last interval after recording stops.
        /// </summary>
        int _ThreadFPSTimeOut;

        #region Video Output Composers
        /// <summary>
        /// Non-null only while a video stream is open. StartNewStream clears it when initialisation
        /// fails, and StopCurrentStream clears it after finishing.
        /// </summary>
        private IVideoRecordingComposer Y4M;

        #endregion Video Output Composers

        #region Audio Output Composers
        /// <summary>
        /// Receives PCM samples from the audio callback and writes them through its pipe;
        /// HandleAudioRecordingCallBack drops samples while it is null.
        /// </summary>
        private IAudioRecordingComposer _audioRecordingComposer;
        private IAudioStreamSession _audiosession;
        #endregion

        #region Public Properties
        public bool Running { get; set; }

        public int FrameWidth { get; set; }

        public int FrameHeight { get; set; }

        public int FrameIntervalMs { get; set; }

        public string OutputDirectory { get; set; }

        public string OutputFileNameSuffix { get; set; }

        public string CurrentOutputWebM { get; private set; }

        #endregion Public Properties

        #region Video Members
        /// <summary>
        /// These flags back IsVideoRecording and IsAudioRecording. StartNewStream opens only the
        /// side whose flag is false, and StopCurrentStream clears each flag before finishing that
        /// output.
        /// </summary>
        private bool _recordingVideoOn;
        private bool _recordingAudioOn;
        /// <summary>
        /// Capture frame size saved when the current video stream started. A different size on a
        /// later tick restarts the stream, so each file holds one frame size.
        /// </summary>
        private int _lastFrameWidth;
        private int _lastFrameHeight;
        /// <summary>
        /// Receives every recording, mux and error event raised on this thread.
        /// </summary>
        private IAudioVideoRecorderInternalEventDispatch _eventDispatcher;
        #endregion Video Members

        #region Creation and Destruction
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aInitCompleteEvent">Input: Init complete Event</param>
        /// <param name="aQuitEvent">Input: Quit Event, provided by parent thread, sets flag to exit</param>
        /// <param name="aShutdownEvent">Input: Shutdown Event, set by thread to indicate it has shutdown cleanly.</param>
		/// <param name="captureSource">A video capture provider implementing IVideoRecordingScreenCapture</param>
        public AVRRecordingThread(EventWaitHandle aInitCompleteEvent, EventWaitHandle aQuitEvent, EventWaitHandle aShutdownEvent, IVideoRecordingScreenCapture captureSource, IVideoRecordingLogger logger, IAudioVideoRecorderInternalEventDispatch eventDispatcher)
        {
            Running = false;
            _initCompleteEvent = aInitCompleteEvent;
            _ShutdownEvent = aShutdownEvent;
            _quitEvent = aQuitEvent;
            this._messageQueue = new ConcurrentQueue<int>();
            // Manual reset, so the event stays signalled until the worker resets it, even when
            // several messages are posted before it wakes.
            _MessageInQueueEvent = new ManualResetEvent(false);
            // The order here fixes the WaitAny indexes that QUITEVENT and MESSAGEEVENT rely on.
            _waitHandles = new EventWaitHandle[] { _quitEvent, _MessageInQueueEvent };

            _ThreadFPSTimeOut = 1000;

            _recordingVideoOn = false;
            _captureSource = captureSource;
            _logger = logger;
            _eventDispatcher = eventDispatcher;
        }
        #endregion Creation and Destruction

        /// <summary>
        /// Wraps the arguments in a new event object and passes it on only when a dispatcher was
        /// supplied.
        /// </summary>
        private void RaiseEvent(AudioVideoRecorderEventType aType, string aMessage, string aOutputFileName)
        {
            if (_eventDispatcher != null)
                _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(aType, aMessage, aOutputFileName));

        }

		/// <summary>
		/// Runs on the caller's thread and stores a duplicate, so later changes to the caller's
		/// object do not reach the recorder. A null argument leaves any pending configuration in
		/// place.
		/// </summary>
		public void UpdateConfiguration(IAudioVideoRecorderConfig configuration)
		{
			if (configuration != null)
				_newConfig = configuration.Duplicate();
		}

		/// <summary>
		/// Runs on the worker thread before the init complete event is set.
		/// </summary>
		public void DoStartUp()
        { }

        /// <summary>
        /// Thread Execution Function
        /// </summary>
        public void Run()
        {
            try
            {
                DoStartUp();
                // Setting this releases the owner, which waits for it after starting the thread.
                _initCompleteEvent.Set();

                // The first wait uses the current timeout, which is 1000 ms before any stream has
                // started.
                int nTimeOut = _ThreadFPSTimeOut;

                int nEvent;

                do
                {

                    // Returns 0 for quit, 1 for a posted message, or WaitTimeout when the interval
                    // passes with neither.
                    nEvent = WaitHandle.WaitAny(_waitHandles, nTimeOut);
                    if (nEvent == WaitHandle.WaitTimeout)
                    {
                        try
                        {
                            // Frames are captured only while a video stream is open; a failed
                            // start leaves the composer null and the flag false.
                            if (this.Y4M != null && _recordingVideoOn)
                            {
                                // Segment rotation: once the frame budget is used up, the stream
                                // is closed and a new file is opened, and the new stream also
                                // takes up any pending configuration.
                                if (_currentConfig.RecordingFileCreationMode == RecordingFileCreationMode.MultipleFiles)
                                {
                                    if (_recordingFrameToCapture < 0)
                                    {
                                        this.StopCurrentStream();
                                        this.StartNewStream();
                                    }
                                }

                                //check here is the size of things have changed
                                DateTime t = DateTime.Now;
                                // Compared with the size saved when the stream started. The
                                // restart runs before this tick's capture, so the frame goes into
                                // a file of matching size.
                                if (_lastFrameHeight != _captureSource.CaptureFrameHeight || _lastFrameWidth != _captureSource.CaptureFrameWidth)
                                {
                                    this.StopCurrentStream();
                                    this.StartNewStream();
                                }

                                double nCapTime;
                                try
                                {
                                    Console.WriteLine("[CAPTURE] " + DateTime.Now.ToString("HH:mm:ss:ffff"));
                                    this.Y4M.CaptureFrame();
									// Decremented only when CaptureFrame did not throw, so failed
									// frames do not use up the segment budget.
									_recordingFrameToCapture--;
								}
                                catch (Exception exframe)
                                {
                                    _logger.Error("VIDEO: Exception Capturing Frame.", exframe);
                                }


                                // Time spent on this tick, measured from t, so it covers any
                                // restart above as well as the capture.
                                nCapTime = (DateTime.Now - t).TotalMilliseconds;
                                // Keeps ticks near the target rate. At 25 fps the interval is 40
                                // ms, so a 12 ms tick leaves a 28 ms wait, and a 50 ms tick gives
                                // -10, which is clamped to 0 so the next wait returns at once.
                                nTimeOut = _ThreadFPSTimeOut - (int)nCapTime;

                                if (nTimeOut < 0)
                                    nTimeOut = 0;

                                Console.WriteLine($"[WAIT] {nTimeOut}ms");
                            }
                            else
                            {
                                // With no active video the loop only needs to wake for messages,
                                // so it waits the full interval.
                                nTimeOut = _ThreadFPSTimeOut;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("VIDEO: Frame Capture Error in Video Recorder", ex);
                        }
                    }
                    else if (nEvent == MESSAGEEVENT)
                    {
                        // reset the event first; it is set again below while messages remain in the queue
                        _MessageInQueueEvent.Reset();
                        int nMsg;
                        if (_messageQueue.TryDequeue(out nMsg))
                        {
                            // process the dequeued message
                            // the function may block until the messages method is done
                            try
                            {
                                // Runs on the worker thread, so a start or stop never overlaps a
                                // frame capture.
                                DoProcessMessage(nMsg);
                            }
                            catch (Exception ex)
                            {
                                _logger.Error($"VIDEO: Error processing message: {nMsg}", ex);
                            }
                        }

                        // Re-arms the event so the next WaitAny returns at once for the remaining
                        // messages. While messages are pending, the wait returns before the
                        // timeout and frame capture waits.
                        if (_messageQueue.Count > 0)
                            _MessageInQueueEvent.Set();
                    }
                } while ((nEvent != QUITEVENT)); //run thread until quit event is sent

                // Reached only after WaitAny returned the quit index. DoShutDown closes any open
                // stream, and may run a mux, before the owner is told the thread is done.
                try
                {
                    DoShutDown();
                }
                catch (Exception ex)
                {
                    _logger.Error("VIDEO: Exception during shutdown.", ex);
                }
            }
            catch (Exception ex)
            {
				_logger.Error("VIDEO: Background Thread Exception", ex);
			}
            // Outside both try blocks, so it is set even when startup or the loop threw; the
            // manager's StopThread waits on it with no timeout.
            _ShutdownEvent.Set();
            // we are done and shutdown; signal the owner that the thread has finished
        }


        /// Post Message Queue, normally called by other threads to post a request into the thread task  
        public void PostMessage(int aMessage)
        {
            // Enqueue comes before Set, so the worker cannot wake for this message and find the
            // queue empty.
            _messageQueue.Enqueue(aMessage);
            _MessageInQueueEvent.Set();
        }

        /// <summary>
        /// Set as the capture session callback in StartNewStream. It forwards the whole PCM buffer
        /// to the current composer, drops it when there is none, and always reports CaptureOK.
        /// </summary>
        public CaptureFuncResult HandleAudioRecordingCallBack(IAudioPacket AudioPacket)
        {
            if (_audioRecordingComposer != null)
            {
                _audioRecordingComposer.AddPCMSample(AudioPacket.PCMBuffer, AudioPacket.PCMBuffer.Length);
            }
            return CaptureFuncResult.CaptureOK;
        }


        /// <summary>
        /// Adopts any pending configuration first; with none pending, the previous configuration is
        /// reused, so rotations keep the same settings. Video and audio are opened independently,
        /// each is skipped if already recording, and start failures are logged and raised as error
        /// events.
        /// </summary>
        public void StartNewStream()
        {
            // Interlocked.Exchange reads and clears the pending configuration in one step, so a
            // concurrent UpdateConfiguration is either taken now or left for the next start.
            IAudioVideoRecorderConfig newConfig = Interlocked.Exchange(ref _newConfig, null);
            if (newConfig != null)
            {
                _currentConfig = newConfig;
            }

            if (!IsVideoRecording)
            {
                // The frame interval in milliseconds; example: 1000 / 25
                // = 40. A target rate of zero throws here.
                FrameIntervalMs = 1000 / _currentConfig.VideoTargetFrameRate;
                _ThreadFPSTimeOut = FrameIntervalMs;
                _logger.Info("Enter >> StartNewStream:VideoRecording");
                try
                {
                    // Applied to the capture source before the composer is created and before the
                    // frame size is saved.
                    _captureSource.CaptureFrameScalingDivisor = _currentConfig.VideoFrameScaling;

                    IVideoRecordingPipe pipe;

                    // The file name is the directory, the prefix, an underscore and the local
                    // start time as yyyyMMdd_HHmmss. The separator is a backslash on Windows and a
                    // slash on Linux and macOS; on any other platform the name stays empty.
                    string sVideoOutput = "";
                    if (_currentConfig.VideoOutputType == VideoRecordingOutputType.webm)
                    {
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            sVideoOutput = _currentConfig.AudioVideoOutputDirectory + "\\" + _currentConfig.AudioVideoOutputPrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".webm";
                        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                            sVideoOutput = _currentConfig.AudioVideoOutputDirectory + "/" + _currentConfig.AudioVideoOutputPrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".webm";

                        // WebM output goes through the encoder at VPXFilePath, and any other
                        // output type is written as a .y4m file stream.
                        pipe = new VideoRecordingPipe_VPXENC(_currentConfig.VPXFilePath, sVideoOutput, _logger);
                    }
                    else
                    {
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            sVideoOutput = _currentConfig.AudioVideoOutputDirectory + "\\" + _currentConfig.AudioVideoOutputPrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".y4m";
                        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                            sVideoOutput = _currentConfig.AudioVideoOutputDirectory + "/" + _currentConfig.AudioVideoOutputPrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".y4m";

                        pipe = new VideoRecordingPipe_FileStream(sVideoOutput, _logger);
                    }


                    // The composer writes captured frames at the target frame rate into the chosen
                    // pipe.
                    Y4M = new VideoRecorderComposerY4M(_captureSource, pipe, _currentConfig.VideoTargetFrameRate, _logger);

                    // On failure the video flag stays false, so the loop does not capture and a
                    // later start message can try again.
                    if (!Y4M.InitialiseRecording())
                    {
                        Y4M = null;
                        pipe = null;
                        _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.VideoRecordingError, "Error Occured Starting Recording - underlying stream failed to initialse", sVideoOutput));
                    }
                    else
                    {
                        _lastFrameHeight = _captureSource.CaptureFrameHeight;
                        _lastFrameWidth = _captureSource.CaptureFrameWidth;

                        _recordingStartTime = DateTime.UtcNow;
                        // Only whole seconds count: 90.5 s at 30 fps gives 90 * 30 = 2700 frames.
                        // The budget is set in every mode but checked only in MultipleFiles mode.
                        _recordingFrameToCapture = ((int)_currentConfig.RecordingFileCreationDuration.TotalSeconds) * _currentConfig.VideoTargetFrameRate;

                        _recordingVideoOn = true;
                        _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.VideoRecordingStarted, "[VIDEO] Recording Started.", sVideoOutput));
                    }
                }
                catch (Exception exStart)
                {
                    _logger.Error("VIDEO: Stream Start Exception", exStart);

                    _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.VideoRecordingError, "[VIDEO] Exception Occured Starting Recording - " + exStart.Message, ""));

                }

                _logger.Info("Exit << StartNewStream:VideoRecording");
            }

            // Audio starts only when the audio manager initialised and the configuration enables
            // at least one default device.
            if (!IsAudioRecording)
            {
                if (_audioManager.IsInitialised)
                {
                    _logger.Info("Enter >> StartNewStream:AudioRecording");

                    try
                    {
                        if (_currentConfig.AudioCaptureDefaultInput || _currentConfig.AudioCaptureDefaultOutput)
                        {
                            IVideoRecordingPipe pipeAudio =  null;
                            string sAudioOutput = "";
                            // OggOpus and Wav each get a file pipe with the matching extension;
                            // any other type leaves the pipe null.
                            if (_currentConfig.AudioOutputType == AudioRecordingOutputType.OggOpus)
                            {
                                //create new ogg opus using composer and configuration values

                                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                                    sAudioOutput = _currentConfig.AudioVideoOutputDirectory + "\\" + _currentConfig.AudioVideoOutputPrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".opus";
                                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                                    sAudioOutput = _currentConfig.AudioVideoOutputDirectory + "/" + _currentConfig.AudioVideoOutputPrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".opus";

                                pipeAudio = new VideoRecordingPipe_FileStream(sAudioOutput, _logger);

                            }
                            else if (_currentConfig.AudioOutputType == AudioRecordingOutputType.Wav)
                            {
                                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                                    sAudioOutput = _currentConfig.AudioVideoOutputDirectory + "\\" + _currentConfig.AudioVideoOutputPrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".wav";
                                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                                    sAudioOutput = _currentConfig.AudioVideoOutputDirectory + "/" + _currentConfig.AudioVideoOutputPrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".wav";

                                pipeAudio = new VideoRecordingPipe_FileStream(sAudioOutput, _logger);

                            }

                            if (pipeAudio == null)
                            {
                                _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.AudioRecordingError, "Error Occured Starting Audio Recording - cannot create audio capture sessions " + _audiosession.CaptureError.ToString(), sAudioOutput));
                            }

                            // Wave output keeps the PCM samples; Ogg Opus encodes them in fixed
                            // 20 ms frames.
                            if (_currentConfig.AudioOutputType == AudioRecordingOutputType.Wav)
                                _audioRecordingComposer = new AudioRecorderComposerWav(pipeAudio, _currentConfig.AudioSampleRateKhz, _currentConfig.AudioChannels, _currentConfig.AudioBitsPerSample, _logger);
                            else
                                _audioRecordingComposer = new AudioRecorderComposerOpus(pipeAudio, _currentConfig.AudioSampleRateKhz, _currentConfig.AudioChannels, _currentConfig.AudioBitsPerSample, 20, _logger);

                            // The driver configuration copies channel count, sample rate,
                            // directory and debug mode from the recorder configuration, and the
                            // callback ties the driver's packets to the composer created above.
                            IAudioCaptureConfig config = _audioManager.AudioDriver.CreateAudioCaptureConfig();
                            config.CaptureDefaultOutput = _currentConfig.AudioCaptureDefaultOutput;
                            config.CaptureDefaultInput = _currentConfig.AudioCaptureDefaultInput;

                            config.CallBackFunc = HandleAudioRecordingCallBack;
                            config.AudioOutputChannels = _currentConfig.AudioChannels;
                            config.AudioOutputSampleRate = _currentConfig.AudioSampleRateKhz;
                            config.RecordingOutputPath = _currentConfig.AudioVideoOutputDirectory;
                            config.DebugMode = _currentConfig.EnableDebugMode;
                            
                            _audiosession = _audioManager.AudioDriver.CreateAudioCaptureSession(config);

                            // On a session error, the session is disposed and the composer
                            // dropped, leaving audio off while video may keep recording.
                            if (_audiosession.HasError)
                            {
                                string sMessage = _audiosession.CaptureError.ToString();
                                ((IDisposable)_audiosession).Dispose();
                                _audiosession = null;
                                _audioRecordingComposer = null;
                                pipeAudio = null;
                                _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.AudioRecordingError, "Error Occured Starting Audio Recording - cannot create audio capture sessions " + sMessage, sAudioOutput));
                            }
                            else
                            {
                                // The composer is initialised only after the session exists, and
                                // capture is started only once the composer is ready.
                                if (_audioRecordingComposer.InitialiseRecording())
                                {
                                    _recordingAudioOn = true;
                                    _audioManager.AudioDriver.StartAudioCaptureSession(_audiosession);
                                    _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.AudioRecordingStarted, "[AUDIO] Recording Started.", sAudioOutput));
                                }
                                else
                                {
                                    _audioRecordingComposer = null;
                                    pipeAudio = null;
                                    ((IDisposable)_audiosession).Dispose();
                                    _audiosession = null;

                                    _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.AudioRecordingError, "Error Occured Starting Audio Composing- Output Pipe could not be initialised", sAudioOutput));

                                }

                            }

                        }
                        else
                        {
                            _logger.Info("[AUDIO]: Audio recording not enabled");
                        }
                    }
                    catch (Exception exStart)
                    {
                        _logger.Error("[AUDIO]: Stream Start Exception", exStart);

                        _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.AudioRecordingError, "[AUDIO] Exception Occured Starting Recording - " + exStart.Message, ""));

                    }

                    _logger.Info("Exit << StartNewStream:Audio");

                }
            }
        }//startNewStream

        /// <summary>
        /// Closes video first, then audio, then muxes the two files into one when both were open in
        /// this call. Each part logs its own exceptions and carries on.
        /// </summary>
        public void StopCurrentStream()
        {
            bool bCanMux = true;
            string sVideoOutput = "", sAudioOutput = "";

            _logger.Info("Enter >> StopCurrentStream");

            // Returns early only when neither video nor audio is running.
            if (_recordingVideoOn)
            {
                try
                {
                    // The name is read before finishing, so it stays available for the stop event
                    // and the mux.
                    sVideoOutput = this.Y4M.OutputFileName;

                    // Cleared before FinishRecording, so an exception there still leaves video
                    // marked as stopped.
                    _recordingVideoOn = false;

                    this.Y4M.FinishRecording();
                    this.Y4M = null;
                    _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.VideoRecordingStopped, "[VIDEO] Recording Stopped.", sVideoOutput));
                }
                catch (Exception exvid)
                {
                    _logger.Error("VIDEO: Exception stopping current stream", exvid);
                }
            }
            else if (!_recordingAudioOn)
            {
                return;
            }

            if (_recordingAudioOn)
            {
                try
                {
                    sAudioOutput = _audioRecordingComposer.OutputFileName;
                    _recordingAudioOn = false;

                    // The driver session is ended before the composer writes its final output.
                    _audioManager.AudioDriver.EndAudioCaptureSession(_audiosession);
                    _audioRecordingComposer.FinishRecording();
                    _audiosession = null;
                    _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.AudioRecordingStopped, "[AUDIO] Recording Stopped.", sAudioOutput));
                }
                catch (Exception exaudio)
                {
                    _logger.Error("AUDIO: Exception stopping current stream", exaudio);
                }
            }
            else
            {
                // Audio was not running, so there is nothing to mux even if video was stopped.
                bCanMux = false;
            }

            // Also skipped when a stop threw before its file name was read, which leaves that name
            // empty.
            if (bCanMux && !string.IsNullOrWhiteSpace(sVideoOutput) && !string.IsNullOrWhiteSpace(sAudioOutput))
            {

                // The muxed file goes next to the video file with an AV_ prefix: /out/cap_X.webm
                // becomes /out/AV_cap_X.webm.
                string sMuxedOutput = Path.Combine(Path.GetDirectoryName(sVideoOutput), "AV_" + Path.GetFileName(sVideoOutput));
                _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.MuxStarted, "[MUX] Starting Mux.", sMuxedOutput));
                if (PerformTrackMuxing(sVideoOutput, sAudioOutput, sMuxedOutput) == true)
                {
                    _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.MuxStopped, "[MUX] Mux Completed.", sMuxedOutput));
                }
                else
                {
                    _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.MuxError, "[MUX] Mux Failed.", sMuxedOutput));
                }
                

            }
            else
            {
                // Reported as MuxStopped with the video name, which is empty when only audio was
                // running.
                _eventDispatcher.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.MuxStopped, "[MUX] Mux not required.", sVideoOutput));
            }

            _logger.Info("Exit << StopCurrentStream");

        }

        /// <summary>
        /// Runs the merge tool at MUXFilePath on the two inputs and returns whether it succeeded.
        /// </summary>
        private bool PerformTrackMuxing(string VideoInputName, string AudioInputName, string OutputMuxFileName)
        {
            ExtCommand_MKVMerge mkvMerge = new ExtCommand_MKVMerge(_currentConfig.MUXFilePath, VideoInputName, AudioInputName, OutputMuxFileName, _logger);

            // On a failed merge the inputs are kept and a MuxError event is raised instead of MuxStopped.
            if (!mkvMerge.ExecuteCommand())
                return false;

            // Inputs are deleted only after a successful merge. Each delete is tried separately,
            // so a failure on one file does not keep the other.
            if (_currentConfig.DeleteMuxInputFiles)
            {
                try
                {
                    File.Delete(VideoInputName);
                }
                catch (Exception fileex)
                {
                    _logger.Error("Exception deleting mux video input file: " + VideoInputName, fileex);
                }

                try
                {
                    File.Delete(AudioInputName);
                }
                catch (Exception fileex)
                {
                    _logger.Error("Exception deleting mux audio input file: " + AudioInputName, fileex);
                }
            }

            return true;
        }

        public bool IsVideoRecording => _recordingVideoOn;
        public bool IsAudioRecording => _recordingAudioOn;

        /// <summary>
        /// Called once the quit event ends the loop; going through StopCurrentStream gives the same
        /// stop events and mux as a normal stop.
        /// </summary>
        private void DoShutDown()
        {
            _logger.Info("DoShutDown called");
            StopCurrentStream();
        }

        /// <summary>
        /// Codes other than start and stop are ignored, MSG_SHUTDOWN included; the thread ends only
        /// through the quit event.
        /// </summary>
        private void DoProcessMessage(int aMsg)
        {
            // main message handler
            switch (aMsg)
            {
                case MSG_STARTRECORDING:
                    StartNewStream();
                    break;

                case MSG_STOPRECORDING:
                    StopCurrentStream();
                    break;
            }
        }

		/// <summary>
		/// Codes accepted by PostMessage; DoProcessMessage acts only on start and stop.
		/// </summary>
		public const int MSG_SHUTDOWN = 0x02;
		public const int MSG_STARTRECORDING = 0x03;
		public const int MSG_STOPRECORDING = 0x04;
	}
}
