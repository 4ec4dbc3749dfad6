/*
 * Supplies hooks that do nothing: AddHandlerHook ignores its callback and TakeScreenshot returns
 * null.
 */
using System;
using Eldelin.Exceptions;
using Eldelin.Support;

namespace Eldelin.Support
{
    public class UnhandledExceptionManagerHooks : IUnhandledExceptionManagerHooks
    {
        public void AddHandlerHook(Callback<Exception> handler)
        {
        }

        public Byte[] TakeScreenshot()
        {
            return null;
        }
    }
}
