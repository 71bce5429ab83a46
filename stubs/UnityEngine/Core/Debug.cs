// Stand-in for UnityEngine.Debug, LogType and StackTraceUtility (Unity engine API): logs to the console with a level prefix and raises Application's log events.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public class Debug
    {
        private static readonly object s_Lock = new object();

        // This stand-in is a development player, or a release build when $UNITY_STANDIN_RELEASE is 1.
        public static bool isDebugBuild { get { return Environment.GetEnvironmentVariable("UNITY_STANDIN_RELEASE") != "1"; } }

        public static bool developerConsoleVisible { get; set; }

        public static void Log(object message) { Write(LogType.Log, ToText(message)); }
        /// <summary>
        /// The context object is ignored in this stub, and in every other overload that takes one;
        /// Unity attaches it to the log entry so the Editor can highlight that object.
        /// </summary>
        public static void Log(object message, Object context) { Write(LogType.Log, ToText(message)); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, Format(format, args)); }
        public static void LogFormat(Object context, string format, params object[] args) { Write(LogType.Log, Format(format, args)); }

        public static void LogWarning(object message) { Write(LogType.Warning, ToText(message)); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, ToText(message)); }
        public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, Format(format, args)); }
        public static void LogWarningFormat(Object context, string format, params object[] args) { Write(LogType.Warning, Format(format, args)); }

        public static void LogError(object message) { Write(LogType.Error, ToText(message)); }
        public static void LogError(object message, Object context) { Write(LogType.Error, ToText(message)); }
        public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, Format(format, args)); }
        public static void LogErrorFormat(Object context, string format, params object[] args) { Write(LogType.Error, Format(format, args)); }

        public static void LogAssertion(object message) { Write(LogType.Assert, ToText(message)); }
        public static void LogAssertion(object message, Object context) { Write(LogType.Assert, ToText(message)); }
        public static void LogAssertionFormat(string format, params object[] args) { Write(LogType.Assert, Format(format, args)); }

        public static void LogException(Exception exception) { LogException(exception, null); }

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null)
            {
                Write(LogType.Exception, "Exception: null");
                return;
            }
            WriteWithTrace(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.ToString());
        }

        /// <summary>
        /// This stub evaluates the assertion in every build. Unity marks Debug.Assert as
        /// conditional on UNITY_ASSERTIONS, so the compiler removes these calls from
        /// non-development builds.
        /// </summary>
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, Object context) { Assert(condition); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, ToText(message)); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message); }
        public static void Assert(bool condition, object message, Object context) { Assert(condition, message); }
        public static void AssertFormat(bool condition, string format, params object[] args) { if (!condition) Write(LogType.Assert, Format(format, args)); }

        /// <summary>
        /// Does nothing in this stub, whereas Unity's Debug.Break pauses the Editor.
        /// </summary>
        public static void Break() { }
        public static void DebugBreak() { }

        // Nothing is drawn.
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }

        private static string ToText(object message)
        {
            return message == null ? "Null" : message.ToString();
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        private static void Write(LogType type, string message)
        {
            WriteWithTrace(type, message, null);
        }

        private static void WriteWithTrace(LogType type, string message, string trace)
        {
            lock (s_Lock)
            {
                var writer = type == LogType.Log ? Console.Out : Console.Error;
                writer.WriteLine("[" + Prefix(type) + "] " + message);
                if (type == LogType.Exception && trace != null)
                    writer.WriteLine(trace);
            }
            if (Application.HasLogListeners)
            {
                if (trace == null)
                    trace = StackTraceUtility.ExtractStackTrace(3);
                Application.CallLogCallback(message, trace, type);
            }
        }

        private static string Prefix(LogType type)
        {
            switch (type)
            {
                case LogType.Error: return "Error";
                case LogType.Assert: return "Assert";
                case LogType.Warning: return "Warning";
                case LogType.Exception: return "Exception";
                default: return "Log";
            }
        }
    }

    public class StackTraceUtility
    {
        public static string ExtractStackTrace()
        {
            return ExtractStackTrace(2);
        }

        internal static string ExtractStackTrace(int skipFrames)
        {
            return new StackTrace(skipFrames, true).ToString();
        }

        public static string ExtractStringFromException(object exception)
        {
            Exception e = exception as Exception;
            return e == null ? "" : e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace;
        }
    }
}
