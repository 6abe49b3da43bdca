// Stand-in for the maker's framework (TalmeRo.Common): argument guards.
using System;

namespace TalmeRo.Common
{
    public static class Argument
    {
        public static void NotNull(object value, string parameterName)
        {
            if (value == null)
                throw new ArgumentNullException(parameterName);
        }
    }
}
