using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RevitTools.Core.Json;

namespace RevitTools.Core.Licensing.Online
{
    /// <summary>
    /// One add-in's connection to velvifen.com's activation Worker: shared HttpClient
    /// with Windows proxy and credentials, TLS 1.2 guaranteed, one timeout, one error
    /// vocabulary. Transport failures come back as answers, not exceptions, and CallCount
    /// is how the tests pin "made no network call".
    /// </summary>
    public sealed class OnlineLicensingClient : IDisposable
    {
        /// <summary>
        /// This is an int rather than a bool so that Interlocked.Exchange can set it.
        /// </summary>
        private static int _tlsChecked;

        private readonly HttpClient _http;
        private readonly Uri _base;
        private readonly Func<bool> _offline;
        private readonly string _version;
        private int _calls;

        public OnlineLicensingClient(string version)
            : this(new Uri("https://velvifen.com/api/v1/"), CreateHandler(), OfflineSwitch.IsSet, version)
        {
        }

        internal OnlineLicensingClient(Uri baseAddress, HttpMessageHandler handler, Func<bool> offline, string version)
        {
            _base = baseAddress ?? throw new ArgumentNullException("baseAddress");
            _offline = offline ?? throw new ArgumentNullException("offline");
            _version = version ?? "";
            // The client takes ownership of the handler, so Dispose releases both.
            _http = new HttpClient(handler ?? throw new ArgumentNullException("handler"), true) { Timeout = OnlineApi.Timeout };
        }

        /// <summary>How many requests the connection has sent since it was made: the proof, for the tests, that a switched-off copy answers from its switch without reaching out.</summary>
        public int CallCount { get { return _calls; } }

        /// <summary>Registers this computer's seat on the key and puts the license file text in the response. The client supplies product and version from its own knowledge of itself ("revit-tools"); the Worker still refuses a key bought for another tool.</summary>
        public Task<OnlineResponse> ActivateAsync(string key, string computerCode, string userName)
        {
            return PostAsync("activate", Body("key", key, "product", "revit-tools", "version", _version, "computerCode", computerCode, "userName", userName ?? ""), true);
        }

        /// <summary>Renews this computer's lease and returns a new license file.</summary>
        public Task<OnlineResponse> CheckInAsync(string licenseId, string computerCode)
        {
            return PostAsync("checkin", Body("licenseId", licenseId, "product", "revit-tools", "version", _version, "computerCode", computerCode), true);
        }

        /// <summary>Frees this computer's activation seat: the other computer may activate with the same key after.</summary>
        public Task<OnlineResponse> DeactivateAsync(string licenseId, string computerCode)
        {
            // Deactivation carries no version and expects no license file back.
            return PostAsync("deactivate", Body("licenseId", licenseId, "product", "revit-tools", "computerCode", computerCode), false);
        }

        /// <summary>Ends every open lease on this license and returns a license file that needs no check-in.</summary>
        public Task<OnlineResponse> OfflineAsync(string licenseId, string computerCode)
        {
            return PostAsync("offline", Body("licenseId", licenseId, "product", "revit-tools", "version", _version, "computerCode", computerCode), true);
        }

        /// <summary>
        /// Takes the computer's single trial. The client supplies product and version from
        /// its own knowledge, as with activation.
        /// </summary>
        public Task<OnlineResponse> TrialAsync(string computerCode)
        {
            return PostAsync("trial", Body("product", "revit-tools", "version", _version, "computerCode", computerCode), true);
        }

