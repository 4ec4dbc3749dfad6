// Stand-in for the macOS wake notification: this machine has none, so DidWake is raised when the
// process is continued after a stop (SIGCONT), the nearest event it has.
using System;
using System.Threading;

using Mono.Unix;
using Mono.Unix.Native;

namespace Eldelin
{
    public class SystemNotification
    {
        public static readonly SystemNotification Instance = new SystemNotification();

        public event Action DidWake;

        SystemNotification()
        {
            var signal = new UnixSignal(Signum.SIGCONT);
            new Thread(() => {
                while (true) {
                    // WaitOne sees only signals that arrive while it waits, so one that came
                    // before is taken from IsSet.
                    if (!signal.IsSet)
                        signal.WaitOne();
                    signal.Reset();
                    var handler = DidWake;
                    if (handler != null)
                        handler();
                }
            }) { IsBackground = true }.Start();
        }
    }
}
