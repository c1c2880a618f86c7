/*
 * Wraps the HTTP API under ServerUrl/lantalia/ for one client session: LoginAsync or ReLoginAsync
 * stores a ticket and a filespace id, and GetHttpClient attaches that ticket as a cookie to every
 * client it builds. Requests go through LantaliaPostAsync for form posts with JSON replies, or
 * LantaliaGetStreamAsync for downloads copied into a caller's stream. Both pass replies to
 * EnsureApiSuccess, which maps the server's ErrorId to typed exceptions, and both retry only
 * rate-limit failures, waiting longer before each retry. NewBodyContent adds the client type
 * chosen at login or by SetAuthentication to every form body. Helpers split cloud paths and
 * convert times to and from the server's UTC form.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Handlers;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;
using ZeusApi.LANTALIA;

namespace ZeusApi
{
    public class ZeusClient
    {
        /// <summary>
        /// Set by LoginAsync, ReLoginAsync and SetAuthentication, and cleared by
        /// ClearAuthentication and LogoutAsync; EnsureLoggedIn and the cookie in GetHttpClient both
        /// read it.
        /// </summary>
        public string AuthorizationTicket { get; private set; }
        /// <summary>
        /// Left unchanged by a login that finds no filespace whose ShortName is "sync".
        /// </summary>
        public string FilespaceId { get; private set; }
        public string ServerUrl { get; set; }
        public string CentralUrl { get; set; } // for registration services
		/// <summary>
		/// Filled by SetClientTypeString or SetAuthentication and sent as the "clienttype" form
		/// field on every post.
		/// </summary>
		private string ClientTypeString { get; set; }

		public ZeusClient()
        {
            // ServerUrl has no trailing slash because GetHttpClient appends "/lantalia/" itself.
            ServerUrl = "https://www.sync-host.example";
            CentralUrl = "https://registration.example";
        }

        /// <summary>
        /// Override the ServerUrl, for local testing mostly
        /// </summary>
        /// <param name="serverUrl"></param>
        public ZeusClient(string serverUrl)
        {
            ServerUrl = serverUrl;
        }

		/// <summary>
		/// Maps the enum to the string the server receives; any enum value not listed here falls to
		/// the default branch.
		/// </summary>
		void SetClientTypeString(ClientType clientType)
		{
			switch(clientType)
			{
				case ClientType.Sync:
					ClientTypeString = "spcsync-pc";
					break;
				case ClientType.SyncMobile:
					ClientTypeString = "spcsync-mobile";
					break;
				case ClientType.SyncTablet:
					ClientTypeString = "spsync-tablet";
					break;
				case ClientType.Web:
					ClientTypeString = "spc-web";
					break;
				case ClientType.iOS:
					ClientTypeString = "spc-ios";
					break;
				case ClientType.Android:
					ClientTypeString = "spc-android";
					break;
				default:
					ClientTypeString = "spc-unknown";
					break;
			}
		}

        /// <summary>
        /// Get an HttpClient suitable for talking to the server, and possibly handling progress events.
        /// </summary>
        /// <param name="receiveProgress"></param>
        /// <param name="sendProgress"></param>
        /// <returns></returns>
        public HttpClient GetHttpClient(EventHandler<HttpProgressEventArgs> receiveProgress = null, EventHandler<HttpProgressEventArgs> sendProgress = null)
        {
			// A new handler and cookie container are built for each call, so clients share no
			// cookies or connections, and the caller owns and disposes the returned client.
			var httpHandler = new HttpClientHandler() { AutomaticDecompression = DecompressionMethods.GZip };

			var progressHandler = new ProgressMessageHandler();

            if (receiveProgress != null)
            {
				progressHandler.HttpReceiveProgress += receiveProgress;
            }

			if (sendProgress != null)
			{
				progressHandler.HttpSendProgress += sendProgress;
			}

			// The progress handler wraps the HttpClientHandler, so progress events fire for every
			// request this client sends.
			var httpClient = HttpClientFactory.Create(httpHandler, progressHandler);

			// Replies are read as JSON by the callers, so JSON is requested on every request.
			httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

            // The trailing slash matters: relative api names like "login" resolve to
            // ServerUrl/lantalia/login. Without it they would replace the last path segment.
            var serverUri = new Uri(ServerUrl + "/lantalia/");

            var cookieContainer = new CookieContainer();
			// The container is attached before any request is sent, so the cookie added below
			// still applies.
			httpHandler.CookieContainer = cookieContainer;

			// The session travels only as a "ticket" cookie scoped to the /lantalia/ URI. A client made
			// before login carries no cookie.
			if (AuthorizationTicket != null)
                cookieContainer.Add(serverUri, new Cookie("ticket", AuthorizationTicket));

			// Relative request strings such as "noop" or "download?path=/a&" are resolved against
			// this base.
			httpClient.BaseAddress = serverUri;

            return httpClient;
        }

        /// <summary>
        /// The clienttype pair always comes first, followed by the caller's pairs; a caller that
        /// also passes "clienttype" sends the key twice.
        /// </summary>
        public FormUrlEncodedContent NewBodyContent(List<KeyValuePair<string, string>> parameters)
        {
            var allParameters = new List<KeyValuePair<string, string>>();
            allParameters.Add(new KeyValuePair<string, string>("clienttype", ClientTypeString));
            allParameters.AddRange(parameters);
            return new FormUrlEncodedContent(allParameters);
        }

        /// <summary>
        /// Returns true if server is awake
        /// </summary>
        /// <returns></returns>
        public bool IsServiceAlive()
        {
            // Any failure, including DNS errors, timeouts or a refused connection, is swallowed
            // and reported as false.
            try
            {
                using (var httpClient = GetHttpClient())
                {
                    // Blocks the calling thread until the reply arrives, so this call is
                    // synchronous.
                    var result = httpClient.GetAsync("noop").Result;
                    var status = (int)result.StatusCode;
                    // Statuses 100 to 399 count as alive; for example 302 returns true, while 404
                    // or 503 fall through to false.
                    if (status >= 100 && status < 400)
                        return true;
                }
            }
            catch (Exception)
            { }

            return false;
        }

        /// <summary>
        /// Only status 200 counts as success, and then the body is not inspected; on any other
        /// status an exception is always thrown, so this method never returns normally for a non-OK
        /// reply.
        /// </summary>
        internal void EnsureApiSuccess(HttpStatusCode status, IApiResponse response, string api)
        {
            if (status == HttpStatusCode.OK)
                return;

            // A non-OK reply whose body deserialized to null, for example an empty body, has no
            // ErrorId to map.
            if (response == null)
                throw new ZeusApiNetworkException($"UNKNOWN");

            // Checked before the switch so a lost session surfaces as the unauthorized exception
            // that the retry loops rethrow and LogoutAsync ignores.
            if (response.ErrorId == "NOT_AUTHENTICATED")
                throw new ZeusApiUnauthorizedException();

            switch (response.ErrorId)
            {
                case "INFORMATION_DOES_NOT_MATCH":
                case "PASSWORD_HAS_INVALID_CHARACTER":
                case "PARAM_MUST_NOT_BE_EMPTY":
                case "PARAM_MUST_NOT_BE_NULL":
                case "MALFORMED_PATH":
                    throw new ZeusApiParameterException(response.Message);
                case "INVALID_MAIL_ADDRESS":
                    throw new ZeusApiEmailException(response.Message);
                case "ORGANIZATION_WITH_THIS_TITLE_ALREADY_EXIST":
                    throw new ZeusApiTitleException(response.Message);
                case "ORGANIZATION_WITH_THIS_SHORTNAME_ALREADY_EXIST":
                case "MEMBER_WITH_THIS_SHORTNAME_IN_THIS_ORGANIZATION_ALREADY_EXISTS":
                case "DEVICE_OR_MEMBER_WITH_THIS_SHORTNAME_IN_THIS_ORGANIZATION_ALREADY_EXISTS":
                    throw new ZeusApiShortNameException(response.Message);
                case "WRONG_PATH":
                case "FILE_DOES_NOT_EXIST":
                    throw new ZeusApiNotFoundException(response.Message);
                case "ACCOUNT_IS_DISABLED":
                    throw new ZeusApiAccountDisabledException(response.Message);
                case "UNKNOWN_SERVER_ERROR":
                    throw new ZeusApiNetworkException(response.Message);
                case "RATE_LIMIT_REACHED":
                    throw new ZeusApiRateLimitException(response.Message);
                // Unlisted ErrorId values use the ErrorId itself as the exception message, not the
                // server's Message.
                default:
                    throw new ZeusApiNetworkException(response.ErrorId);
            }
        }

        internal void EnsureLoggedIn()
        {
            // Whitespace counts as no ticket, so a ticket of "  " is rejected here even though
            // GetHttpClient would still send it as a cookie.
            if (String.IsNullOrWhiteSpace(AuthorizationTicket))
                throw new ZeusApiUnauthorizedException();
        }

        /// <summary>
        /// Returns the folder part with its trailing slash; "/a/b/c.txt" gives "/a/b/", "/a/b/"
        /// trims to "/a/b" and gives "/a/", and "file" with no slash is returned as is.
        /// </summary>
        public string GetPathname(string cloudFileName)
        {
            // if string is just root then return that
            string pathname = cloudFileName;

            if (pathname == "/")
                return pathname;

            // if not then first remove any trailing slash
            pathname = pathname.TrimEnd('/');

            // then cut back to last remaining slash if any
            int index = pathname.LastIndexOf('/');
            if (index >= 0)
                pathname = pathname.Substring(0, index + 1);

            return pathname;
        }

        /// <summary>
        /// Returns the last path segment after trailing slashes are removed; "/a/b/" becomes
        /// "/a/b", splits to "", "a" and "b", and returns "b", while "/" becomes "" and returns "".
        /// </summary>
        public string GetFilename(string cloudFileName)
        {
            cloudFileName = cloudFileName.TrimEnd('/');
            var names = cloudFileName.Split('/');
            if (names.Count() > 0)
                return names[names.Count() - 1];
            else
                return cloudFileName;
        }

        public string FormatLantaliaTime(DateTime time)
        {
            // A Local or Unspecified time is shifted to UTC first, then written as year-month-day,
            // a hyphen, and 24-hour time with milliseconds.
            return time.ToUniversalTime().ToString("yyyy-MM-dd-HH:mm:ss.fff");
        }

        public DateTime ConvertFromLantaliaTime(DateTime lantaliaTime)
        {
            // Keeps the tick count and only marks the value as UTC, so no hours are shifted; the
            // server's times are taken to be UTC already.
            return new DateTime(lantaliaTime.Ticks, DateTimeKind.Utc);
        }

        internal async Task<T> LantaliaPostAsync<T>(string api, Dictionary<string, string> parameters) where T : IApiResponse {
            // The name match ignores case, so only "login", "logout", "getfilespace" and "noop"
            // may be posted without a ticket; any other api fails here before a request is made.
            if (new[] { "login", "logout", "getfilespace", "noop" }.FirstOrDefault(a => a.Equals(api, StringComparison.OrdinalIgnoreCase)) == null) {    
                EnsureLoggedIn();
            }        

            // post error handling idea from http://stackoverflow.com/a/26668487
            for (var i = 0; i <= 5; i++) {
                try {
                    if (i > 0) // this restarts on the initial retry because i starts at 0
                        await Task.Delay(TimeSpan.FromSeconds(10 * i));

                    using (var client = GetHttpClient()) {                        
                        if (parameters == null)
                            parameters = new Dictionary<string, string>();
                        
                        // A fresh client and form body are built on each attempt because both are
                        // consumed or disposed by the previous one.
                        var content = NewBodyContent(parameters.ToList());
                        var result = await client.PostAsync(api, content);
                        var s = await result.Content.ReadAsStringAsync();

                        // T implements IApiResponse, so the same deserialized object serves as the
                        // result on success and as the source of ErrorId on failure.
                        var response = JsonConvert.DeserializeObject<T>(s);        
                        EnsureApiSuccess(result.StatusCode, response, api);            
                        return response;
                    }
                } catch (ZeusApiUnauthorizedException) {
                    // Every exception except the rate-limit one leaves the loop at once, so only
                    // rate limiting leads to a retry.
                    throw;
                } catch (ZeusApiRateLimitException) {
                    // keep retrying                    
                } catch (ZeusApiNetworkException) {
                    throw;
                } catch (Exception) {
                    throw;
                }
            }
            // Reached only after six rate-limited attempts in a row.
            throw new ZeusApiNetworkException($"LantaliaPostAsync -> Retry limit for post was reached");
        }

        /// <summary>
        /// Same flow as LantaliaPostAsync, with the response type fixed to LoginResponse.
        /// </summary>
        internal async Task<LoginResponse> LantaliaPostAsyncWithoutTemplateForLoginPosting(string api, Dictionary<string, string> parameters) {
            if (new[] { "login", "logout", "getfilespace", "noop" }.FirstOrDefault(a => a.Equals(api, StringComparison.OrdinalIgnoreCase)) == null) {
                EnsureLoggedIn();
            }
 
            // post error handling idea from http://stackoverflow.com/a/26668487
            for (var i = 0; i <= 5; i++) {
                try {
                    if (i > 0) // this restarts on the initial retry because i starts at 0
                        await Task.Delay(TimeSpan.FromSeconds(10 * i));

                    using (var client = GetHttpClient()) {                        
                        if (parameters == null)
                            parameters = new Dictionary<string, string>();
                        
                        var content = NewBodyContent(parameters.ToList());
                        var result = await client.PostAsync(api, content);
                        var s = await result.Content.ReadAsStringAsync();

                        // Besides the fixed response type, the checks, retries and waits match
                        // LantaliaPostAsync step for step.
                        var response = JsonConvert.DeserializeObject<LoginResponse>(s);        
                        EnsureApiSuccess(result.StatusCode, response, api);            
                        return response;
                    }
                } catch (ZeusApiUnauthorizedException) {
                    throw;
                } catch (ZeusApiRateLimitException) {
                    // keep retrying                    
                } catch (ZeusApiNetworkException) {
                    throw;
                } catch (Exception) {
                    throw;
                }
            }
            throw new ZeusApiNetworkException($"LantaliaPostAsync -> Retry limit for post was reached");
        }
        
        /// <summary>
        /// Streams a GET reply into targetStream, retrying only when a 500 reply carries the
        /// rate-limit error; the delay and the pre-request check honor cancellationToken.
        /// </summary>
        internal async Task LantaliaGetStreamAsync(string api, Dictionary<string, string> parameters, CancellationToken cancellationToken, Stream targetStream, Action<long> progress=null) {

            // get stream error handling idea from http://stackoverflow.com/a/26668487
            for (var i = 0; i <= 5; i++) {
                try {
                    if (i > 0) // this restarts on the initial retry because i starts at 0
                        await Task.Delay(TimeSpan.FromSeconds(10 * i), cancellationToken);

                    if (cancellationToken.IsCancellationRequested)
                        throw new OperationCanceledException();

                    var apiAndParams = api;

                    // Builds "api?key=value&" pairs with the keys and values as given and a
                    // trailing "&"; for example "download" with path "/a" becomes
                    // "download?path=/a&".
                    if (parameters != null && parameters.Count > 0) {
                        apiAndParams += "?";
                        foreach (var p in parameters)
                            apiAndParams = $"{apiAndParams}{p.Key}={p.Value}&";
                    }

                    // Forwards the cumulative byte count from each progress event to the caller's
                    // callback, if one was given.
                    EventHandler<HttpProgressEventArgs> progressReporter = (sender, e) => { progress?.Invoke(e.BytesTransferred); };
                    using (var client = GetHttpClient(progressReporter)) {
                        // ResponseHeadersRead returns once headers arrive, so the body is streamed
                        // into targetStream rather than buffered whole.
                        var result = await client.GetAsync(apiAndParams, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

                        // The status is checked before any bytes are copied, so a rate-limited
                        // attempt leaves targetStream untouched and a retry starts clean.
                        if (result.StatusCode == HttpStatusCode.InternalServerError) {
                            // get error response and EnsureApiSuccess can throw a specialized exception based on error
                            string errorResponse = await result.Content.ReadAsStringAsync();
                            var ar = JsonConvert.DeserializeObject<ApiResponse>(errorResponse);
                            // With a 500 status EnsureApiSuccess always throws; a
                            // RATE_LIMIT_REACHED ErrorId becomes the rate-limit exception caught
                            // below.
                            EnsureApiSuccess(result.StatusCode, ar, api);
                            throw new ZeusApiNetworkException($"LantaliaGetStreamAsync -> We should never get here, how did EnsureApiSuccess now throw exception?");
                        }

                        // Any other non-success status, such as 404, throws here and is rethrown
                        // without a retry.
                        result.EnsureSuccessStatusCode();    
                        var contents = await result.Content.ReadAsStreamAsync();
                        await contents.CopyToAsync(targetStream);
                        return;
                    }
                } catch (ZeusApiRateLimitException) {
                    // keep retrying                        
                } catch (OperationCanceledException) {
                    throw;
                } catch (Exception) {
                    throw;
                }
            }
            throw new ZeusApiNetworkException($"LantaliaGetStreamAsync -> Retry limit for download was reached");
        }

        public async Task<Member> LoginAsync(string username, string password, string organization, ClientType clientType)
        {
            // Set before the post so the login form itself already carries the client type.
            SetClientTypeString( clientType );

            var loginResponse = await LantaliaPostAsync<LoginResponse>("login", new Dictionary<string, string>
            {
                { "remember", "true" },
                { "orgname", organization },
                { "username", username },
                { "password", password },
                { "forcegmt", "true" }
            });

            // Stored before the next calls because they need the ticket both for EnsureLoggedIn
            // and for the cookie sent by GetHttpClient.
            AuthorizationTicket = loginResponse.Ticket;

            var member = await this.GetMemberAsync();

            var filespaces = await this.GetFilespacesAsync(member.OrganizationId);
            // Only a filespace whose ShortName is exactly "sync" is used; with several, the first
            // one listed wins.
            var filespace = filespaces.FirstOrDefault(f => f.ShortName == "sync");

            if (filespace != null)
            {
                FilespaceId = filespace.FilespaceId;
            }

            return member;
        }

        /// <summary>
        /// Restores a saved session without posting "login"; the stored ticket is first used by the
        /// GetMemberAsync request.
        /// </summary>
        public async Task<Member> ReLoginAsync(string ticket, string filespaceId, ClientType clientType)
        {
            SetClientTypeString(clientType);

            AuthorizationTicket = ticket;
            FilespaceId = filespaceId;

            var member = await this.GetMemberAsync();

            // The filespace list is fetched only when no usable filespace id was passed in.
            if (String.IsNullOrWhiteSpace(FilespaceId))
            {
                var filespaces = await FilespaceExtensions.GetFilespacesAsync(this, member.OrganizationId);
                var filespace = filespaces.FirstOrDefault(f => f.ShortName == "sync");

                if (filespace != null)
                {
                    FilespaceId = filespace.FilespaceId;
                }
            }

            return member;
        }

        /// <summary>
        /// Sets the session without contacting the server; if either value is blank, nothing is
        /// changed and false is returned.
        /// </summary>
        public bool SetAuthentication( string ticket, string filespaceId )
		{
			if ( string.IsNullOrWhiteSpace( ticket ) || string.IsNullOrWhiteSpace( filespaceId ) )
			{
				return false;
			}

			AuthorizationTicket = ticket;
			FilespaceId = filespaceId;
			// Uses the same string that SetClientTypeString gives for ClientType.Web.
			this.ClientTypeString = "spc-web";

			return true;
		}
		/// <summary>
		/// ClientTypeString is kept, so a later SetAuthentication or login sets it again.
		/// </summary>
		public void ClearAuthentication()
		{
			AuthorizationTicket = null;
			FilespaceId = null;
		}

		public async Task LogoutAsync()
        {
            string api = "logoff";

            // With no ticket there is no session to end, so no request is sent.
            if (AuthorizationTicket != null)
                api = $"{api}?ticket={AuthorizationTicket}";
            else
                return;

            try
            {
                using (var client = GetHttpClient())
                {
                    // The ticket goes both in the query string and, through GetHttpClient, as the
                    // cookie.
                    var result = await client.GetAsync(api);
                    var s = await result.Content.ReadAsStringAsync();
                    var response = JsonConvert.DeserializeObject<ApiResponse>(s);
                    EnsureApiSuccess(result.StatusCode, response, "logoff");
                }
            }
            catch (ZeusApiUnauthorizedException)
            {
                // ignore the error if the server knows we are unauthorized anyway
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs even when the request fails or throws, so the local session always ends;
                // FilespaceId is left as it was.
                AuthorizationTicket = null;
            }
        }
    }
}
