/*
 * Extension methods on ZeusClient that call the central web service over HTTP and turn its JSON
 * replies into objects. The activity query is the only GET. It needs the user logged in with a
 * filespace chosen, and it uses a client built by GetCentralHttpClient. The warranty, version and
 * device calls each POST a JSON body to an absolute URL with a fresh HttpClient. All calls except
 * the version lookup send the client's AuthorizationTicket. A 401 reply becomes
 * ZeusApiUnauthorizedException only in the activity and warranty calls; other failing status codes
 * throw from EnsureSuccessStatusCode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ZeusApi
{
	public static class CentralExtensions
	{
		/// <summary>
		/// Reply of the latest-version lookup; properties missing from the JSON keep their default
		/// values.
		/// </summary>
		public class VersionInfo
		{
			public string Version { get; set; }
			public bool Required { get; set; }
			public string DownloadPageUrl { get; set; }
		}

		public enum DeviceStatus
		{
			Unknown,
			Registered,
			Available,
			NameInUse,
			SerialNumberInUse
		}

		/// <summary>
		/// Shared reply type of the device lookup and device registration calls.
		/// </summary>
		public class DeviceInfo
		{
			public DeviceStatus Status { get; set; }
			public string SerialNumber { get; set; }
			public string Name { get; set; }
		}

		/// <summary>
		/// The caller owns the returned client and must dispose it. BaseAddress ends with "/api/",
		/// so a relative path such as "activity" resolves to CentralUrl + "/api/activity"; without
		/// the trailing slash the last segment would be replaced. The handler unpacks GZip replies.
		/// </summary>
		public static HttpClient GetCentralHttpClient(this ZeusClient client)
		{
			var clientHandler = new HttpClientHandler
			{
				AutomaticDecompression = DecompressionMethods.GZip
			};
			var httpClient = new HttpClient(clientHandler);
			httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

			var uri = new Uri(client.CentralUrl + "/api/");
			httpClient.BaseAddress = uri;

			return httpClient;
		}
		/// <summary>
		/// Returns one page of activity between the two dates, and offset and limit page through
		/// the results, 100 entries by default. Login is checked first, then a missing or blank
		/// FilespaceId is rejected before any request is sent.
		/// </summary>
		public static async Task<IEnumerable<CloudActivity>> GetActivityAsync(this ZeusClient client, DateTime fromDate, DateTime toDate,
			int offset = 0, int limit = 100)
		{
			client.EnsureLoggedIn();
			if (string.IsNullOrWhiteSpace(client.FilespaceId))
				throw new ZeusApiUnauthorizedException();

			try
			{
				using (var httpClient = client.GetCentralHttpClient())
				{
					var url = "activity";
					url += $"?ticket={client.AuthorizationTicket}";
					url += $"&filespaceid={client.FilespaceId}";
					// The invariant culture keeps the field order, separators and AM/PM marker the
					// same on every machine; month, day and hour have no leading zeros and the
					// hour uses a 12-hour clock.
					url += $"&fromdate={fromDate.ToString("M/d/yyyy h:m:s.fff tt", CultureInfo.InvariantCulture)}";
					url += $"&todate={toDate.ToString("M/d/yyyy h:m:s.fff tt", CultureInfo.InvariantCulture)}";
					url += $"&offset={offset}";
					url += $"&limit={limit}";
					// The date format puts spaces before the time and the AM/PM marker, and
					// escaping turns them into %20 before the request is sent.
					url = Uri.EscapeUriString(url);
					var response = await httpClient.GetAsync(url);

					// Checked before EnsureSuccessStatusCode so a 401 surfaces as the unauthorized
					// exception rather than a generic HttpRequestException.
					if (response.StatusCode == HttpStatusCode.Unauthorized)
						throw new ZeusApiUnauthorizedException();

					response.EnsureSuccessStatusCode();

					string responseContent = await response.Content.ReadAsStringAsync();
					// A JSON null body yields null rather than an empty sequence.
					return JsonConvert.DeserializeObject<IEnumerable<CloudActivity>>(responseContent);
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Builds its own HttpClient, so this request has no GZip decompression and no Accept
		/// header.
		/// </summary>
		public static async Task<bool> HasValidWarrantyAsync(this ZeusClient client)
		{
			using (var httpClient = new HttpClient())
			{
				var url = client.CentralUrl + "/api/devices/status/";
				var content = new StringContent(JsonConvert.SerializeObject(new
				{
					ticket = client.AuthorizationTicket
				}), Encoding.UTF8, "application/json");
				var response = await httpClient.PostAsync(url, content);

				if (response.StatusCode == HttpStatusCode.Unauthorized)
					throw new ZeusApiUnauthorizedException();

				response.EnsureSuccessStatusCode();

				string responseContent = await response.Content.ReadAsStringAsync();
				// The body must be a JSON string literal; only the exact value "OK" gives true,
				// and any other string or a null body gives false.
				string warrantyStatus = JsonConvert.DeserializeObject<string>(responseContent);
				return warrantyStatus == "OK";
			}
		}

		public static async Task<VersionInfo> GetLatestVersionInfo(this ZeusClient client, string application)
		{
			using (var httpClient = new HttpClient())
			{
				var url = client.CentralUrl + "/api/install/latest/";
				var content = new StringContent(JsonConvert.SerializeObject(new
				{
					application
				}), Encoding.UTF8, "application/json");
				var response = await httpClient.PostAsync(url, content);

				// A 401 is not singled out here, so it throws as an HttpRequestException like any
				// other failing status.
				response.EnsureSuccessStatusCode();

				string responseContent = await response.Content.ReadAsStringAsync();
				var versionInfo = JsonConvert.DeserializeObject<VersionInfo>(responseContent);
				return versionInfo;
			}
		}

		/// <summary>
		/// Sends the serial number and ticket as a JSON body; a 401 is not mapped to the
		/// unauthorized exception.
		/// </summary>
		public static async Task<DeviceInfo> GetDeviceInfoAsync(this ZeusClient client, string serialNumber)
		{
			using (var httpClient = new HttpClient())
			{
				var url = client.CentralUrl + "/api/devices/info/";
				var content = new StringContent(JsonConvert.SerializeObject(new
				{
					serialNumber = serialNumber,
					ticket = client.AuthorizationTicket
				}), Encoding.UTF8, "application/json");
				var response = await httpClient.PostAsync(url, content);

				response.EnsureSuccessStatusCode();

				string responseContent = await response.Content.ReadAsStringAsync();
				return JsonConvert.DeserializeObject<DeviceInfo>(responseContent);
			}
		}

		/// <summary>
		/// Sends the same fields as the lookup plus name, description and device type, and parses
		/// the reply into the same DeviceInfo shape.
		/// </summary>
		public static async Task<DeviceInfo> RegisterDeviceAsync(this ZeusClient client, string serialNumber, string name, string description, DeviceType deviceType)
		{
			using (var httpClient = new HttpClient())
			{
				var url = client.CentralUrl + "/api/devices/register/";
				var content = new StringContent(JsonConvert.SerializeObject(new
				{
					serialNumber = serialNumber,
					name = name,
					description = description,
					type = deviceType,
					ticket = client.AuthorizationTicket
				}), Encoding.UTF8, "application/json");
				var response = await httpClient.PostAsync(url, content);

				response.EnsureSuccessStatusCode();

				string responseContent = await response.Content.ReadAsStringAsync();
				return JsonConvert.DeserializeObject<DeviceInfo>(responseContent);
			}
		}
	}
}
