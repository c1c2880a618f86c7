namespace ZeusApi
{
	public class Device
	{
		public Device()
		{
		}

		/// <summary>
		/// Any device type string other than "spectragnss" becomes DataCollector, so unknown types are
		/// never rejected. Password is not copied and stays null.
		/// </summary>
		internal Device(ZeusApi.LANTALIA.Device lantaliaDevice)
		{
			Type = lantaliaDevice.DeviceType == "spectragnss" ? DeviceType.GnssReceiver : DeviceType.DataCollector;
			Description = lantaliaDevice.Description;
			SerialNumber = lantaliaDevice.SerialNumber;
			ShortName = lantaliaDevice.ShortName;
			DeviceId = lantaliaDevice.DeviceId;
			OrganizationId = lantaliaDevice.OrgId;
			OrgShortName = lantaliaDevice.OrgName;
			LastLoginTime = lantaliaDevice.LastLoginTime;
		}

		public DeviceType Type { get; set; }
		public string Description { get; set; }
		public string SerialNumber { get; set; }
		public string ShortName { get; set; }
		public string Password { get; set; }
		public string DeviceId { get; set; }
		public string OrganizationId { get; set; }
		/// <summary>
		/// These two are only set from the LANTALIA device, so a Device built with the public
		/// constructor leaves them unset.
		/// </summary>
		public string OrgShortName { get; private set; }
		public System.DateTime? LastLoginTime { get; private set; }
	}
}
