/*
 * Hands out one shared IHttpAccess, creating the Unity coroutine-based implementation on the first
 * Get call and disposing it through Shutdown.
 */
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util
{
    public static class HttpAccessFactory
    {
        private static IHttpAccess Instance;

        public static IHttpAccess Get() 
        {
            if (Instance == null)
            {
                Instance = HttpAccessUnity.CreateInstance();
            }
            return Instance;
        }

        public static void Shutdown()
        {
            SafeDispose.Dispose(ref Instance);
        }
    }
}
