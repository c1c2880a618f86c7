using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZeusApi
{
    /// <summary>
    /// Each call posts named form parameters to a service endpoint and maps the reply to Device
    /// records.
    /// </summary>
    public static class DeviceExtensions
    {
        public static async Task<Device> AddDeviceAsync(this ZeusClient client, Device Device)
        {
            // Registers with status "registered"; the device type maps GnssReceiver to
            // "spectragnss" and every other type to "spectra".
            var response = await client.LantaliaPostAsync<LANTALIA.SetDeviceResponse>("setdevice", new Dictionary<string, string> {
                    { "orgid", Device.OrganizationId },
                { "devicetype", Device.Type == DeviceType.GnssReceiver ? "spectragnss" : "spectra" },
                    { "description", Device.Description },
                    { "serialnumber", Device.SerialNumber },
                    { "shortname", Device.ShortName },
                    { "password", Device.Password },
                    { "status", "registered" }
                });

            // the original shapshot returned by this addNew is not accurated. it doesn't have the asset_tag couldn't be set yet
            // so we get the device again to get the most latest data
            return await client.GetDeviceAsync(response.DeviceId);
        }

        public static async Task<Device> UpdateDeviceAsync(this ZeusClient client, Device Device)
        {
            // Device and organization ids are always sent; the fields below go through
            // AddParameter, unlike AddDeviceAsync, which adds every field directly.
            var parameters = new Dictionary<string, string> {
                { "deviceid", Device.DeviceId },
                { "orgid", Device.OrganizationId }
            };

            parameters.AddParameter("description", Device.Description);
            parameters.AddParameter("serialnumber", Device.SerialNumber);
            parameters.AddParameter("shortname", Device.ShortName);
            parameters.AddParameter("password", Device.Password);
            parameters.AddParameter("devicetype", Device.Type == DeviceType.GnssReceiver ? "spectragnss" : "spectra");
            parameters.AddParameter("status", "registered");

            var response = await client.LantaliaPostAsync<LANTALIA.SetDeviceResponse>("setdevice", parameters);

            // the original shapshot returned by this addNew is not accurated. it doesn't have the asset_tag couldn't be set yet
            // so we get the device again to get the most latest data
            return await client.GetDeviceAsync(response.DeviceId);
        }
        /// <summary>
        /// Omits the deviceid parameter entirely when DeviceId is null rather than sending an empty
        /// value.
        /// </summary>
        public static async Task<Device> GetDeviceAsync(this ZeusClient client, string DeviceId)
        {
            var parameters = new Dictionary<string, string>();
            if (DeviceId != null)
                parameters.Add("deviceid", DeviceId);

            var response = await client.LantaliaPostAsync<LANTALIA.DeviceResponse>("getdevice", parameters);
            return new Device(response.Data);
        }

        /// <summary>
        /// The reply is awaited but not read, so any failure reaches the caller only as an
        /// exception from LantaliaPostAsync.
        /// </summary>
        public static async Task DeleteDeviceAsync(this ZeusClient client, string DeviceId)
        {
            var response = await client.LantaliaPostAsync<LANTALIA.DeviceResponse>("deletedevice", new Dictionary<string, string> {
                    { "deviceid", DeviceId }
                });
        }

        /// <summary>
        /// The returned sequence is lazy: a new Device is built from each reply entry on every
        /// enumeration.
        /// </summary>
        public static async Task<IEnumerable<Device>> GetDevicesAsync(this ZeusClient client,  string organizationId)
        {
            var response = await client.LantaliaPostAsync<LANTALIA.GetDevicesResponse>("getdevices", new Dictionary<string, string> {
                    { "orgid", organizationId }
                });
            return response.Devices.Select(d => new Device(d));
        }
    }
}
