// Stand-in for macOS's AppKit and the run-loop helpers around it. This machine has no AppKit and
// no CoreFoundation run loop: Init does nothing, the main-thread poster is only kept, and
// CFRunLoopRun blocks the main thread for the life of the process.
using System;
using System.Threading;

namespace AppKit
{
    public static class NSApplication
    {
        public static void Init()
        {
        }
    }
}

namespace OSXUtils
{
    public static class RunLoopHelper
    {
        public static bool ApplicationWillSpinMainRunLoop { get; set; }
    }

    public static class ApplicationHelper
    {
        static Action<Action> _poster;

        public static void InstallMainThreadPoster(Action<Action> poster)
        {
            _poster = poster;
        }
    }

    public static class CoreFoundation
    {
        public static void CFRunLoopRun()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
