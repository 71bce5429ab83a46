/*
 * Describes the server's maintenance state. A fixed standalone instance reports the game as
 * available. LastServerInstance holds the latest server status and raises InstanceChanged only
 * when a different reference is assigned, passing the new value, which may be null, as the sender.
 */
using System;
using System.ComponentModel;

namespace BrisaTec.Ccg
{
	public class MaintenanceModeStatus
	{
		public static readonly MaintenanceModeStatus StandaloneInstance = new MaintenanceModeStatus
		{
			IsGameAvailable = true
		};

		private static MaintenanceModeStatus lastServerInstance;

		public bool IsGameAvailable;

		/// <summary>
		/// OmitIfDefault marks each optional field below to be left out when it holds its default
		/// value.
		/// </summary>
		[OmitIfDefault]
		public string Status;

		[OmitIfDefault]
		public bool IsStatusLocalizedKey;

		[OmitIfDefault]
		public string LoginAlert;

		[OmitIfDefault]
		public bool IsLoginAlertLocalized;

		[OmitIfDefault]
		public DateTime EndTime;

		[OmitIfDefault]
		public DateTime FullReleaseTimeAndroid;

		[OmitIfDefault]
		public DateTime FullReleaseTimeiOS;

		public static event EventHandler<PropertyChangedEventArgs> InstanceChanged;

		public static MaintenanceModeStatus LastServerInstance
		{
			get
			{
				return lastServerInstance;
			}
			set
			{
				if (lastServerInstance != value)
				{
					lastServerInstance = value;
					MaintenanceModeStatus.InstanceChanged?.Invoke(value, new PropertyChangedEventArgs("LastServerInstance"));
				}
			}
		}
	}
}
