/*
 * Routes unhandled exceptions to one registered callback, then calls Base.Utils.Exit. Init stores
 * the optional hooks and the required handler, and a second Init throws. It then gives the hooks a
 * callback and subscribes to the AppDomain's UnhandledException event. Both routes meet in
 * GenericExceptionHandler, which wraps the exception in an ExceptionInfo, calls the handler, logs
 * anything the handler throws, and calls Exit(6).
 */
using System;
using System.Threading;

using Base;

namespace Eldelin.Exceptions
{
    public delegate void UnhandledExceptionEventDelegate(ExceptionInfo info);

    public static class UnhandledExceptionManager
    {
        static int _selfdestructcounter = 5;
        static IUnhandledExceptionManagerHooks _hooks;

        public static IUnhandledExceptionManagerHooks Hooks
        {
            get { return _hooks; }
        }

        /// <summary>
        /// Holds the single handler; a non-null value marks Init as already done.
        /// </summary>
        private static event UnhandledExceptionEventDelegate _handler;

        public static void Init(IUnhandledExceptionManagerHooks hooks, UnhandledExceptionEventDelegate handler)
        {
            if (handler == null)
                throw new ArgumentNullException("handler");

            if (_handler != null)
                throw new InvalidOperationException("already initialized");

            _hooks = hooks;
            _handler = handler;

            ExceptionUtils.GetParentAssembly();

            if (_hooks != null)
            {
                // Hooks get a callback into the same path used for AppDomain exceptions.
                _hooks.AddHandlerHook(x => GenericExceptionHandler(x));
            }

            // Removing before adding keeps at most one subscription of this handler.
            AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
        }

        /// <summary>
        /// Each call atomically decrements the shared counter, which starts at 5. The call that
        /// takes it from 1 to 0, the fifth, calls Exit(7) before doing anything else.
        /// </summary>
        static void GenericExceptionHandler(Exception objException)
        {
            // if we get it from more than one exception source, just leave. :)
            if (Interlocked.Decrement(ref _selfdestructcounter) <= 0)
                Base.Utils.Exit(7);

            // Exceptions from the handler are logged rather than rethrown, so Exit(6) is still
            // reached.
            try
            {
                _handler(new ExceptionInfo(objException, null));
            }
            catch (Exception e)
            {
                Log.WriteError("** BAD **: Exception inside UnhandledException handler:\n" + e.ToString());
            }

            Base.Utils.Exit(6);
        }

        /// <summary>
        /// The event delivers the exception as object, so it is cast before handling.
        /// </summary>
        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            GenericExceptionHandler((Exception)args.ExceptionObject);
        }
    }
}
