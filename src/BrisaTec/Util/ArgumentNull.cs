/*
 * Throws ArgumentNullException naming paramName when the argument is null; otherwise does nothing.
 */
using System;

namespace BrisaTec.Util
{
    public static class ArgumentNull
    {
        public static void ThrowIf(object argument, string paramName)
        {
            if (argument == null)
                throw new ArgumentNullException(paramName);
        }
    }
}
