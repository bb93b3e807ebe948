/*
 * Owns the recording worker and exposes it as the public audio and video recorder. The constructor
 * initialises the audio manager and starts the worker thread, waiting for its init event. Public
 * start and stop calls only queue messages on the worker, so results arrive later as events. The
 * worker's events come back through DispatchEvent, which hands them to subscribers on thread-pool
 * threads. Stopping sets the quit event and waits for the worker's shutdown event, and Dispose
 * does the same before releasing the three events.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using JalviLix;
using EvnerexAudioRecorderCore.Interfaces;
using GallaVik.Config;
using GallaVik.Interfaces;
using GallaVik.Logging;
using GallaVik.Pipes;

namespace GallaVik.VideoRecorderThread
{
    public class AVRThreadManager : IAudioVideoRecorder, IDisposable, IAudioVideoRecorderInternalEventDispatch
    {
        private IAudioManager _audioManager = AudioManager.AudioManagerInstance();
        /// <summary>
        /// Changed only by StartThread and StopThread on the calling thread: Starting then Started
        /// on start, Stopping then Stopped on stop.
        /// </summary>
        private CaptureThreadStatus _status;

        private IVideoRecordingScreenCapture _captureSource;
        private Thread _threadWrapper = null;
        private AVRRecordingThread _ScreenRecordingThread;
        /// <summary>
        /// Created once and reset before each thread start. The worker sets init and shutdown, and
        /// this class sets quit.
        /// </summary>
        private ManualResetEvent _InitDoneEvent;
        private ManualResetEvent _ShutDownDoneEvent;

        private ManualResetEvent _QuitEvent;

        /// <summary>
        /// Counts only video, so an audio-only session reports false.
        /// </summary>
        public bool IsRecording
        {
            get { return _status == CaptureThreadStatus.Started && _ScreenRecordingThread.IsVideoRecording; }
        }

        private VideoRecorderLogWrapper _logger;
                

        public AVRThreadManager(IVideoRecordingScreenCapture captureSource, VideoRecorderLogWrapper logger)
        {
            _InitDoneEvent = new ManualResetEvent(false);
            _ShutDownDoneEvent = new ManualResetEvent(false);
            _QuitEvent = new ManualResetEvent(false);

            if (captureSource == null)
            {
                throw new ArgumentNullException("captureSource", "Capture Source cannot be null.");
            }

            _captureSource = captureSource;
            _logger = logger;

            // A failed audio initialisation is only logged, and the worker then skips audio
            // because it checks IsInitialised.
            if (_audioManager.Initialise(logger) == false)
                _logger.Info("Audio Capture is not available");

            
            StartThread();
        }

        #region Thread Management

        //Thread Management
        private bool StartThread()
        {
            if (_status == CaptureThreadStatus.Stopped)
            {
                _status = CaptureThreadStatus.Starting;

                _InitDoneEvent.Reset();
                _ShutDownDoneEvent.Reset();
                _QuitEvent.Reset();

                // Passes itself as the event dispatcher, so worker events reach
                // AudioVideoRecorderEvents.
                _ScreenRecordingThread = new AVRRecordingThread(_InitDoneEvent, _QuitEvent, _ShutDownDoneEvent, _captureSource, _logger, this);
                _threadWrapper = new Thread(new ThreadStart(_ScreenRecordingThread.Run));
                _threadWrapper.Start();

                // Waits at most 5000 ms for the worker's init event; status becomes Started after
                // the wait either way.
                WaitHandle.WaitAll(new ManualResetEvent[] { _InitDoneEvent }, 5000);
                _status = CaptureThreadStatus.Started;
                return true;

            }

            return false;
        }

        public bool StopThread()
        {
            if (_status == CaptureThreadStatus.Started)
            {

                _status = CaptureThreadStatus.Stopping;
                if (_ScreenRecordingThread != null)
                {
                    _QuitEvent.Set();
                    // No timeout: returns only when Run sets the shutdown event, after the final
                    // stop and any mux.
                    WaitHandle.WaitAll(new ManualResetEvent[] { _ShutDownDoneEvent });

                    _threadWrapper = null;
                    _ScreenRecordingThread = null;
                }

                _status = CaptureThreadStatus.Stopped;

                return true;
            }

            return true;
        }

		#endregion Thread Management

		#region Disposability

		// To detect redundant calls
		private bool disposedValue = false;

       
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The thread is stopped before the events it waits on are disposed.
                    StopThread();
                    _InitDoneEvent.Dispose();
                    _ShutDownDoneEvent.Dispose();
                    _QuitEvent.Dispose();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Disposability
        #region Public Methods

        public bool StartAudioVideoRecording(IAudioVideoRecorderConfig configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException("Configuration", "Configuration cannot be null");

            // Only video counts here, as in IsRecording, so an audio-only session does not block a
            // new start.
            if (IsRecording)
                throw new InvalidOperationException("Recording is already started. Stop recording before calling method");

            if (_status == CaptureThreadStatus.Started)
            {
                if (_logger != null)
                    _logger.EnableDebugMode = configuration.EnableDebugMode;


                // The configuration is handed over before the message is posted, so the worker's
                // StartNewStream sees it. True means the request was queued, not that recording
                // began.
                _ScreenRecordingThread.UpdateConfiguration(configuration);
				_ScreenRecordingThread.PostMessage(AVRRecordingThread.MSG_STARTRECORDING);
				return true;
            }
            return false; //FAILED because thread not started
        }

        public bool StopAudioVideoRecording()
        {
            if (_status == CaptureThreadStatus.Started)
            {
                _ScreenRecordingThread.PostMessage(AVRRecordingThread.MSG_STOPRECORDING);
            }

            // The stop is only queued, so this normally still returns true; once the thread has
            // been stopped it returns false.
            return IsRecording;
        }

        public IAudioVideoRecorderConfig CreateConfiguration()
        {
            return new AudioVideoRecorderConfig();
        }

        public bool Shutdown()
        {
            StopThread();
            // Dispatched after the worker has exited, so it is the last event a subscriber
            // receives.
            this.DispatchEvent(new AudioVideoRecorderEventArgs(AudioVideoRecorderEventType.Shutdown, "AudioVideo Recorder Thread Shutdown", ""));
            return true;
        }

        #endregion Public Methods

        #region Event Handlers and Dispatchers

        public event AudioVideoRecorderEventHandler AudioVideoRecorderEvents;

        public void DispatchEvent(AudioVideoRecorderEventArgs Args)
        {
            // Takes a snapshot of the subscribers, so handlers added or removed during dispatch do
            // not affect this event.
            Delegate[] receivers = AudioVideoRecorderEvents?.GetInvocationList();
            if (receivers != null)
            {
                foreach (AudioVideoRecorderEventHandler receiver in receivers)
                {
                    // Each handler runs on the thread pool with its own copy of the arguments, so
                    // a handler never blocks the worker and order across events is not guaranteed;
                    // handler exceptions are discarded.
                    ThreadPool.QueueUserWorkItem((x) =>
                    {
                        try
                        {
                            receiver.Invoke(this, new AudioVideoRecorderEventArgs(Args.EventType, Args.Message, Args.OutputFileName));
                        }
                        catch
                        {
                        }

                    });

                }
            }
        }
        #endregion
    }
}
