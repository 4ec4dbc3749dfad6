using System;
using System.Threading;

namespace Eldelin {
    public class CallingThread {
        public static readonly CallingThread Current = new CallingThread();

        /// <summary>
        /// Runs cb once after ms, on a timer's own thread rather than the calling one.
        /// </summary>
        public void
        AddOneShotTimer(int ms, Action cb)
        {
            new Thread(() => {
                Thread.Sleep(ms);
                cb();
            }) { IsBackground = true }.Start();
        }
    }
}
