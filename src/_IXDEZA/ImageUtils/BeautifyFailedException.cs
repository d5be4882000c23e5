/*
 * Carries an Error as an exception, given directly or resolved from an integer code.
 */
using System;

namespace _IXDEZA.ImageUtils {
    class BeautifyFailedException : Exception
    {
        public Error Error { get; set; }

        public BeautifyFailedException(Error error) {
            this.Error = error;
        }

        /// <summary>
        /// Converts the numeric code through Error.GetError before storing it.
        /// </summary>
        public BeautifyFailedException(int errorCode) {
            this.Error = Error.GetError(errorCode);
        }
    }
}
