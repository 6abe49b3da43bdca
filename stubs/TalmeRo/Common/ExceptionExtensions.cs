// Stand-in for the maker's framework (TalmeRo.Common): tells the exceptions no handler may swallow.
using System;
using System.Threading;

namespace TalmeRo.Common
{
    public static class ExceptionExtensions
    {
        public static bool IsCriticalException(this Exception exception)
        {
            return exception is OutOfMemoryException
                || exception is StackOverflowException
                || exception is ThreadAbortException
                || exception is AccessViolationException
                || exception is AppDomainUnloadedException
                || exception is BadImageFormatException
                || exception is InvalidProgramException;
        }
    }
}
