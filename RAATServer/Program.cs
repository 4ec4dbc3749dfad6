using System;
using System.IO;

using Eldelin.Exceptions;
using Eldelin.Support;

namespace Eldelin {
    static class Program {
        static void
        Main(string[] args)
        {
            // Stores each unhandled exception as a crash report, then the manager ends the process.
            UnhandledExceptionManager.Init(new UnhandledExceptionManagerHooks(), info => {
                var crashdir = Path.Combine(Base.Utils.GetLocalApplicationDataDirectory(), "Crashes");
                Directory.CreateDirectory(crashdir);
                ManagedCrash.LogCrash(crashdir, info);
            });

            RAATServerApp.Go(args);
        }
    }
}
