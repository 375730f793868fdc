/*
 * Counters for a processing run: items succeeded, items that were real changes, folders succeeded
 * or failed, and a total that can be reduced. Every counter update goes through Interlocked, so
 * concurrent callers do not lose increments. Only IncrementSuccessCount raises the progress
 * callback, passing this counter and the task details given at construction. Folder counters and
 * total adjustments update without notifying anyone.
 */
using JalveBex.Core.Office365.TaskDetails;
using System;
using System.Threading;

namespace JalveBex.Core.Office365.DTO
{
    public class ProgressCounter
    {
        private int _failedFolderCount;
        private readonly IOffice365TaskDetails _taskDetailsForAgent;
        private long _successCount;
        private long _successFolderCount;
        private long _successfulChange;
        private long _totalElement;
        /// <summary>
        /// The callback may be null, because it is invoked through ?..
        /// </summary>
        private readonly Action<ProgressCounter, IOffice365TaskDetails> ProgressUpdate;

        //constructor
        public ProgressCounter(long totalElement, IOffice365TaskDetails TaskDetailsForAgent, Action<ProgressCounter, IOffice365TaskDetails> progressUpdate)
        {
            _totalElement = totalElement;
            _successCount = 0;
            _successfulChange = 0;
            ProgressUpdate = progressUpdate;
            _taskDetailsForAgent = TaskDetailsForAgent;
        }

        //constructor
        public ProgressCounter(long totalElement, long totalFolderCount, IOffice365TaskDetails TaskDetailsForAgent, Action<ProgressCounter, IOffice365TaskDetails> progressUpdate)
        {
            _totalElement = totalElement;
            _successCount = 0;
            _successfulChange = 0;
            TotalFolderElement = totalFolderCount;
            _successFolderCount = 0;
            ProgressUpdate = progressUpdate;
            _taskDetailsForAgent = TaskDetailsForAgent;
        }
        public long SuccessCount => _successCount;

        public long SuccessFolderCount => _successFolderCount;

        public long SuccessfulChange => _successfulChange;

        public long TotalElement => _totalElement;

        /// <summary>
        /// Set only by the folder-aware constructor and stays 0 with the other one.
        /// </summary>
        public long TotalFolderElement { get; }

        /// <summary>
        /// Backed by an int field, unlike the other counters, which are long.
        /// </summary>
        public long FailedFolderCount => _failedFolderCount;

        public void IncrementSuccessCount(bool successfulChange)
        {
            Interlocked.Increment(ref _successCount);

            // Example: three calls with true, false and true leave SuccessCount at 3 and
            // SuccessfulChange at 2.
            if (successfulChange)
            {
                Interlocked.Increment(ref _successfulChange);
            }
            // The callback runs synchronously on the caller's thread at every increment, so a slow
            // callback slows each caller.
            ProgressUpdate?.Invoke(this,_taskDetailsForAgent);
        }

        public void IncrementSuccessFolderCount()
        {
            Interlocked.Increment(ref _successFolderCount);
        }

        public void IncrenentFailedFolderCount()
        {
            Interlocked.Increment(ref _failedFolderCount);
        }

        /// <summary>
        /// Lowers the total by value. For example, a total of 100 followed by
        /// SubtractTotalElements(5) gives 95, and a negative value raises the total.
        /// </summary>
        public void SubtractTotalElements(int value)
        {
            Interlocked.Add(ref _totalElement, -value);
        }
    }
}
