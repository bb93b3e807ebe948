/*
 * Runs the recorder's worker loop on its own thread. Run signals init-complete, then waits on two
 * handles, quit and message, with a timeout of one frame interval. Each timeout captures one frame
 * through the current composer, and each message starts or stops a stream. Other threads interact
 * only through PostMessage and UpdateConfiguration, which queue a message or hand over a pending
 * configuration for the next stream start. Stream state (Y4M, _recordingOn, the frame budget and
 * the last frame size) is changed only by the worker. Once the loop ends, the current stream is
 * stopped and the shutdown event is set.
 */
using GallaVik.Composer;
using GallaVik.Config;
using GallaVik.Interfaces;
using GallaVik.Pipes;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace GallaVik.VideoRecorderThread
{
    public class VRRecordingThread
    {
        // Thread Events
        private const int QUITEVENT = 0;
        /// <summary>
        /// These values are positions in _waitHandles, which WaitAny returns. The array must keep
        /// quit first and message second for the loop to dispatch correctly.
        /// </summary>
        private const int MESSAGEEVENT = 1;

        // Thread Messages
        public const int MSG_SHUTDOWN = 2;
        /// <summary>
        /// DoProcessMessage acts only on the start and stop values. Any other value, MSG_SHUTDOWN
        /// included, is dequeued and ignored.
        /// </summary>
        public const int MSG_STARTRECORDING = 3;
        public const int MSG_STOPRECORDING = 4;

        public bool Running { get; set; }

        private EventWaitHandle _initCompleteEvent;
        private EventWaitHandle _ShutdownEvent;
        private EventWaitHandle _quitEvent;
        private EventWaitHandle _MessageInQueueEvent;
        private ConcurrentQueue<int> _messageQueue = null;
        private WaitHandle[] _waitHandles;
        private DateTime _recordingStartTime;
        /// <summary>
        /// Frames left in the current segment. It counts down by one per successful capture, and a
        /// negative value in MultipleFiles mode makes the loop start a new file.
        /// </summary>
        private int _recordingFrameToCapture;
        private IVideoRecorderConfig _currentConfig;
        /// <summary>
        /// Set from the caller's thread by UpdateConfiguration. It is taken by the worker in
        /// StartNewStream with Interlocked.Exchange, so each pending configuration is applied once.
        /// </summary>
        private IVideoRecorderConfig _newConfig = null;
        private IVideoRecordingScreenCapture _captureSource;
        private IVideoRecordingLogger _logger;
        private int _ThreadFPSTimeOut;
        /// <summary>
        /// The composer for the active stream. It is null when no stream was started or when
        /// initialisation failed.
        /// </summary>
        private IVideoRecordingComposer Y4M;
        
        public int FrameWidth { get; set; }
        public int FrameHeight { get; set; }
        /// <summary>
        /// Milliseconds per frame, e.g. 1000 / 25 = 40.
        /// </summary>
        public int FrameIntervalMs { get; set; }
        public string OutputDirectory { get; set; }
        public string OutputFileNameSuffix { get; set; }

        public string CurrentOutputWebM { get; private set; }

        private bool _recordingOn = false;

        public bool IsRecording { get 
            { 
                return _recordingOn;
            } }

        /// <summary>
        /// Capture size at stream start. A mismatch with the capture source on a later tick
        /// restarts the stream at the new size.
        /// </summary>
        int _lastFrameWidth = 0, _lastFrameHeight = 0;

        private IVideoRecorderInternalEventDispatch _eventDispatcher;

        public VRRecordingThread(EventWaitHandle aInitCompleteEvent, EventWaitHandle aQuitEvent, EventWaitHandle aShutdownEvent, IVideoRecordingScreenCapture captureSource, IVideoRecordingLogger logger, IVideoRecorderInternalEventDispatch eventDispatcher)
        {
            Running = false;

            _initCompleteEvent = aInitCompleteEvent;
            _ShutdownEvent = aShutdownEvent;
            _quitEvent = aQuitEvent;
            _messageQueue = new ConcurrentQueue<int>();

            // A manual-reset event, so it stays signaled until the loop clears it. The loop
            // re-sets it while messages remain queued.
            _MessageInQueueEvent = new ManualResetEvent(false);

            _waitHandles = new EventWaitHandle[] { _quitEvent, _MessageInQueueEvent };
            // The capture interval starts at 1000 ms; each stream start sets it from
            // TargetFrameRate.
            _ThreadFPSTimeOut = 1000;
            _recordingOn = false;

            _captureSource = captureSource;
            _logger = logger;

            _eventDispatcher = eventDispatcher;
        }

        private void RaiseEvent(VideoRecorderEventType aType, string aMessage, string aOutputFileName)
        {
            if (_eventDispatcher != null)
            {
                _eventDispatcher.DispatchEvent(new VideoRecorderEventArgs(aType, aMessage, aOutputFileName));
            }
        }

        /// <summary>
        /// A null configuration is ignored and any earlier pending one is kept. The stored value is
        /// applied only when the next stream starts, not to a stream already running.
        /// </summary>
        public void UpdateConfiguration(IVideoRecorderConfig configuration)
        {
            if (configuration != null)
            {
                this._newConfig = configuration.Duplicate();
            }
        }

        public void DoStartUp()
        {
            
        }

        /// <summary>
        /// The init-complete event is set before the loop begins, which releases the manager's
        /// StartThread wait.
        /// </summary>
        public void Run()
        {
            try
            {
                DoStartUp();

                _initCompleteEvent.Set();

                // Wait for quit event (or timeout)

                Int32 WaitTimeOut = _ThreadFPSTimeOut;
                int SignaledEventIndex;

                do
                {
                    // Wait for event in event array or timeout
                    SignaledEventIndex = WaitHandle.WaitAny(_waitHandles, WaitTimeOut);
                    if (SignaledEventIndex == (WaitHandle.WaitTimeout))
                    {
                        #region Timer-triggered screen capture

                        try
                        {
                            // Ticks while nothing is recording do no work. They only reset the
                            // wait to the full frame interval.
                            if (Y4M != null && _recordingOn)
                            {
                                // Segment rollover: once the frame budget has gone negative, the
                                // current file is finished and a new one is started with a fresh
                                // budget.
                                if (_currentConfig.RecordingFileCreationMode == RecordingFileCreationMode.MultipleFiles && _recordingFrameToCapture < 0)
                                {
                                    StopCurrentStream();
                                    StartNewStream();
                                }

                                // calculate duration of process step so that we can have a variable size capture step,
                                DateTime start = DateTime.Now;

                                // A change in capture size ends the file and opens a new one, and
                                // the new stream records the new size.
                                if (_lastFrameHeight != _captureSource.CaptureFrameHeight || _lastFrameWidth != _captureSource.CaptureFrameWidth)
                                {
                                    // Frame size changed - create a new Y4M stream/pipe with new frame size so that we can notify consumers
                                    StopCurrentStream();
                                    StartNewStream();
                                }

                                try
                                {
                                    // Screen Capture
                                    Y4M.CaptureFrame();
                                    // The budget drops only when CaptureFrame returns normally. A
                                    // failed capture is logged and does not count toward the
                                    // segment.
                                    _recordingFrameToCapture--;                                    
                                }
                                catch (Exception C)
                                {
                                    _logger.Error("VIDEO: Exception Capturing Frame.", C);
                                }

                                // The capture time is subtracted from the next wait to keep the
                                // interval steady. For example, at one frame a second, a 300 ms
                                // capture leaves a 700 ms wait, and anything over 1000 ms is
                                // clamped to 0.
                                double DurationOfCaptureMS = (DateTime.Now - start).TotalMilliseconds;
                                // Set a wait timeout so that we capture every _ThreadFPSTimeOut milliseconds
                                WaitTimeOut = this._ThreadFPSTimeOut - (int)DurationOfCaptureMS;
                                if (WaitTimeOut < 0)
                                {
                                    WaitTimeOut = 0;
                                }
                            }
                            else {
                                // Screen Capture Not On
                                WaitTimeOut = this._ThreadFPSTimeOut;
                            }

                            #endregion
                        }

                        catch (Exception E)
                        { 
                            _logger.Error("VIDEO: Frame Capture Error in Video Recorder", E);
                        }

                    }
                    else if (SignaledEventIndex == MESSAGEEVENT)
                    {
                        #region Thread Message Receive
                        // The event is reset before dequeuing, so a Set from PostMessage that
                        // arrives after this point is kept. Only one message is handled per
                        // wake-up, which lets a quit be noticed between messages.
                        _MessageInQueueEvent.Reset();

                        int aMessage;
                        if (_messageQueue.TryDequeue(out aMessage))
                        {
                            try
                            {
                                DoProcessMessage(aMessage);
                            } catch (Exception E)
                            {
                                _logger.Error(String.Format("VIDEO: Error processing message: {0}", aMessage), E);
                            }
                        }
                        // The event is re-armed only while items remain, so the next WaitAny
                        // returns immediately for the next message.
                        if (_messageQueue.Count > 0)
                        {
                            _MessageInQueueEvent.Set(); // set signal back to retrieve the next message in the queue
                        }
                        #endregion
                    }
                } while (SignaledEventIndex != QUITEVENT);

                try
                {
                    // On quit, the stream is finished here on the worker thread, so the file is
                    // completed before shutdown is signaled.
                    DoShutDown();
                } catch (Exception E)
                {
                    _logger.Error("VIDEO: Exception during shutdown.", E);
                }
                
            }
            catch (Exception E)
            {
                _logger.Error("VIDEO: Background Thread Exception", E);
            }
            // This line is also reached after the outer catch, so StopThread's wait on this event
            // can return even when the loop failed.
            _ShutdownEvent.Set();   // Signal done
        }

        /// <summary>
        /// Can be called from any thread. Enqueuing before Set ensures that the woken loop finds
        /// the message.
        /// </summary>
        public void PostMessage(int aMessage)
        {
            _messageQueue.Enqueue(aMessage);
            _MessageInQueueEvent.Set();
        }

        /// <summary>
        /// Applies any pending configuration, then returns early if a stream is already recording.
        /// A start posted while recording therefore has no effect except swapping in the new
        /// configuration.
        /// </summary>
        public void StartNewStream()
        {
            IVideoRecorderConfig newConfig = Interlocked.Exchange(ref _newConfig, null);
            if (newConfig != null)
            {
                _currentConfig = newConfig;
            }

            if (!IsRecording)
            {
                // Integer division sets the capture interval. For example, 25 fps gives 40 ms,
                // while 30 fps gives 33 ms, about 30.3 captures a second. This line runs outside
                // the try block below, so its exceptions reach the caller.
                FrameIntervalMs = 1000 / _currentConfig.TargetFrameRate;
                _ThreadFPSTimeOut = FrameIntervalMs;

                this._logger.Info("Enter >> StartNewStream");
                try
                {
                    this._captureSource.CaptureFrameScalingDivisor = _currentConfig.FrameScaling;

                    IVideoRecordingPipe pipe;

                    string VideoOutputFileName = "";
                    // File names are the directory, a separator, the prefix, an underscore and a
                    // local timestamp to the second. On platforms other than Windows, Linux or OSX
                    // the name stays empty.
                    if (_currentConfig.VideoOutputType == VideoRecordingOutputType.webm)
                    {
                        // WEBM Stream - encoded by the external VPX encoder process

                        // Create Output File Name
                        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                        {
                            VideoOutputFileName = _currentConfig.VideoOutputDirectory + "\\" + _currentConfig.VideoOutputPrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".webm";
                        }
                        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) || System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                        {
                            VideoOutputFileName = _currentConfig.VideoOutputDirectory + "/" + _currentConfig.VideoOutputPrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".webm";
                        }

                        // WebM output goes through the external encoder process. Every other
                        // output type is written raw to a .y4m file.
                        pipe = new VideoRecordingPipe_VPXENC(_currentConfig.VPXFilePath, VideoOutputFileName, _logger);
                    }
                    else
                    {
                        // YCbCr format - not a recognised format for multi-media players - can be used as a supplied for encoding pipes 
                        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                        {
                            VideoOutputFileName = _currentConfig.VideoOutputDirectory + "\\" + _currentConfig.VideoOutputPrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".y4m";
                        }
                        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) || System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                        {
                            VideoOutputFileName = _currentConfig.VideoOutputDirectory + "/" + _currentConfig.VideoOutputPrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".y4m";
                        }
                        pipe = new VideoRecordingPipe_FileStream(VideoOutputFileName, _logger);
                    }


                    // A new composer is built for each stream, so each segment gets its own pipe
                    // and file.
                    Y4M = new VideoRecorderComposerY4M(_captureSource, pipe, _currentConfig.TargetFrameRate, _logger);

                    // On failure, recording stays off and an error event is sent. The next capture
                    // tick therefore does nothing.
                    if (Y4M.InitialiseRecording() == false)
                    {
                        Y4M = null;
                        pipe = null;

                        _eventDispatcher.DispatchEvent(new VideoRecorderEventArgs(VideoRecorderEventType.VideoRecordingError, "Error Occured Starting Recording - underlying stream failed to initialse", VideoOutputFileName));
                    }
                    else
                    {
                        // The capture size is saved here so the tick loop can spot a later size
                        // change.
                        _lastFrameHeight = _captureSource.CaptureFrameHeight;
                        _lastFrameWidth = _captureSource.CaptureFrameWidth;
                        _recordingStartTime = DateTime.UtcNow;
                        // The frame budget is seconds times the rate, e.g. 60 s * 25 = 1500
                        // captures. A zero duration gives 0, which goes negative after the first
                        // capture and makes each frame its own segment.
                        _recordingFrameToCapture = ((int)_currentConfig.RecordingFileCreationDuration.TotalSeconds) * _currentConfig.TargetFrameRate;
                        // Recording is switched on only after the composer has initialised, so
                        // ticks never capture through a half-built stream.
                        _recordingOn = true;

                        _eventDispatcher.DispatchEvent(new VideoRecorderEventArgs(VideoRecorderEventType.VideoRecordingStarted, "[VIDEO] Recording Started.", VideoOutputFileName));
                    }
                }
                catch (Exception E)
                {
                    _logger.Error("VIDEO: Stream Start Exception", E);
                    _eventDispatcher.DispatchEvent(new VideoRecorderEventArgs(VideoRecorderEventType.VideoRecordingError, "[VIDEO] Exception Occured Starting Recording - " + E.Message, ""));
                }
                this._logger.Info("Exit << StartNewStream");
            }
        }

        /// <summary>
        /// Does nothing when not recording. The output name is read before the composer is released
        /// so it can go into the stopped event.
        /// </summary>
        public void StopCurrentStream()
        {
            this._logger.Info("Enter >> StopCurrentStream");
            if (_recordingOn)
            {
                try
                {
                    string outputFileName = Y4M.OutputFileName;

                    // The flag is cleared before FinishRecording, so the tick loop stops capturing
                    // even if finishing throws.
                    _recordingOn = false;
                    Y4M.FinishRecording();
                    Y4M = null;

                    _eventDispatcher.DispatchEvent(new VideoRecorderEventArgs(VideoRecorderEventType.VideoRecordingStopped, "[VIDEO] Recording Stopped.", outputFileName));
                }
                catch (Exception E)
                {
                    _logger.Error("VIDEO: Exception stopping current stream", E);
                }
            }
            this._logger.Info("Exit << StopCurrentStream");

        }

        /// <summary>
        /// Runs on the worker after the loop ends. It only finishes any active stream.
        /// </summary>
        private void DoShutDown()
        {
            _logger.Info("DoShutDown called");
            StopCurrentStream();
        }

        private void DoProcessMessage(int aMsg)
        {
            switch (aMsg)
            {
                case MSG_STARTRECORDING:
                    this.StartNewStream();
                    break;
                case MSG_STOPRECORDING:
                    this.StopCurrentStream();
                    break;
            }
        }
    }
}
