/*
 * Wraps another exception in its Exception property. Message and InnerException keep their
 * defaults.
 */
using System;

namespace Enterprise.Remoting.ClientServices
{
    public class OpenFileException : Exception
    {
        public OpenFileException(Exception exception) => this.Exception = exception;

        public Exception Exception { get; }
    }
}