        /// <summary>
        /// Asks whether this product is open for new work.
        /// </summary>
        public async Task<OnlineResponse> StatusAsync()
        {
            if (_offline()) return OnlineResponse.Disabled();
            return await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, new Uri(_base, "status")), false, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks /api/v1/latest for this product's newest release, through the same client as
        /// every other call: proxy, TLS 1.2, timeout, one attempt, and the switch is read
        /// live. The first value is false when the attempt went nowhere (switch, timeout,
        /// unreachable), so the caller keeps its cache instead of rewriting it. An answer
        /// with nothing to report reads as sent with no release.
        /// </summary>
        public async Task<(bool, LatestRelease)> LatestAsync()
        {
            // False here means nothing was sent, so the caller keeps its cached release.
            if (_offline()) return (false, (LatestRelease)null);
            EnsureTls12();
            try
            {
                Interlocked.Increment(ref _calls);
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, "latest?product=" + Uri.EscapeDataString("revit-tools"))))
                using (CancellationTokenSource cancel = new CancellationTokenSource(OnlineApi.Timeout))
                {
                    request.Headers.Accept.ParseAdd("application/json");
                    using (HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancel.Token).ConfigureAwait(false))
                    {
                        // A non-success status still proves the server answered, so it reports as
                        // sent, with no release.
                        if (!response.IsSuccessStatusCode || response.Content == null) return (true, (LatestRelease)null);
                        JsonObject root = MiniJson.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)) as JsonObject;
                        return (true, root == null ? null : LatestRelease.From(root.Get("latest")));
                    }
                }
            }
            catch (FormatException)
            {
                return (true, (LatestRelease)null); // an answer that is not JSON: sent, nothing to read
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is System.IO.IOException || ex is WebException || ex is InvalidOperationException || ex is AuthenticationException)
            {
                return (false, (LatestRelease)null);
            }
        }

        private async Task<OnlineResponse> PostAsync(string route, JsonObject body, bool wantsFile)
        {
            if (_offline()) return OnlineResponse.Disabled();
            string json = MiniJson.Canonical(body);
            // The request is built by a factory so SendAsync owns and disposes it. The JSON is
            // serialized once, outside the factory.
            return await SendAsync(
                () => new HttpRequestMessage(HttpMethod.Post, new Uri(_base, route)) { Content = new StringContent(json, Encoding.UTF8, "application/json") },
                wantsFile, false).ConfigureAwait(false);
        }

        private async Task<OnlineResponse> SendAsync(Func<HttpRequestMessage> make, bool wantsFile, bool status)
        {
            EnsureTls12();
            using (HttpRequestMessage request = make())
            using (CancellationTokenSource cancel = new CancellationTokenSource(OnlineApi.Timeout))
            {
                request.Headers.Accept.ParseAdd("application/json");
                int code;
                string text;
                try
                {
                    // The count goes up before the send, so timeouts and refused connections still
                    // count. Every offline return comes before this point, which leaves the count
                    // at zero.
                    Interlocked.Increment(ref _calls);
                    using (HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancel.Token).ConfigureAwait(false))
                    {
                        code = (int)response.StatusCode;
                        text = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is System.IO.IOException || ex is WebException || ex is InvalidOperationException || ex is AuthenticationException)
                {
                    // HttpClient.Timeout and the token use the same span, and whichever fires
                    // first surfaces as OperationCanceledException. With a 30-second timeout the
                    // message reads "no answer within 30 seconds".
                    return OnlineResponse.Unreachable(ex is OperationCanceledException ? "no answer within " + (int)OnlineApi.Timeout.TotalSeconds + " seconds" : null);
                }
                return Read(code, text, wantsFile, status);
            }
        }

        internal static OnlineResponse Read(int code, string text, bool wantsFile, bool status)
        {
            // status is true only from GET /status: its "answered, not open" is refused
            // with the Worker's own message. wantsFile: the responses that carry a license file.
            JsonObject root = null;
            // A body that fails to parse is absorbed here, so a 200 gets "not understood" and any
            // other code falls through to the HTTP-code answer.
            try { root = MiniJson.Parse(text ?? "") as JsonObject; }
            catch (FormatException) { root = null; }

            if (code == 200)
            {
                // This runs even when wantsFile is false, so a 200 from deactivate must still
                // carry a JSON object.
                if (root == null) return OnlineResponse.Unreachable("the answer was not understood");
                if (status)
                {
                    // Only a boolean true opens; anything else, the string "false" included,
                    // reads as not open.
                    bool open;
                    bool given = root.Get("open") is bool && (bool)root.Get("open");
                    bool named = root.Get("open") is bool;
                    open = named && given;
                    string message = OnlineApi.Clean(root.Get("message") as string);
                    if (!open) return new OnlineResponse(OnlineOutcome.Refused, code, "not_open", message.Length > 0 ? message : OnlineApi.DefaultMessage("not_open"), null);
                    return new OnlineResponse(OnlineOutcome.Success, code, "", message);
                }
                if (!wantsFile) return new OnlineResponse(OnlineOutcome.Success, code, "", "");
                // "licenseFile" wins over "fileText". A string counts only if it holds more than
                // whitespace.
                object file = root.Get("licenseFile") ?? root.Get("fileText");
                LatestRelease latest = LatestRelease.From(root.Get("latest"));
                if (file is string && ((string)file).Trim().Length > 0)
                    return new OnlineResponse(OnlineOutcome.Success, code, "", "", (string)file, latest);
                JsonObject tree = file as JsonObject;
                // An object form is written back out indented, with a trailing newline, so the
                // text is the license file itself.
                if (tree != null) return new OnlineResponse(OnlineOutcome.Success, code, "", "", MiniJson.Indented(tree) + "\n", latest);
                return OnlineResponse.Unreachable("the answer had no license file");
            }

            string error = root == null ? null : root.Get("error") as string;
            if (error != null && error.Trim().Length > 0)
            {
                error = error.Trim();
                string message = OnlineApi.Clean(root.Get("message") as string);
                if (message.Length == 0) message = OnlineApi.DefaultMessage(error);
                // A server-side failure that still names an error is treated as transient and
                // comes back as Unreachable. "not_open" stays Refused even on a 5xx, so a closed
                // product is never retried as if the network were at fault.
                if (code >= 500 && !String.Equals(error, "not_open", StringComparison.Ordinal))
                    return new OnlineResponse(OnlineOutcome.Unreachable, code, error, message);
                return new OnlineResponse(OnlineOutcome.Refused, code, error, message);
            }
            // A non-200 answer with no error field, such as a proxy's HTML page or a 3xx that is
            // not followed, reads as Unreachable with its code, e.g. "HTTP 502". Code 0 leaves the
            // message null.
            return OnlineResponse.Unreachable(code > 0 ? "HTTP " + code : null);
        }

        private static JsonObject Body(params string[] pairs)
        {
            JsonObject b = new JsonObject();
            // Keys and values alternate. An odd trailing key is dropped, and a null value is sent
            // as "".
            for (int i = 0; i + 1 < pairs.Length; i += 2) b.Add(pairs[i], pairs[i + 1] ?? "");
            return b;
        }

        /// <summary>Windows proxy, proxy credentials, no cookies, no redirects.</summary>
        private static HttpMessageHandler CreateHandler()
        {
            return new HttpClientHandler
            {
                UseProxy = true,
                Proxy = null, // null = use the default system proxy
                DefaultProxyCredentials = CredentialCache.DefaultCredentials,
                UseDefaultCredentials = false,
                AllowAutoRedirect = false,
                UseCookies = false,
            };
        }

        /// <summary>Adds TLS 1.2 to the process's protocols, once, when an explicit protocol list lacks it.</summary>
        private static void EnsureTls12()
        {
            // Exchange sets the flag before the protocols are looked at, so only the first request
            // in the process checks them, across all instances. A later call never retries, even
            // when that first check hit NotSupportedException.
            if (Interlocked.Exchange(ref _tlsChecked, 1) == 1) return;
            try
            {
                SecurityProtocolType p = ServicePointManager.SecurityProtocol;
                // Zero is SystemDefault, where the operating system picks the protocols, so it is
                // left alone. Only an explicit list that lacks TLS 1.2 gets it added, and the
                // protocols already in the list are kept.
                if (p != 0 && (p & SecurityProtocolType.Tls12) == 0)
                    ServicePointManager.SecurityProtocol = p | SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
                // This runtime does not let the protocols be changed; requests go out as they are.
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
