/*
 * Sends usage events to an analytics backend as one JSON POST and turns the reply into a
 * UsageResponse. SendAsync validates the UsageRequest, builds the body by hand through the Append
 * helpers, adds the API key header when one was given, and posts to a path resolved against the
 * HttpClient's base address. A non-success status raises ApiException carrying the body. Otherwise
 * the reply is read by DataContractJsonSerializer into a private contract and copied out, with
 * missing values falling back to defaults. The client either creates and owns its HttpClient or
 * borrows one passed in, and it disposes only one it owns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ApiClient
{
    internal sealed class UsageClient : IDisposable
    {
        private const string ApiKeyHeader = "X-Api-Key";

        /// <summary>
        /// Relative, so it resolves against HttpClient.BaseAddress; the trailing slash added by
        /// NormalizeBaseUrl makes it append to the base path instead of replacing its last segment.
        /// </summary>
        private static readonly Uri AnalyticsEndpoint = new Uri("plugin-analytics", UriKind.Relative);
        /// <summary>
        /// Built once and shared by every instance; it is used only to read responses, since
        /// request bodies are written by hand.
        /// </summary>
        private static readonly DataContractJsonSerializer ResponseSerializer =
            new DataContractJsonSerializer(typeof(ApiRecordContract));

        private readonly HttpClient _httpClient;
        /// <summary>
        /// True only when this instance created the HttpClient, and it decides whether Dispose
        /// releases it.
        /// </summary>
        private readonly bool _ownsClient;
        private readonly string _apiKey;

        /// <summary>
        /// A relative or malformed string throws from the Uri constructor before any client is
        /// created.
        /// </summary>
        public UsageClient(string baseUrl, string apiKey = null)
            : this(new Uri(baseUrl, UriKind.Absolute), apiKey)
        {
        }

        public UsageClient(Uri baseUrl, string apiKey = null)
            : this(CreateClient(baseUrl), apiKey, ownsClient: true)
        {
        }

        /// <summary>
        /// The caller keeps ownership, so Dispose leaves this client open; its BaseAddress must
        /// already be set for the relative endpoint to resolve.
        /// </summary>
        public UsageClient(HttpClient httpClient, string apiKey = null)
            : this(httpClient, apiKey, ownsClient: false)
        {
        }

        private UsageClient(HttpClient httpClient, string apiKey, bool ownsClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // Blank or whitespace-only keys are stored as null, so SendAsync sends no header at
            // all rather than an empty one.
            _apiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey;
            _ownsClient = ownsClient;
        }

        public async Task<UsageResponse> SendAsync(
            UsageRequest request,
            CancellationToken cancellationToken = default)
        {
            // Validation runs before any message is built, so invalid input throws without
            // touching the network.
            ValidateRequest(request);

            using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, AnalyticsEndpoint))
            {
                requestMessage.Content = new StringContent(
                    SerializeRequest(request),
                    Encoding.UTF8,
                    "application/json");

                if (_apiKey is not null)
                {
                    // TryAddWithoutValidation skips header-format checks, so the key is sent
                    // exactly as given.
                    requestMessage.Headers.TryAddWithoutValidation(ApiKeyHeader, _apiKey);
                }

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    // The body is read before the status check so that a failed response still
                    // hands its text to ApiException.
                    string json = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        throw new ApiException(responseMessage.StatusCode, json);
                    }

                    return CreateResponse(ReadObject<ApiRecordContract>(json));
                }
            }
        }

        public UsageResponse Send(UsageRequest request)
        {
            // Blocks the calling thread until the async call completes; GetResult rethrows the
            // original exception rather than wrapping it in an AggregateException.
            return SendAsync(request).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            if (_ownsClient)
            {
                _httpClient.Dispose();
            }
        }

        private static HttpClient CreateClient(Uri baseUrl)
        {
            // The Uri overload can receive a relative Uri, which has no base to build a client on.
            if (!baseUrl.IsAbsoluteUri)
            {
                throw new ArgumentException("Only an absolute base URL can create an owned HttpClient.", nameof(baseUrl));
            }

            // Owned clients give up after 15 seconds, which surfaces from SendAsync as a
            // cancellation exception.
            return new HttpClient
            {
                BaseAddress = NormalizeBaseUrl(baseUrl),
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        /// <summary>
        /// Adds a trailing slash when it is missing: with a base path ending in /api the endpoint
        /// resolves to /plugin-analytics, while /api/ resolves it to /api/plugin-analytics.
        /// </summary>
        private static Uri NormalizeBaseUrl(Uri baseUrl)
        {
            string value = baseUrl.AbsoluteUri;
            return value.EndsWith("/", StringComparison.Ordinal)
                ? baseUrl
                : new Uri(value + "/", UriKind.Absolute);
        }

        /// <summary>
        /// Checks only the three required members; null, empty and whitespace-only values all fail,
        /// and the messages call them license key, event and RT.
        /// </summary>
        private static void ValidateRequest(UsageRequest request)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (string.IsNullOrWhiteSpace(request.Id))
            {
                throw new ArgumentException("A license key is required.", nameof(request));
            }

            if (string.IsNullOrWhiteSpace(request.Kind))
            {
                throw new ArgumentException("An event is required.", nameof(request));
            }

            if (string.IsNullOrWhiteSpace(request.Key))
            {
                throw new ArgumentException("A RT value is required.", nameof(request));
            }
        }

        /// <summary>
        /// Writes members in a fixed order. The three required strings are always present after
        /// validation, while each optional getter adds a member only when it returns non-null, so
        /// an empty string is still sent as "". For example, Id "a", Kind "b" and Key "c" with
        /// nothing else set give {"licenseKey":"a","event":"b","rt":"c"}.
        /// </summary>
        private static string SerializeRequest(UsageRequest request)
        {
            var json = new StringBuilder();
            json.Append('{');

            // Shared with AppendMetadata, so a comma comes before every member after the first,
            // whichever members turn out to be present.
            bool isFirst = true;
            AppendString(json, ref isFirst, "licenseKey", request.Id);
            AppendString(json, ref isFirst, "event", request.Kind);
            AppendString(json, ref isFirst, "rt", request.Key);
            AppendString(json, ref isFirst, "pluginVersion", request.GetTag());
            AppendString(json, ref isFirst, "message", request.GetOwner());
            AppendString(json, ref isFirst, "localTimeUtc", request.GetSource());
            AppendString(json, ref isFirst, "hardwareId", request.GetChannel());
            AppendMetadata(json, ref isFirst, request.Metadata);

            json.Append('}');
            return json.ToString();
        }

        /// <summary>
        /// The contract is null when the payload yields nothing of the contract type; Id then
        /// becomes an empty string and the timestamp falls back to default through ParseUtc.
        /// </summary>
        private static UsageResponse CreateResponse(ApiRecordContract response)
        {
            var result = new UsageResponse();
            result.SetId(response?.Id ?? string.Empty);
            result.SetReceivedAtUtc(ParseUtc(response?.ReceivedAtUtc));
            return result;
        }

        /// <summary>
        /// Null values are skipped entirely, so no name, colon or comma is written for them.
        /// </summary>
        private static void AppendString(StringBuilder json, ref bool isFirst, string jsonName, string value)
        {
            if (value is null)
            {
                return;
            }

            BeginMember(json, ref isFirst);
            AppendName(json, jsonName);
            json.Append(':');
            AppendString(json, value);
        }

        private static void AppendMetadata(StringBuilder json, ref bool isFirst, IDictionary<string, string> metadata)
        {
            // Null and empty dictionaries are both omitted, so the backend receives "metadata":{}
            // only when every value is null.
            if (metadata is null || metadata.Count == 0)
            {
                return;
            }

            BeginMember(json, ref isFirst);
            AppendName(json, "metadata");
            json.Append(':');
            json.Append('{');

            // The nested object needs its own first-member flag, separate from the outer object's.
            // A null value drops its entry, as a null optional member is dropped.
            bool firstItem = true;
            foreach (KeyValuePair<string, string> item in metadata)
            {
                if (item.Value is null)
                {
                    continue;
                }

                BeginMember(json, ref firstItem);
                AppendName(json, item.Key);
                json.Append(':');
                AppendString(json, item.Value);
            }

            json.Append('}');
        }

        /// <summary>
        /// The first call only clears the flag; each later call writes the separating comma.
        /// </summary>
        private static void BeginMember(StringBuilder json, ref bool isFirst)
        {
            if (!isFirst)
            {
                json.Append(',');
                return;
            }

            isFirst = false;
        }

        /// <summary>
        /// Names go through the same escaping as values, so metadata keys with quotes or control
        /// characters still produce valid JSON.
        /// </summary>
        private static void AppendName(StringBuilder json, string name)
        {
            AppendString(json, name);
        }

        private static void AppendString(StringBuilder json, string value)
        {
            json.Append('"');
            foreach (char character in value)
            {
                switch (character)
                {
                    case '"':
                        json.Append("\\\"");
                        break;
                    case '\\':
                        json.Append("\\\\");
                        break;
                    case '\b':
                        json.Append("\\b");
                        break;
                    case '\f':
                        json.Append("\\f");
                        break;
                    case '\n':
                        json.Append("\\n");
                        break;
                    case '\r':
                        json.Append("\\r");
                        break;
                    case '\t':
                        json.Append("\\t");
                        break;
                    default:
                        if (char.IsControl(character))
                        {
                            json.Append("\\u");
                            json.Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            json.Append(character);
                        }

                        break;
                }
            }

            json.Append('"');
        }

        /// <summary>
        /// Null, missing or unparseable text yields default(DateTimeOffset) instead of throwing,
        /// and RoundtripKind keeps an explicit offset or Z from the text.
        /// </summary>
        private static DateTimeOffset ParseUtc(string value)
        {
            return DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTimeOffset parsed)
                    ? parsed
                    : default;
        }

        /// <summary>
        /// Malformed JSON throws from ReadObject, while a payload that produces nothing of type T
        /// comes back as null through the as-cast.
        /// </summary>
        private static T ReadObject<T>(string json) where T : class
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return ResponseSerializer.ReadObject(stream) as T;
            }
        }

        /// <summary>
        /// Members absent from the payload stay null, and CreateResponse and ParseUtc turn them
        /// into defaults.
        /// </summary>
        [DataContract]
        private sealed class ApiRecordContract
        {
            [DataMember(Name = "id")]
            public string Id { get; set; }

            [DataMember(Name = "receivedAtUtc")]
            public string ReceivedAtUtc { get; set; }
        }
    }

    /// <summary>
    /// The message shows both the numeric and the named status, for example 404 NotFound, while the
    /// raw body is kept apart for GetBody.
    /// </summary>
    internal sealed class ApiException : Exception
    {
        private readonly System.Net.HttpStatusCode _statusCode;
        private readonly string _responseBody;

        public ApiException(System.Net.HttpStatusCode statusCode, string responseBody)
            : base(string.Format("Analytics backend request failed with {0} {1}.", (int)statusCode, statusCode))
        {
            _statusCode = statusCode;
            _responseBody = responseBody;
        }

        public System.Net.HttpStatusCode GetStatusCode()
        {
            return _statusCode;
        }

        public string GetBody()
        {
            return _responseBody;
        }
    }

    /// <summary>
    /// Id, Kind and Key start as empty strings, so a request where they are never set fails
    /// ValidateRequest. The four private fields start null and are left out of the JSON unless set;
    /// they are written as pluginVersion, message, localTimeUtc and hardwareId.
    /// </summary>
    internal sealed class UsageRequest
    {
        private string _tag;
        private string _owner;
        private string _source;
        private string _channel;

        public string Id { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        /// <summary>
        /// A null or empty dictionary leaves out the metadata member, and entries with null values
        /// are dropped one by one.
        /// </summary>
        public IDictionary<string, string> Metadata { get; set; }

        public string GetTag()
        {
            return _tag;
        }

        public void SetTag(string value)
        {
            _tag = value;
        }

        public string GetOwner()
        {
            return _owner;
        }

        public void SetOwner(string value)
        {
            _owner = value;
        }

        public string GetSource()
        {
            return _source;
        }

        public void SetSource(string value)
        {
            _source = value;
        }

        public string GetChannel()
        {
            return _channel;
        }

        public void SetChannel(string value)
        {
            _channel = value;
        }
    }

    /// <summary>
    /// Filled only by CreateResponse; a field missing from the reply reads as an empty Id or a
    /// default timestamp.
    /// </summary>
    internal sealed class UsageResponse
    {
        private string _id = string.Empty;
        private DateTimeOffset _receivedAtUtc;

        public string GetId()
        {
            return _id;
        }

        public void SetId(string value)
        {
            _id = value;
        }

        public DateTimeOffset GetReceivedAtUtc()
        {
            return _receivedAtUtc;
        }

        public void SetReceivedAtUtc(DateTimeOffset value)
        {
            _receivedAtUtc = value;
        }
    }
}
