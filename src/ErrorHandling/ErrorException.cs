/*
 * Wraps an ErrorModel.Error in an exception, given directly or looked up from an integer code;
 * each constructor calls the trace checkpoint before storing the error.
 */
using System;
using System.Drawing.Printing;
using ErrorModel = _IXDEZA;

namespace ErrorHandling
{
    class ErrorException : Exception
    {
        private ErrorModel.Error innerError;
        public ErrorModel.Error GetInnerError() => innerError;
        public void SetInnerError(ErrorModel.Error e) => innerError = e;

        public ErrorException(ErrorModel.Error e) {
            TraceFault();
            SetInnerError(e);
        }

        public ErrorException(int e) {
            TraceFault();
            // The lookup result comes back as object and is cast back here; a result that is not
            // an ErrorModel.Error throws InvalidCastException.
            SetInnerError((ErrorModel.Error)ToErrorObject(e));
        }

        internal static void TraceFault() => Diagnostics.TraceHelper.Checkpoint();
        internal static object ToErrorObject(int code) => ErrorModel.Error.GetError(code);
    }
}
