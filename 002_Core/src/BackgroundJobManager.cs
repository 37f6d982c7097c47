/*
 * Runs at most one background thread at a time and tracks it through static state: a processing
 * flag, a stop flag, the active thread and the job name. StartOrQueueJob either starts a job right
 * away or, while one is running, stores its arguments in a FIFO queue. The queue only moves
 * forward when CleanupJob runs, which clears the flags, blanks the GUI and starts the next queued
 * job. Cancelling is cooperative: MarkToStop only sets a flag, which the job's own code must poll
 * through StopIsPending. Progress and message boxes reach the UI only through the two static
 * events, so nothing appears if no handler is attached.
 */
using System.Collections.Generic;
using System.Threading;
using APICommon.Common;

namespace Core
{
    public class BackgroundJobManager
    {
        #region delegates

        public delegate MessageResult ShowMessageEventHandler(string title, string message, MessageType messageType, MessageButtons messageButtons);

        public delegate void UpdateGUIEventHandler(string jobMessage, int progressAmount, bool showCancelButton);

        #endregion delegates

        #region event handlers

        public static event UpdateGUIEventHandler UpdateGUIEvent;

        public static event ShowMessageEventHandler ShowMessageEvent;

        #endregion event handlers

        /// <summary>
        /// A public static field, so callers can change the default text shown by
        /// ShowBusyMessageBox.
        /// </summary>
        public static string BusyMessage = "Sollavan is busy, please wait for the current job to finish or cancel it";
        public static string JobName = "";
        private const int FinishMessagePauseMilliseconds = 2000;
        private const int MaxWaitSecondsForJobToFinish = 60;

        // job processing flags,vars, & threads
        private static bool _jobProcessing;

        public static Thread ActiveJob;
        private static bool _stopThread;
        private static readonly Queue<QueuedBackgroundJob> JobQueue = new Queue<QueuedBackgroundJob>();

        /// <summary>
        /// This overload shows the job name as the GUI message, with the cancel button always on.
        /// </summary>
        public static Thread StartJob(ThreadStart oJob, string sJobName)
        {
            _jobProcessing = true;
            _stopThread = false;

            JobName = sJobName;
            UpdateGUIForJobState(sJobName, 0, true);

            ActiveJob = new Thread(oJob);
            ActiveJob.Start();
            return ActiveJob;
        }

        /// <summary>
        /// Busy is checked with IsProcessing(false), so no message box appears. A queued job
        /// returns null, so a caller cannot join or inspect its thread until it is dequeued.
        /// </summary>
        public static Thread StartOrQueueJob(ThreadStart oJob, string sJobName, string jobMessage = "", bool bShowCancelButton = false)
        {
            if (IsProcessing(false))
            {
                var job = new QueuedBackgroundJob
                {
                    Name = sJobName,
                    Message = jobMessage,
                    ShowCancelButton = bShowCancelButton,
                    JobThread = oJob
                };
                JobQueue.Enqueue(job);
                return null;
            }
            return StartJob(oJob, sJobName, jobMessage, bShowCancelButton);
        }

        /// <summary>
        /// Like the first overload, but the caller decides whether the cancel button shows.
        /// </summary>
        public static Thread StartJob(ThreadStart oJob, string sJobName, bool bShowCancelButton)
        {
            _jobProcessing = true;
            _stopThread = false;

            JobName = sJobName;
            UpdateGUIForJobState(sJobName, 0, bShowCancelButton);

            ActiveJob = new Thread(oJob);
            ActiveJob.Start();
            return ActiveJob;
        }

        /// <summary>
        /// This overload shows jobMessage rather than the job name, so an empty message gives a
        /// blank label. Queued jobs are restarted through this overload.
        /// </summary>
        public static Thread StartJob(ThreadStart oJob, string sJobName, string jobMessage, bool bShowCancelButton = false)
        {
            _jobProcessing = true;
            _stopThread = false;

            JobName = sJobName;
            UpdateGUIForJobState(jobMessage, 0, bShowCancelButton);

            ActiveJob = new Thread(oJob);
            ActiveJob.Start();
            return ActiveJob;
        }

