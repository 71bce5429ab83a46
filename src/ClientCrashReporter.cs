/*
 * Captures Unity log messages and uploads them as crash reports. Awake subscribes
 * OnLogMessageReceived to Application.logMessageReceived. That handler filters and rate-limits
 * messages, gathers extra stack traces for errors, and passes each kept message to
 * EnqueueClientErrorRecord. That method stamps it with build and session data and appends it to
 * MessageQueue. One DoSend coroutine at a time drains the queue, POSTing each record as a form
 * body to the host plus /ClientError/. The host, environment and username setters only change what
 * later records and later send runs use.
 */
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace BrisaTec.Ccg
{
	public class ClientCrashReporter : GlobalSingleton<ClientCrashReporter>
	{
		/// <summary>
		/// Upper bound on pending records; once reached, new records are discarded until DoSend
		/// removes some.
		/// </summary>
		private const int MessageQueueMax = 1000;
		/// <summary>
		/// Caps apply for the life of this instance, since the counters are never reset here.
		/// Errors and exceptions share the limit of 3; warnings have their own limit of 10.
		/// </summary>
		private const int ReportWarningLimit = 10;
		private const int ReportErrorLimit = 3;
		/// <summary>
		/// Any log message containing one of these substrings is dropped before it is counted, so
		/// it uses up no slot of the error or warning limit.
		/// </summary>
		private static readonly string[] MessageBlackList = new string[] { "Something in FMOD hasn't been implemented when it should be! contact support!" };
		/// <summary>
		/// Used first-in first-out: records are appended at the end and DoSend always takes index
		/// 0.
		/// </summary>
		private readonly List<ClientErrorRecord> MessageQueue = new List<ClientErrorRecord>();
		private string errorReportHost = "https://www.errorreports.example";
		private string username;
		private string environment;
		private int reportedErrorCount;
		private int reportedWarningCount;

		public void SetErrorReportHost(string value)
		{
			errorReportHost = value;
			if (!String.IsNullOrEmpty(errorReportHost))
			{
				if (!errorReportHost.Contains("://"))
				{
					errorReportHost = "https://" + errorReportHost;
				}

				if (errorReportHost.EndsWith("/"))
				{
					errorReportHost = errorReportHost.Substring(0, errorReportHost.Length - 1);
				}
			}
		}

		public void SetEnvironment(string value)
		{
			this.environment = value;
		}

		public void SetUsername(string value)
		{
			username = value;
		}

		#region GlobalSingleton Interface

		public static void Initialize()
		{
			GetOrCreateInstance();
		}

		/// <summary>
		/// The log listener is attached only when the base Awake succeeds, so a rejected instance
		/// never receives messages. OnDestroy detaches it again.
		/// </summary>
		public override bool Awake()
		{
			if (!base.Awake())
			{
				return false;
			}

			// Only add this listener once.
			Application.logMessageReceived += OnLogMessageReceived;

			return true;
		}

		public override void OnDestroy()
		{
			Application.logMessageReceived -= OnLogMessageReceived;

			base.OnDestroy();
		}

		#endregion

		#region LogMessage Handling

		private void OnLogMessageReceivedThreaded(string message, string stackTrace, LogType type)
		{
			// OnLogMessageReceivedThreaded support deprecated in favor of unity web request
		}

		/// <summary>
		/// Filters run in order: empty messages, this class's own "+ClientCrashReporter" lines,
		/// blacklisted text, then the per-type limits. Log and Assert types are never reported, and
		/// the whole body is wrapped so a failure here is logged rather than thrown.
		/// </summary>
		private void OnLogMessageReceived(string message, string stackTrace, LogType type)
		{
			try
			{
				if (String.IsNullOrEmpty(message) || message.StartsWith("+ClientCrashReporter"))
				{
					return;
				}
				
				foreach(string bad in MessageBlackList)
				{
					if(message.Contains(bad))
					{
						return;
					}
				}

				// A slot is counted here, before the editor and debug-build check in
				// EnqueueClientErrorRecord, so suppressed messages still use up the limit.
				if (type == LogType.Error || type == LogType.Exception)
				{
					if (reportedErrorCount >= ReportErrorLimit) return;
					reportedErrorCount += 1;
				} 
				else if (type == LogType.Warning)
				{
					if (reportedWarningCount >= ReportWarningLimit) return;
					reportedWarningCount += 1;
				}
				else
				{
					return;
				}

				string stackTraceEx = String.Empty;
				string stackTraceUnity = String.Empty;

				// Only errors and exceptions get the extra stack traces; warnings are enqueued
				// with empty strings for both.
				if (type == LogType.Error || type == LogType.Exception)
				{
					try
					{
						stackTraceEx = new System.Diagnostics.StackTrace().ToString();
					}
					catch (Exception ex)
					{
						XDebug.LogError("+ClientCrashReporter.OnLogMessageReceived - Failed System.Diagnostics.StackTrace {0}", ex);
					}

					try
					{
						stackTraceUnity = UnityEngine.StackTraceUtility.ExtractStackTrace();
					}
					catch (Exception ex)
					{
						XDebug.LogError("+ClientCrashReporter.OnLogMessageReceived - Failed UnityEngine.StackTraceUtility.ExtractStackTrace {0}", ex);
					}

					// When Unity's own trace has fewer than three newlines, the message and the
					// captured traces are also written to the local log.
					if (String.IsNullOrEmpty(stackTrace) || stackTrace.Count(ch => ch == '\n') < 3)
					{
						// XDebug.LogError output is useless (<3 lines)

						XDebug.Log("+ClientCrashReporter Message:{0} StackTraceEx:\n{1}\n{2}",
							message,
							stackTraceEx ?? "",
							stackTraceUnity ?? "");
					}
				}

				EnqueueClientErrorRecord(message, stackTrace, stackTraceEx, stackTraceUnity, type);
			}
			catch (Exception ex)
			{
				XDebug.LogError("+ClientCrashReporter.OnLogMessageReceived({0}, {1}, {2}) - Unhandled exception: {3}", message ?? "", stackTrace ?? "", type, ex);
			}
		}

		private void EnqueueClientErrorRecord(string message, string stackTraceArg, string stackTraceSys, string stackTraceUnity, LogType logType)
		{
			// Editor sessions and debug builds queue nothing and start no upload.
			if (UnityEngine.Application.isEditor || UnityEngine.Debug.isDebugBuild)
			{
				return; // suppress crash reports on local builds
			}

			ClientErrorRecord error = new ClientErrorRecord(
				DateTime.UtcNow,
				Constants.VersionString,
				Constants.Branch,
				Constants.Revision,
				this.environment,
				username,
				message,
				stackTraceArg,
				stackTraceSys,
				stackTraceUnity,
				logType.ToString());

			if (MessageQueue.Count < MessageQueueMax)
			{
				MessageQueue.Add(error);
			}

			// A running DoSend loops until the queue is empty, so it also picks up this record; a
			// new coroutine starts only when none is running.
			if (SendCoroutine == null)
			{
				this.SafeStartCoroutine(ref this.SendCoroutine, DoSend());
			}
		}

		#endregion

		#region Message Transmission

		private Coroutine SendCoroutine;
		private const string UrlPath = "/ClientError/";

		/// <summary>
		/// Sends one record per request and waits for each to finish before taking the next. The
		/// URI is built once per run, so a host change applies from the next run. On a network
		/// error the record is logged and dropped, not requeued. HTTP error status codes are logged
		/// like successes.
		/// </summary>
		private IEnumerator DoSend()
		{
			try
			{
				string uri = errorReportHost + UrlPath;

				while (MessageQueue.Count > 0)
				{
					ClientErrorRecord error = MessageQueue[0];
					MessageQueue.RemoveAt(0);

					StringBuilder sb = new StringBuilder();
					// The "o" format writes the timestamp as a round-trip ISO 8601 string.
					HttpUtil.AppendFormKeyValue(sb, "ClientTimestamp", error.ClientTimestamp.ToString("o"));
					HttpUtil.AppendFormKeyValue(sb, "Version", error.Version);
					HttpUtil.AppendFormKeyValue(sb, "Branch", error.Branch);
					HttpUtil.AppendFormKeyValue(sb, "Revision", error.Revision.ToString());
					HttpUtil.AppendFormKeyValue(sb, "Environment", error.Environment);
					HttpUtil.AppendFormKeyValue(sb, "Username", error.Username);
					HttpUtil.AppendFormKeyValue(sb, "LogType", error.LogType);
					HttpUtil.AppendFormKeyValue(sb, "Message", error.Message);
					HttpUtil.AppendFormKeyValue(sb, "StackTraceArg", error.StackTraceArg);
					HttpUtil.AppendFormKeyValue(sb, "StackTraceSys", error.StackTraceSys);
					HttpUtil.AppendFormKeyValue(sb, "StackTraceUnity", error.StackTraceUnity);

					UnityWebRequest webRequest = new UnityWebRequest(uri);
					webRequest.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(sb.ToString()));
					webRequest.uploadHandler.contentType = "application/x-www-form-urlencoded";
					webRequest.downloadHandler = new DownloadHandlerBuffer();
					webRequest.method = "POST";

					yield return webRequest.SendWebRequest();

					if (webRequest.isNetworkError)
					{
						XDebug.Log("+ClientCrashReporter - Failed to upload error: {0} to {1}", webRequest.error, uri);
						continue;
					}

					XDebug.Log("+ClientCrashReporter - Uploaded error StatusCode: {0}; response: {1}; error: {2}", webRequest.responseCode, webRequest.downloadHandler.text, error.Message);
				}
			}
			finally
			{
				// Clearing the handle when the loop ends lets the next enqueue start a fresh
				// coroutine.
				SendCoroutine = null;
			}
		}

		#endregion
	}
}
