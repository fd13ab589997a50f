using System;

namespace SmartSDR
{
    /// <summary>
    /// Exception raised when an invalid state is encountered
    /// </summary>
    public class InvalidStateException : Exception
    {
        /// <summary>
        /// InvalidStateException constructor.
        /// </summary>
        /// <param name="message">The exception message</param>
        public InvalidStateException(string message)
            : base(message)
        {
            
        }
    }
}