        /// <summary>
        /// Job bodies poll this to notice a cancel request; nothing forcibly aborts the thread.
        /// </summary>
        public static bool StopIsPending()
        {
            return _stopThread;
        }

        /// <summary>
        /// Reports "Done" at 100% only while a job is marked as running. After CleanupJobNoMessage
        /// it does nothing.
        /// </summary>
        public static void ShowJobFinished()
        {
            if (_jobProcessing)
                UpdateGUIForJobState("Done", 100, false);
        }

        /// <summary>
        /// With no subscriber the update is dropped silently.
        /// </summary>
        public static void UpdateGUIForJobState(string sMessage, int iProgressAmount = 0, bool bShowCancelJobButton = false)
        {
            if (UpdateGUIEvent != null)
                UpdateGUIEvent(sMessage, iProgressAmount, bShowCancelJobButton);
        }

        public static void Pause()
        {
            Pause(FinishMessagePauseMilliseconds);
        }

        public static void Pause(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        /// <summary>
        /// Uses a non-short-circuit &amp;; the box is shown only when busy and requested, and the
        /// return value is the flag either way.
        /// </summary>
        public static bool IsProcessing(bool showIsBusyMessage)
        {
            if (_jobProcessing & showIsBusyMessage)
            {
                ShowBusyMessageBox();
                return true;
            }
            return _jobProcessing;
        }

        /// <summary>
        /// Unlike the bool overload, the given message is always shown whenever a job is running.
        /// </summary>
        public static bool IsProcessing(string busyMessage)
        {
            if (_jobProcessing)
            {
                ShowBusyMessage(busyMessage);
                return true;
            }
            return _jobProcessing;
        }

        public static void ShowBusyMessageBox()
        {
            ShowBusyMessage(BusyMessage);
        }

        public static void ShowBusyMessage(string message)
        {
            if (ShowMessageEvent != null)
                ShowMessageEvent("Sollavan", message, MessageType.Exclamation, MessageButtons.Ok);
        }

        /// <summary>
        /// Only sets the flag; the thread keeps running until its code checks StopIsPending and
        /// returns.
        /// </summary>
        public static void MarkToStop()
        {
            _stopThread = true;
        }

        //run this after a job to unset processing flags etc
        public static void CleanupJob()
        {
            // Clears state before starting the next queued job, because StartJob overwrites
            // ActiveJob and the flags.
            CleanupJobNoMessage();
            UpdateGUIForJobState("", 0, false);
            TakeJobFromQueue();
        }

        /// <summary>
        /// Resets state without touching the GUI or the queue, so a queued job will not start from
        /// this call.
        /// </summary>
        public static void CleanupJobNoMessage()
        {
            _jobProcessing = false;
            _stopThread = false;
            ActiveJob = null;
            JobName = "";
        }

        /// <summary>
        /// Dequeues just one job; that job's own cleanup later pulls the next one, so the queue
        /// drains one job at a time.
        /// </summary>
        private static void TakeJobFromQueue()
        {
            if (JobQueue.Count > 0)
            {
                QueuedBackgroundJob job = JobQueue.Dequeue();
                if (job != null)
                {
                    StartJob(job.JobThread, job.Name, job.Message, job.ShowCancelButton);
                }
            }
        }

        /// <summary>
        /// The "Done" state is replaced at once by CleanupJob's empty update. A caller wanting it
        /// visible calls ShowJobFinished, Pause and CleanupJob in turn, as the fix routine does.
        /// </summary>
        public static void FinishJob()
        {
            ShowJobFinished();
            CleanupJob();
        }
    }
    /// <summary>
    /// Holds the StartJob arguments for a job waiting in the queue.
    /// </summary>
    internal class QueuedBackgroundJob
    {
        public string Name;

        public string Message;

        public bool ShowCancelButton;

        public ThreadStart JobThread;
    }
}
