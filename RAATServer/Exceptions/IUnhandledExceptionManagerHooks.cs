/*
 * Two hooks: one registers an exception handler, one captures a screenshot as bytes.
 */
using System;

namespace Eldelin.Exceptions
{
    public interface IUnhandledExceptionManagerHooks
    {
        void AddHandlerHook(Callback<Exception> handler);

        byte[] TakeScreenshot();
    }
}
