/*
 * Reports task progress to the server through rest services made by the injected factory. Start
 * stores the task guid and token source, resets progress, and starts a timer that resends the
 * current value while it is below 100; UpdateProgress sends only rising values. Every send goes
 * through one lock, and Progress and LastUpdate change only when the server answers with error
 * code 0.
 */
using static JalveBex.Core.SelridorRestCommunication.SelridorRestService;
using Serilog;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;

namespace JalveBex.Core.Infrastructure.Updater
{
    /// <summary>
    /// class used to inform server via Selridor.Do Library about Charge in Current Task Prosgg
    /// Only 1 Update progress per 30 sec
    /// 
    /// </summary>
    public class ProgressUpdater : IProgressUpdater
    {
        /// <summary>
        /// Called once per send with the task guid; each service it returns is disposed right after
        /// the call.
        /// </summary>
        private readonly SelridorRestService.Factory _restServiceFactory;
        private readonly object _progressLocker = new object();

        private IDisposable _observer;
        private string _taskGuid;
        private CancellationTokenSource _tokenSource;

        public ProgressUpdater(SelridorRestService.Factory restServiceFactory, ILogger logger)
        {
            _restServiceFactory = restServiceFactory;
            Logger = logger;
            Progress = 0;
        }

        private ILogger Logger { get; }

        #region Implementation of IDisposable

        public void Dispose()
        {
            _observer?.Dispose();
        }
        #endregion Implementation of IDisposable

        /// <summary>
        /// Must run before UpdateProgress can send anything, since sends need the guid stored here.
        /// </summary>
        public void Start(CancellationTokenSource tokenSource, string taskGuid, int millisecondsRefreshPeriod = 30000)
        {
            _taskGuid = taskGuid;
            _tokenSource = tokenSource;
            Progress = 0;
			LastUpdate = DateTime.Now;
			_observer = Observable
                .Interval(TimeSpan.FromMilliseconds(millisecondsRefreshPeriod))
                .Subscribe(l =>
                {
                    if (Progress >= 0 && Progress < 100)
                        SendUpdateProgress(_taskGuid, Progress, true);
                });
        }

        /// <summary>
        /// method used when Charge in current task progress was made
        /// if progress is greather than 0 and ess than 100 value is send to Selridor Server
        /// <para> If progress equals value 100 and progress is already 100. We prevent  Selridor Do to send value to Server </para>
        /// </summary>
        /// <param name="progress">int!</param>
        public void UpdateProgress(long progress)
        {
            // Example: with Progress at 40, values 30 or 40 send nothing and 55 is sent; Progress
            // becomes 55 only on server success.
            if (progress >= 0 && progress < 100 && progress > Progress)
            {
                if (_taskGuid != null)
                    SendUpdateProgress(_taskGuid, progress, true);
            }

            // A value of 100 or more is recorded locally as 100 with no send, which also stops the
            // timer from resending.
            if (progress >= 100)
                Progress = 100;           
        }

        private void SendUpdateProgress(string guid, long progress, bool retry)
        {
            try
            {
                // Keeps timer and caller sends from overlapping; the lock is re-entrant, so the
                // single retry below runs inside it without blocking.
                lock (_progressLocker)
                {
                    // Never sends a value lower than the last accepted one.
                    if (progress < Progress)
                        progress = Progress;

                    using (var rest = _restServiceFactory(guid,null))
                    {
                        var response = rest.SendTaskProgress(guid, progress);                        
                        if (response != null)
                        {
                            // Error code -1 gets one more attempt: the retry passes false, so a
                            // second -1 falls through to the error branch.
                            if (response.ErrorCode == -1 & retry)
                                SendUpdateProgress(guid, progress, false);
                            else
                            {
                                if (response.ErrorCode == 0)
                                {
                                    Progress = progress;
                                    LastUpdate = DateTime.Now;
                                    Logger.Error("Task Progress: {progress} %", progress);
                                }
                                else
                                {
                                    Logger.Error("Update progress error: {errorCode}", response.ErrorCode);
                                    if (response.ErrorCode == -17005)//Task exist and but state is change for example cancelled
                                    {
                                        // Cancelling the shared token source and disposing the
                                        // timer stops any further sends for this task.
                                        _tokenSource?.Cancel();
                                        _observer?.Dispose();
                                    }
                                }
                            }
                        }
                        else
                            Logger.Error("Update progress return null response");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a send never throws to the timer or the
                // caller.
                Logger.Error(ex, "SendUpdateProgress");
            }
        }

        public DateTime LastUpdate { get; private set; }

        public long Progress { get; private set; }
    }
}
