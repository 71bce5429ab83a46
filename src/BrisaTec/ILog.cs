/*
 * A logging interface with format-and-arguments methods for each severity, plus Verify, whose
 * caller file and line the compiler fills in.
 */
using System.Runtime.CompilerServices;

namespace BrisaTec
{
    public interface ILog
    {
        void Log(string format, params object[] args);
        void LogWarning(string format, params object[] args);
        void LogError(string format, params object[] args);
        bool Verify(bool condition, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0);
    }
}
