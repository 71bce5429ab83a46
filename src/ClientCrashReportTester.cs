/*
 * Each public method triggers one kind of failure on demand: a thrown exception, a null
 * dereference, an error log, a warning log, or a Verify call given false.
 */
using BrisaTec;
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ClientCrashReportTester : MonoBehaviour
    {
        public void ThrowException()
        {
            throw new Exception("this is at test exception");
        }

        /// <summary>
        /// Calling ToString on a null object reference throws a NullReferenceException at run time.
        /// </summary>
        public void NullReference()
        {
            ((System.Object)null).ToString();
        }

        public void LogError()
        {
            XDebug.LogError("Test log error");
        }

        public void LogWarning()
        {
            XDebug.LogWarning("Test log warning");
        }

        public void VerifyFail()
        {
            XDebug.Verify(false, "Test verify fail");
        }
    }
}
