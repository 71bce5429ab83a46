/*
 * Holds one error report sent by a client as an immutable value. The constructor copies all eleven
 * arguments into readonly fields, so a record cannot change once built. It carries the time on the
 * client, the build it came from, the user, the message, three stack traces and the log type.
 */
using System;

namespace BrisaTec.Ccg
{
    public class ClientErrorRecord
    {
        public readonly DateTime ClientTimestamp;
        public readonly string Version;
        public readonly string Branch;
        public readonly int Revision;
        public readonly string Environment;
        public readonly string Username;
        public readonly string Message;
        public readonly string StackTraceArg;
        public readonly string StackTraceSys;
        public readonly string StackTraceUnity;
        public readonly string LogType;

        /// <summary>
        /// Arguments are stored exactly as given and none is checked, so null strings stay null in
        /// the record.
        /// </summary>
        public ClientErrorRecord(DateTime clientTimestamp, string version, string branch, int revision, string environment, string username,
            string message, string stackTraceArg, string stackTraceSys, string stackTraceUnity, string logType)
        {
            ClientTimestamp = clientTimestamp;
            Version = version;
            Branch = branch;
            Revision = revision;
            Environment = environment;
            Username = username;
            Message = message;
            StackTraceArg = stackTraceArg;
            StackTraceSys = stackTraceSys;
            StackTraceUnity = stackTraceUnity;
            LogType = logType;
        }
    }
}
