// Stand-in for the Unity namespaces src imports without using a type from them (UnityEngine.Assertions, UnityEngine.Profiling, UnityEngine.Analytics).
namespace UnityEngine.Assertions
{
    public static class Assert
    {
        public static bool raiseExceptions = true;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled { get; set; }
    }
}

namespace UnityEngine.Analytics
{
    public static class Analytics
    {
        public static bool enabled { get; set; }
    }
}
