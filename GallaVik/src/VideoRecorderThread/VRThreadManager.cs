/*
 * Owns one background recording thread and is the public video recorder API. The constructor
 * starts the worker and waits for its init signal. StartVideoRecording and StopVideoRecording only
 * hand a configuration and a message to the worker, which does the real work later on its own
 * thread. The worker reports back through DispatchEvent, which fans each event out to subscribers
 * on thread-pool threads. StopThread, Shutdown and Dispose set the quit event and block until the
 * worker signals that it has finished.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using EvnerexAudioRecorderCore;
using GallaVik.Interfaces;
using GallaVik.Config;
using GallaVik.Logging;

namespace GallaVik.VideoRecorderThread
{
    public class VRThreadManager : IVideoRecorder, IDisposable, IVideoRecorderInternalEventDispatch
    {
        // Thread status
        private CaptureThreadStatus _status = CaptureThreadStatus.Stopped;

        // Specifies the Picture To Capture
        private IVideoRecordingScreenCapture _captureSource;

        // Foreground thread handle

        private Thread _threadWrapper;

        /* Background Thread */
        private VRRecordingThread _ScreenRecordingThread;



        // Thread init/shutdown events - like thread END
        private ManualResetEvent _InitDoneEvent;
        /// <summary>
        /// Set by the worker when Run exits. StopThread waits on it.
        /// </summary>
        private ManualResetEvent _ShutDownDoneEvent;
        /// <summary>
        /// Set by StopThread. It sits at index 0 of the worker's wait array and ends the loop.
        /// </summary>
        private ManualResetEvent _QuitEvent; // Kill event

        private IVideoRecordingLogger _logger;

        public bool IsRecording { get
            {
                // Reads the worker's flag from the caller's thread. Right after a start or stop is
                // posted, the value still reflects the state before the worker processed the
                // message.
                return _status == CaptureThreadStatus.Started && _ScreenRecordingThread.IsRecording;
            } }

        public VRThreadManager(IVideoRecordingScreenCapture captureSource, IVideoRecordingLogger logger)
        {
            _InitDoneEvent = new ManualResetEvent(false);
            _ShutDownDoneEvent = new ManualResetEvent(false);
            _QuitEvent = new ManualResetEvent(false);

            // null capture source check
            if (captureSource == null)
            {
                // Thrown after the three events are created, so they are never disposed on this
                // path.
                throw new ArgumentNullException("captureSource", "Capture Source cannot be null.");
            }
            this._captureSource = captureSource;
            this._logger = logger;
           
            //create the data capture thread
            StartThread();
        }

        /// <summary>
        /// Starts the foreground thread if not already running
        /// </summary>
        private bool StartThread()
        {
            //only start if thread is stopped
            if (_status == CaptureThreadStatus.Stopped)
            {
                _status = CaptureThreadStatus.Starting;
                _InitDoneEvent.Reset();
                _ShutDownDoneEvent.Reset();
                _QuitEvent.Reset();

                // create the background thread
                _ScreenRecordingThread = new VRRecordingThread(_InitDoneEvent, _QuitEvent, _ShutDownDoneEvent, _captureSource, _logger, this);

                _threadWrapper = new Thread(new ThreadStart(_ScreenRecordingThread.Run));
                _threadWrapper.Start();
                
                // Waits at most 5000 ms. The result is not checked, so the status becomes Started
                // even if the worker has not signaled yet.
                WaitHandle.WaitAll(new WaitHandle[] { _InitDoneEvent }, 5000);

                _status = CaptureThreadStatus.Started;
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Blocks with no timeout until the worker finishes its shutdown, including finishing any
        /// open file. Both branches return true.
        /// </summary>
        public bool StopThread()
        {
            if (_status == CaptureThreadStatus.Started)
            {
                _status = CaptureThreadStatus.Stopping;
                if (_ScreenRecordingThread != null)
                {
                    _QuitEvent.Set();
                    WaitHandle.WaitAll(new WaitHandle[] { _ShutDownDoneEvent });

                    _threadWrapper = null;
                    _ScreenRecordingThread = null;
                }
                _status = CaptureThreadStatus.Stopped;
                return true;
            }
            return true;
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Stops the worker before disposing the events it waits on and sets.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    StopThread();
                    _InitDoneEvent.Dispose();
                    _ShutDownDoneEvent.Dispose();
                    _QuitEvent.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Returning true means the start was queued, not that recording began. Success or failure
        /// comes later as a recording event.
        /// </summary>
        public bool StartVideoRecording(IVideoRecorderConfig configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("Configuration", "Configuration cannot be null");
            }

            if (this.IsRecording)
            {
                throw new InvalidOperationException("Recording is already started. Stop recording before calling method");
            }

            if (this._status == CaptureThreadStatus.Started)
            {
                if (this._logger is VideoRecorderLogWrapper logWrapper)
                {
                    // Debug mode is set on the shared logger wrapper before the worker starts the
                    // stream, so the encoder options and window visibility follow the new
                    // configuration.
                    logWrapper.EnableDebugMode = configuration.EnableDebugMode;
                }
                this._ScreenRecordingThread.UpdateConfiguration(configuration);
                this._ScreenRecordingThread.PostMessage(VRRecordingThread.MSG_STARTRECORDING);
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool StopVideoRecording()
        {
            if (this._status == CaptureThreadStatus.Started)
            {
                // inform the background thread to stop recording - but do not quit the thread
                this._ScreenRecordingThread.PostMessage(VRRecordingThread.MSG_STOPRECORDING);
            }
            // The stop message is handled later, so this can still be true right after posting.
            return this.IsRecording;
        }

        public IVideoRecorderConfig CreateConfiguration()
        {
            return new VideoRecorderConfig();
        }

        /// <summary>
        /// Sends the shutdown event on the caller's thread after the worker has fully stopped.
        /// </summary>
        public bool Shutdown()
        {
            this.StopThread();
            this.DispatchEvent(new VideoRecorderEventArgs(VideoRecorderEventType.Shutdown, "Video Recorder Thread Shutdown", ""));
            return true;
        }

        public event VideoRecorderEventHandler VideoRecorderEvents;

        /// <summary>
        /// Takes a snapshot of the subscriber list and queues each subscriber separately on the
        /// thread pool, so one handler cannot block the worker or the others. Each subscriber gets
        /// its own copy of the arguments, any exception a handler throws is discarded, and
        /// subscribers may run in any order.
        /// </summary>
        public void DispatchEvent(VideoRecorderEventArgs Args)
        {
            Delegate[] subscribers = this.VideoRecorderEvents?.GetInvocationList();
            if (subscribers != null)
            {
                foreach (VideoRecorderEventHandler receiver in subscribers)
                {
                    WaitCallback callBack = x =>
                    {
                        try { receiver(this, new VideoRecorderEventArgs(Args.EventType, Args.Message, Args.OutputFileName)); }
                        catch (Exception) { }
                    };

                    ThreadPool.QueueUserWorkItem(callBack);
                }
            }
        }
    }
}
