using BrisaTec;
using BrisaTec.Util;
using System.Collections.Generic;

namespace BrisaTec.Ccg 
{
	/// <summary>
	/// Sends a ping every 5 s, tracks a 30-sample latency average, and drops the connection when
	/// the oldest unanswered ping is older than 15 s.
	/// </summary>
	public class Ping
	{
		private const long PingInterval = 5000; // 5 sec, time between ping messages
		private const int PingHistory = 30; // 30 pings * 5 seconds = a history/sample of 2.5 min
		private const long PingReportInterval = 60000; // 60 sec, time between latest average ping logs
		private const long DisconnectThreshold = 15000; // 15 sec, any ping request delayed longer than this will trigger a disconnect

		private List<long> sent = new List<long>(); // times of ping messages sent by client waiting for response
		private List<int> movingAverage = new List<int>(); // list of recent pings ms from server response
		private float movingAverageSum = 0f; // sum of the list above
		private long lastSent; // time of last ping message sent regardless of response
		private long lastReceived; // time of last ping response
		private long lastReport; // time of last report log of average ping on movingAverage list
		private long dropCount = 0; // drops session count from last report

		public long LastReceivedPingResponse
		{
			get { return lastReceived; }
		}

		/// <summary>
		/// Forgets outstanding pings and zeroes lastSent so the next Update sends a ping
		/// immediately.
		/// </summary>
		public void Reset()
		{
			sent.Clear();
			lastSent = 0;
		}

		public void Update()
		{
			if (ClientController.Instance.IsStandAlone || !ClientController.Instance.IsLoggedIn || ClientController.Instance.IsReconnecting)
			{
				return;
			}

			long current = XTime.Milliseconds;

			// Only the oldest outstanding ping is checked; being oldest, it is the first to pass
			// the threshold.
			if (sent.Count > 0 && current - sent[0] > DisconnectThreshold)
			{
				XDebug.LogWarning(string.Format("Ping response delay exceeded threshold. Sent:{0}; Now:{1}; Dropping connection to allow reconnect...", sent[0], current));
				Reset();
				dropCount++;
				ClientController.Instance.DropConnection();
				return;
			}

			if ((current - lastSent) > PingInterval)
			{
				lastSent = current;
				sent.Add(current);
				ClientController.Instance.SendUnreliable(new PingMessage_ClFe(current));
			}
		}

		public bool Receive(PingMessage_FeCl message)
		{
			if (!XDebug.Verify(message != null))
			{
				return false;
			}

			long current = XTime.Milliseconds;
			// Updated even for unmatched responses, so this records any reply from the server.
			lastReceived = current;

			// Responses must arrive in send order; one that doesn't match the oldest outstanding
			// time is rejected without consuming anything.
			if (sent.Count <= 0 || message.Time != sent[0])
			{
				XDebug.LogWarning("Received unmatched ping message with time delta:{0}ms", current - message.Time);
				return false;
			}

			int latest = (int)(current - sent[0]);
			sent.RemoveAt(0);

			// Trims to 29 entries before adding, keeping the window at 30; e.g. 30 samples summing
			// 1500 report an average of 50 ms.
			while (movingAverage.Count >= PingHistory)
			{
				movingAverageSum -= movingAverage[0];
				movingAverage.RemoveAt(0);
			}

			movingAverage.Add(latest);
			movingAverageSum += latest;

			// No average is reported until the window is full, at least 30 received pings, about
			// 2.5 minutes.
			if ((current - lastReport) > PingReportInterval && movingAverage.Count >= PingHistory)
			{
				float average = movingAverageSum / movingAverage.Count;
				ClientController.LogToServer(LogLevel.Info, string.Format("Average Ping={0}", (int)average));
				if (dropCount > 0)
				{
					ClientController.LogToServer(LogLevel.Info, string.Format("Connections dropped by client:{0}", dropCount));
					dropCount = 0;
				}
				lastReport = current;
			}

			return true;
		}
	}
}
