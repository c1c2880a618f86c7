/*
 * Looks up devices by serial number through the organization dashboard call, then fetches each
 * match's full record by its DeviceId, throwing ZeusApiNotFoundException when the response is null
 * or lists no devices.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZeusApi.LANTALIA;

namespace ZeusApi.Admin
{
	public static class AdminExtensions
	{
		public static async Task<IEnumerable<Device>> FindDevicesAsync(this ZeusClient client, string serialNumber)
		{
			var getDevicesResponse = await client.LantaliaPostAsync<GetDevicesResponse>(
				"getorganizationdashboard",
				new Dictionary<string, string>
				{
					{"devicedetails", "true"},
					{"query", serialNumber},
					{"fields", "serialnumber"},
				});

			if (getDevicesResponse == null || getDevicesResponse.Devices.Count() == 0)
			{
				throw new ZeusApiNotFoundException("Device not found.");
			}

			var devices = new List<Device>();
			foreach (var device in getDevicesResponse.Devices)
			{
				// Each request is awaited before the next starts, so lookups run one at a time in
				// dashboard order.
				devices.Add(await client.GetDeviceAsync(device.DeviceId));
			}
			return devices;
		}
	}
}
