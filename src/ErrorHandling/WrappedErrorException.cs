/*
 * Wraps an _IXDEZA.Error inside an exception so it can be thrown and read back later through
 * GetWrappedError. Each constructor stores the error through SetWrappedError.
 */
using System;
using System.Runtime.CompilerServices;
using _IXDEZA;

namespace ErrorHandling
{
    internal class WrappedErrorException : Exception
    {
        private _IXDEZA.Error wrappedError;

        [MethodImpl(MethodImplOptions.NoInlining), SpecialName]
        public _IXDEZA.Error GetWrappedError()
        {
            return this.wrappedError;
        }

        [MethodImpl(MethodImplOptions.NoInlining), SpecialName]
        public void SetWrappedError(_IXDEZA.Error e)
        {
            this.wrappedError = e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WrappedErrorException(_IXDEZA.Error e)
        {
            this.SetWrappedError(e);
        }

        /// <summary>
        /// Only this constructor passes a message and an inner exception to the base Exception, so
        /// e must be non-null. The other two constructors keep the default base message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WrappedErrorException(_IXDEZA.Error e, Exception o)
            : base(e.Message, o)
        {
            this.SetWrappedError(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WrappedErrorException(int e)
        {
            // The integer is first resolved into an error by GetError, and whatever that returns
            // is stored.
            this.SetWrappedError(_IXDEZA.Error.GetError(e));
        }
    }
}
