/*
 * Sends warranty queries for a serial number to a web service and returns the JSON reply as
 * WarrantyInfo. The public methods build a relative path with MakeApi. PostAsync then serializes
 * the body, posts it to a base address built from ServerUrl and deserializes the reply. Each call
 * creates and disposes its own HttpClient.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SwerveApi
{
    public enum Application
    {
        SurveyPro,
        LayoutPro,
        LayoutProOffice
    }

    public class Client
    {
        public String ServerUrl { get; set; }

        private Client()
        {
            ServerUrl = "https://swerve.example/Service/";
        }

        public Client(String serverUrl)
        {
            ServerUrl = serverUrl;
        }

        /// <summary>
        /// Built with the private constructor, so it uses the default server URL; use the public
        /// constructor to target another server.
        /// </summary>
        private static readonly Client instance = new Client();

        public static Client Instance
        {
            get
            {
                return instance;
            }
        }

        private HttpClient GetHttpClient()
        {
            var handler = new HttpClientHandler();
            handler.AutomaticDecompression = DecompressionMethods.GZip;
            HttpClient client = new HttpClient(handler);
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            // ServerUrl is joined to "api/" by plain concatenation, so it needs a trailing slash
            // for paths from MakeApi to resolve beneath it.
            client.BaseAddress = new Uri(ServerUrl + "api/");
            return client;
        }

        private async Task<T> PostAsync<T>(string api, object body)
        {
            using (HttpClient httpClient = GetHttpClient())
            {
                try
                {
                    HttpContent content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await httpClient.PostAsync(api, content);
                    string resultString = await response.Content.ReadAsStringAsync();

                    // If the body is not valid JSON for T, the exception is swallowed and
                    // deserialized stays default(T), which is null for WarrantyInfo.
                    T deserialized = default(T);

                    try
                    {
                        deserialized = JsonConvert.DeserializeObject<T>(resultString);
                    }
                    catch (Exception) { }

                    // Checked only after the body is read, so a non-success status still throws
                    // even when the error body parsed.
                    response.EnsureSuccessStatusCode();

                    return deserialized;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// For example, "info", LayoutPro and serial "A1" give "warranty/info/2/A1/". Any other
        /// enum value throws ArgumentException before a request is made.
        /// </summary>
        private string MakeApi(string api, Application app, string serialNumber)
        {
            api = "warranty/" + api;
            switch (app)
            {
                case Application.SurveyPro:
                    api += "/1/";
                    break;
                case Application.LayoutPro:
                    api += "/2/";
                    break;
                case Application.LayoutProOffice:
                    api += "/3/";
                    break;
                default:
                    throw new ArgumentException("Unknown Application");
            }

            api += serialNumber + "/";

            return api;

        }


        public async Task<WarrantyInfo> GetWarrantyInfoAsync(Application app, string serialNumber)
        {
            string api = MakeApi("info", app, serialNumber);
            WarrantyInfo info = await PostAsync<WarrantyInfo>(api, "");
            return info;
        }

        public async Task<WarrantyInfo> VerifyWarrantyAsync(Application app, string serialNumber, string appVersion, string metacode)
        {
            string api = MakeApi("verify", app, serialNumber);
            // Serializes to a JSON object whose appVersion and metacode properties take their
            // names from the arguments.
            var payload = new { appVersion, metacode };
            WarrantyInfo info = await PostAsync<WarrantyInfo>(api, payload);
            return info;
        }

    }
}
