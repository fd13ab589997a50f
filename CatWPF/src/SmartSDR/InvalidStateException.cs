/*
 * Exception subclass whose one constructor passes its message to Exception.
 */
using System;

namespace SmartSDR
{
    public class InvalidStateException : Exception
    {
        public InvalidStateException(string message)
            : base(message)
        { }
    }
}
