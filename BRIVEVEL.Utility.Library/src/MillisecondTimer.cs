/*
 * Wraps a System.Threading.Timer that is created on the first Start and only rescheduled
 * afterwards, so Stop and Start can be repeated while Dispose ends it for good. Ticks run on
 * thread-pool threads, not on a UI thread.
 */
using System;
using System.Threading;
using BRIVEVEL.Utility.Library;

namespace BRIVEVEL.Utility.WinForm.Library
{
    /// <summary>
    /// 毫秒级计时器：Start后每隔Interval毫秒触发一次Tick，直到Stop；Tick中的异常记录日志后忽略
    /// </summary>
    public class MillisecondTimer : IDisposable
    {
        private Timer timer;

        private int interval = 1000;

        private bool disposed;

        public event EventHandler Tick;

        public bool IsRunning { get; private set; }

        public int Interval
        {
            get { return interval; }
            set
            {
                interval = value;
                if (IsRunning)
                {
                    // Rescheduling restarts the countdown, so the next tick comes one full new
                    // interval after the change.
                    timer.Change(value, value);
                }
            }
        }

        public void Start()
        {
            // a disposed timer stays stopped, also when a tick still running calls Start
            if (disposed) return;
            if (timer == null)
            {
                // The handler is read into a local so that an unsubscribe between the check and
                // the call cannot leave it null. Exceptions are logged so that one failing tick
                // does not stop later ones. A handler that runs longer than Interval can overlap
                // the next tick.
                timer = new Timer(state =>
                {
                    try
                    {
                        var tick = Tick;
                        if (tick != null) tick(this, EventArgs.Empty);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog("计时器执行异常:" + ex.Message);
                    }
                });
            }
            IsRunning = true;
            // The first tick comes after interval ms, then one every interval; an interval of 0
            // fires once at once without repeating, and negative values other than -1 throw.
            timer.Change(interval, interval);
        }

        public void Stop()
        {
            IsRunning = false;
            if (timer != null)
            {
                // The Timer object is kept so that Start can reuse it.
                timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            disposed = true;
            Stop();
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
    }
}
