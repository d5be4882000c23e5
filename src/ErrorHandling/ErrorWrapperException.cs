/*
 * Carries an ErrorModel.Error inside an exception, readable through GetCause; each constructor
 * records a trace checkpoint, then stores the cause via SetCause.
 */
using System;
using System.Runtime.CompilerServices;
using ErrorModel = _IXDEZA;

namespace ErrorHandling
{
    internal class ErrorWrapperException : Exception
    {
        private ErrorModel.Error cause;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ErrorModel.Error GetCause()
        {
            return cause;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCause(ErrorModel.Error e)
        {
            this.cause = e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ErrorWrapperException(ErrorModel.Error e) : base()
        {
            Diagnostics.TraceHelper.Checkpoint();

            this.SetCause(e);
        }

        /// <summary>
        /// Only this overload copies the error's message, so a null error throws before the body
        /// runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ErrorWrapperException(ErrorModel.Error e, System.Exception o) : base(e.Message, o)
        {
            Diagnostics.TraceHelper.Checkpoint();

            this.SetCause(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ErrorWrapperException(int e) : base()
        {
            Diagnostics.TraceHelper.Checkpoint();

            // The base message stays the default; the int becomes an error through GetError.
            this.SetCause(ErrorModel.Error.GetError(e));
        }
    }
}
