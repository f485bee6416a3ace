/*
 * Synchronous client for an HTTPS JSON API that logs in with a username and password, lists
 * assets, reads each asset's outlets from a `site_configuration` attribute, builds per-outlet
 * snapshots from telemetry and attributes, and writes power and energy-limit attributes.
 * Initialize must succeed first, then Login, before any data call; Close ends the instance for
 * good. Each public data operation runs its async body through Execute, which holds `_gate` for
 * the whole call, blocks on the task, and turns any exception into the typed result's failure via
 * ToError. Authenticated requests go through SendProtectedJsonAsync, which on one specific 401
 * renews the session once and retries. Renewal tries the refresh token first and falls back to the
 * stored credentials.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TeldaZo
{
    public sealed class Client
    {
        /// <summary>
        /// Number of assets asked for per page, and also the full-page threshold: a page that
        /// returns fewer elements than this ends pagination.
        /// </summary>
        private const int PageSize = 100;
        /// <summary>
        /// Caps pagination at 30 requests, so at most 3000 asset elements are read before GetAssets
        /// gives up with an error.
        /// </summary>
        private const int MaximumAssetPages = 30;

        /// <summary>
        /// Guards all mutable state. Execute holds it for the entire network operation, so calls
        /// from different threads run strictly one after another.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Set only by a successful Initialize and cleared by Close. Relative request paths are
        /// resolved against it, so it always ends in a single "/" with no path.
        /// </summary>
        private Uri? _baseUri;
        private HttpClient? _httpClient;
        /// <summary>
        /// Never reset by Close. `_disposed` is what blocks later use, and it is checked first
        /// everywhere.
        /// </summary>
        private bool _initialized;
        private bool _disposed;

        /// <summary>
        /// Both tokens are written together only by StoreTokenPair, and are cleared by ClearSession
        /// and Close.
        /// </summary>
        private string? _accessToken;
        private string? _refreshToken;
        /// <summary>
        /// The credentials are kept after a successful login so RenewSessionAsync can log in again
        /// when the refresh token is rejected.
        /// </summary>
        private string? _username;
        private string? _password;

        /// <summary>
        /// Checks only local state: a non-blank access token on an initialized, unclosed client. It
        /// does not ask the server whether the token is still valid.
        /// </summary>
        public bool IsAuthenticated
        {
            get
            {
                lock (_gate)
                {
                    return _initialized && !_disposed && !string.IsNullOrWhiteSpace(_accessToken);
                }
            }
        }

        /// <summary>
        /// One-time setup. A second call fails with InvalidConfiguration rather than replacing the
        /// base address, and after Close it fails with ClientDisposed.
        /// </summary>
        public InitializeResult Initialize(string server)
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return InitializeResult.Failure(new Error(ClientErrorCode.ClientDisposed, "The client has been closed."));
                }

                if (_initialized)
                {
                    return InitializeResult.Failure(new Error(ClientErrorCode.InvalidConfiguration, "The client is already initialized."));
                }

                Uri parsedBaseUri;
                if (string.IsNullOrWhiteSpace(server) ||
                    !Uri.TryCreate(server.Trim().TrimEnd('/') + "/", UriKind.Absolute, out parsedBaseUri) ||
                    parsedBaseUri.Scheme != Uri.UriSchemeHttps ||
                    string.IsNullOrWhiteSpace(parsedBaseUri.Host) ||
                    parsedBaseUri.AbsolutePath != "/" ||
                    parsedBaseUri.Query.Length != 0 ||
                    parsedBaseUri.Fragment.Length != 0)
                {
                    return InitializeResult.Failure(new Error(ClientErrorCode.InvalidConfiguration, "A valid HTTPS server origin without a path is required."));
                }

                try
                {
                    // `_initialized` is set last. If constructing HttpClient throws,
                    // EnsureInitialized still rejects the client even though `_baseUri` is already
                    // assigned.
                    _baseUri = parsedBaseUri;
                    // When the 30-second timeout expires, the request throws
                    // TaskCanceledException, which ToError reports as Timeout.
                    _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    _initialized = true;
                    return InitializeResult.Success();
                }
                catch (Exception exception)
                {
                    return InitializeResult.Failure(ToError(exception));
                }
            }
        }

        /// <summary>
        /// Validation happens after EnsureInitialized, so blank credentials on an uninitialized
        /// client report InvalidConfiguration, not InvalidArgument.
        /// </summary>
        public LoginResult Login(string username, string password)
        {
            return Execute(
                async () =>
                {
                    EnsureInitialized();
                    if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                    {
                        throw Failure(ClientErrorCode.InvalidArgument, "Username and password are required.");
                    }

                    // The old session is cleared before the request, so a failed login leaves the
                    // client unauthenticated instead of holding the previous tokens and
                    // credentials.
                    ClearSession();
                    await LoginCoreAsync(username, password).ConfigureAwait(false);
                    // The credentials are stored only after LoginCoreAsync has stored a valid
                    // token pair. A rejected login therefore never saves them for later renewal.
                    _username = username;
                    _password = password;
                    return LoginResult.Success();
                },
                LoginResult.Failure);
        }

        /// <summary>
        /// Forces a renewal without waiting for a 401. It uses the same refresh-then-relogin path
        /// as automatic renewal, and it requires an existing access token.
        /// </summary>
        public RefreshSessionResult RefreshSession()
        {
            return Execute<RefreshSessionResult>(
                async () =>
                {
                    EnsureAuthenticated();
                    await RenewSessionAsync().ConfigureAwait(false);
                    return RefreshSessionResult.Success();
                },
                RefreshSessionResult.Failure);
        }

        public GetAssetsResult GetAssets()
        {
            return Execute<GetAssetsResult>(
                async () =>
                {
                    EnsureAuthenticated();

                    var assets = new List<AssetInfo>();
                    // Deduplicates asset IDs across all pages by ordinal comparison. The first
                    // occurrence keeps its name and type, and later repeats are dropped.
                    var seenIds = new HashSet<string>(StringComparer.Ordinal);

                    for (int page = 0; page < MaximumAssetPages; page++)
                    {
                        string path = "api/assetInfos/all?pageSize=" +
                            PageSize.ToString(CultureInfo.InvariantCulture) +
                            "&page=" + page.ToString(CultureInfo.InvariantCulture);

                        // SendProtectedJsonAsync returns null for an empty response body, which is
                        // treated as an error here.
                        using (JsonDocument document = await SendProtectedJsonAsync(HttpMethod.Get, path, null).ConfigureAwait(false))
                        {
                            if (document == null)
                            {
                                throw Failure(ClientErrorCode.InvalidResponse, "The asset response was empty.");
                            }

                            JsonElement root = document.RootElement;
                            JsonElement data;
                            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("data", out data) || data.ValueKind != JsonValueKind.Array)
                            {
                                throw Failure(ClientErrorCode.MissingData, "The asset response did not contain a data array.");
                            }

                            int count = 0;
                            // `count` includes elements that are skipped below, so the end-of-list
                            // test follows the server's page length and not the number of usable
                            // assets.
                            foreach (JsonElement item in data.EnumerateArray())
                            {
                                count++;
                                JsonElement id;
                                JsonElement innerId;
                                // Only elements shaped like {"id":{"id":...}} are used. Anything
                                // else is skipped silently instead of failing the whole listing.
                                if (item.ValueKind == JsonValueKind.Object &&
                                    item.TryGetProperty("id", out id) &&
                                    id.ValueKind == JsonValueKind.Object &&
                                    id.TryGetProperty("id", out innerId))
                                {
                                    // String, number and boolean IDs are all accepted. A numeric
                                    // ID becomes its raw JSON text, for example 42 becomes "42".
                                    string assetId = GetScalarString(innerId);
                                    if (!string.IsNullOrWhiteSpace(assetId) && seenIds.Add(assetId))
                                    {
                                        string name = GetOptionalString(item, "name");
                                        string type = GetOptionalString(item, "type");
                                        assets.Add(new AssetInfo(assetId, name, type));
                                    }
                                }
                            }

                            // With 250 assets, pages 0 and 1 are full and page 2 holds 50, so the
                            // method returns after three requests. With exactly 200, page 2 comes
                            // back empty and ends the loop, so an exactly full last page always
                            // costs one extra request.
                            if (count < PageSize)
                            {
                                return GetAssetsResult.Success(assets.ToArray());
                            }
                        }
                    }

                    // Reached only when all 30 pages were full. The assets collected so far are
                    // discarded and the call fails.
                    throw Failure(ClientErrorCode.MissingData, "Asset pagination exceeded the supported page limit.");
                },
                GetAssetsResult.Failure);
        }

        /// <summary>
        /// Arguments are validated before authentication, so a blank asset ID reports
        /// InvalidArgument even on a client that is not logged in.
        /// </summary>
        public GetOutletsResult GetOutlets(string assetId)
        {
            return Execute<GetOutletsResult>(
                async () =>
                {
                    ValidateAssetId(assetId);
                    EnsureAuthenticated();
                    return GetOutletsResult.Success(await GetOutletsCoreAsync(assetId).ConfigureAwait(false));
                },
                GetOutletsResult.Failure);
        }


        /// <summary>
        /// Makes up to four requests in a fixed order: the outlet configuration, the online-status
        /// timeseries, meter timeseries for online outlets only, and the server-scope attributes.
        /// </summary>
        public GetSnapshotsResult GetSnapshots(string assetId)
        {
            return Execute<GetSnapshotsResult>(
                async () =>
                {
                    ValidateAssetId(assetId);
                    EnsureAuthenticated();

                    OutletInfo[] outlets = await GetOutletsCoreAsync(assetId).ConfigureAwait(false);
                    var snapshots = new List<OutletSnapshot>(outlets.Length);

                    // An asset with no configured outlets returns an empty array without any
                    // telemetry request.
                    if (outlets.Length == 0)
                    {
                        return GetSnapshotsResult.Success(Array.Empty<OutletSnapshot>());
                    }

                    // Each key is escaped on its own while the commas stay literal separators. For
                    // example, outlets "a" and "b" give "a_online,b_online".
                    string onlineKeys = string.Join(",", outlets.Select(outlet => Uri.EscapeDataString(outlet.Key + "_online")));
                    // Every outlet contributes its power key and its limit key, so outlets "a" and
                    // "b" give "a,ch_limit_a,b,ch_limit_b".
                    string attributeKeys = string.Join(",", outlets.SelectMany(outlet => new string[]
                    {
                        Uri.EscapeDataString(outlet.Key),
                        Uri.EscapeDataString("ch_limit_" + outlet.Key)
                    }));

                    string onlinePath = "api/plugins/telemetry/ASSET/" + Uri.EscapeDataString(assetId) +
                        "/values/timeseries?keys=" + onlineKeys;
                    string attributesPath = "api/plugins/telemetry/ASSET/" + Uri.EscapeDataString(assetId) +
                        "/values/attributes/SERVER_SCOPE?keys=" + attributeKeys;
                    using (JsonDocument onlineTelemetry = await SendProtectedJsonAsync(HttpMethod.Get, onlinePath, null).ConfigureAwait(false))
                    {
                        if (onlineTelemetry == null || onlineTelemetry.RootElement.ValueKind != JsonValueKind.Object)
                        {
                            throw Failure(ClientErrorCode.InvalidResponse, "The outlet online-status response had an unexpected JSON structure.");
                        }

                        // Keeps only outlets whose latest online sample parses as boolean true.
                        // Offline or unknown outlets get no meter request.
                        OutletInfo[] onlineOutlets = outlets.Where(outlet =>
                        {
                            string value;
                            bool hasValue;
                            long timestamp;
                            bool hasTimestamp;
                            ReadTelemetry(
                                onlineTelemetry.RootElement,
                                outlet.Key + "_online",
                                out value,
                                out hasValue,
                                out timestamp,
                                out hasTimestamp,
                                true);
                            return hasValue && ShouldReadMeter(value);
                        }).ToArray();

                        string meterKeys = string.Join(",", onlineOutlets.Select(outlet => Uri.EscapeDataString(outlet.Key)));
                        string meterPath = "api/plugins/telemetry/ASSET/" + Uri.EscapeDataString(assetId) +
                            "/values/timeseries?keys=" + meterKeys;
                        // The meter request is skipped when no outlet is online, which leaves
                        // `meterTelemetry` null. A using statement accepts a null resource and
                        // simply disposes nothing.
                        using (JsonDocument meterTelemetry = onlineOutlets.Length == 0
                            ? null
                            : await SendProtectedJsonAsync(HttpMethod.Get, meterPath, null).ConfigureAwait(false))
                        using (JsonDocument attributes = await SendProtectedJsonAsync(HttpMethod.Get, attributesPath, null).ConfigureAwait(false))
                        {
                            // The meter response must be a JSON object only when it was requested.
                            // The attributes response must always be an array.
                            if ((onlineOutlets.Length != 0 && (meterTelemetry == null || meterTelemetry.RootElement.ValueKind != JsonValueKind.Object)) ||
                                attributes == null || attributes.RootElement.ValueKind != JsonValueKind.Array)
                            {
                                throw Failure(ClientErrorCode.InvalidResponse, "Snapshot responses had an unexpected JSON structure.");
                            }

                            // Snapshots are built for every outlet, offline ones included, in the
                            // sorted order from GetOutletsCoreAsync.
                            foreach (OutletInfo outlet in outlets)
                            {
                                snapshots.Add(ParseSnapshot(
                                    outlet,
                                    onlineTelemetry.RootElement,
                                    meterTelemetry == null ? (JsonElement?)null : meterTelemetry.RootElement,
                                    attributes.RootElement));
                            }

                            return GetSnapshotsResult.Success(snapshots.ToArray());
                        }
                    }
                },
                GetSnapshotsResult.Failure);
        }

        /// <summary>
        /// Writes a single boolean server-scope attribute named exactly `outletKey`, for example
        /// {"o1":true}.
        /// </summary>
        public SetPowerResult SetPower(string assetId, string outletKey, bool power)
        {
            return Execute(
                async () =>
                {
                    ValidateWriteKeys(assetId, outletKey);
                    EnsureAuthenticated();
                    var values = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        [outletKey] = power
                    };
                    await WriteAttributesAsync(assetId, values).ConfigureAwait(false);
                    return SetPowerResult.Success();
                },
                SetPowerResult.Failure);
        }

        /// <summary>
        /// Writes `ch_limit_` plus the outlet key as a JSON number. Zero is allowed, and a negative
        /// value is rejected before the authentication check.
        /// </summary>
        public SetLimitResult SetLimit(string assetId, string outletKey, decimal absoluteKwh)
        {
            return Execute(
                async () =>
                {
                    ValidateWriteKeys(assetId, outletKey);
                    if (absoluteKwh < 0)
                    {
                        throw Failure(ClientErrorCode.InvalidArgument, "The absolute energy limit cannot be negative.");
                    }

                    EnsureAuthenticated();
                    var values = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["ch_limit_" + outletKey] = absoluteKwh
                    };
                    await WriteAttributesAsync(assetId, values).ConfigureAwait(false);
                    return SetLimitResult.Success();
                },
                SetLimitResult.Failure);
        }

        /// <summary>
        /// Both attributes go in one POST body, so the power state and the limit are written by a
        /// single request.
        /// </summary>
        public SetPowerAndLimitResult SetPowerAndLimit(string assetId, string outletKey, bool power, decimal absoluteKwh)
        {
            return Execute(
                async () =>
                {
                    ValidateWriteKeys(assetId, outletKey);
                    if (absoluteKwh < 0)
                    {
                        throw Failure(ClientErrorCode.InvalidArgument, "The absolute energy limit cannot be negative.");
                    }

                    EnsureAuthenticated();
                    var values = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        [outletKey] = power,
                        ["ch_limit_" + outletKey] = absoluteKwh
                    };
                    await WriteAttributesAsync(assetId, values).ConfigureAwait(false);
                    return SetPowerAndLimitResult.Success();
                },
                SetPowerAndLimitResult.Failure);
        }

        /// <summary>
        /// Idempotent. It disposes the HttpClient and wipes every credential and token, and
        /// afterwards every operation, including Initialize, fails with ClientDisposed.
        /// </summary>
        public void Close()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _httpClient?.Dispose();
                _httpClient = null;
                _accessToken = null;
                _refreshToken = null;
                _username = null;
                _password = null;
                _baseUri = null;
                _disposed = true;
            }
        }

        /// <summary>
        /// Runs an async body synchronously while holding `_gate`. The awaits inside the bodies use
        /// ConfigureAwait(false), so their continuations do not need the blocked calling thread.
        /// Every exception, including validation failures, reaches the caller through the `failure`
        /// factory and is never rethrown.
        /// </summary>
        private TResult Execute<TResult>(Func<Task<TResult>> operation, Func<Error, TResult> failure) where TResult : ResultBase
        {
            lock (_gate)
            {
                try
                {
                    return operation().GetAwaiter().GetResult();
                }
                catch (Exception exception)
                {
                    return failure(ToError(exception));
                }
            }
        }

        /// <summary>
        /// Being disposed is checked before being uninitialized, so a closed client always reports
        /// ClientDisposed.
        /// </summary>
        private void EnsureInitialized()
        {
            if (_disposed)
            {
                throw Failure(ClientErrorCode.ClientDisposed, "The client has been closed.");
            }

            if (!_initialized || _httpClient == null || _baseUri == null)
            {
                throw Failure(ClientErrorCode.InvalidConfiguration, "The client has not been initialized.");
            }
        }

        /// <summary>
        /// Checks only that an access token is present locally. An expired token is detected later
        /// by the server's 401 in SendProtectedJsonAsync.
        /// </summary>
        private void EnsureAuthenticated()
        {
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(_accessToken))
            {
                throw Failure(ClientErrorCode.NotAuthenticated, "The client is not authenticated.");
            }
        }

        private static void ValidateAssetId(string assetId)
        {
            if (string.IsNullOrWhiteSpace(assetId))
            {
                throw Failure(ClientErrorCode.InvalidArgument, "An asset ID is required.");
            }
        }

        private static void ValidateWriteKeys(string assetId, string outletKey)
        {
            ValidateAssetId(assetId);
            if (string.IsNullOrWhiteSpace(outletKey))
            {
                throw Failure(ClientErrorCode.InvalidArgument, "An outlet key is required.");
            }
        }

        /// <summary>
        /// Sends the request unauthenticated, so a rejection from the server surfaces as
        /// AuthenticationFailed together with its HTTP status and server error code.
        /// </summary>
        private async Task LoginCoreAsync(string username, string password)
        {
            var body = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["username"] = username,
                ["password"] = password
            };
            using (JsonDocument response = await SendOnceAsync(HttpMethod.Post, "api/auth/login", body, false).ConfigureAwait(false))
            {
                StoreTokenPair(response);
            }
        }

        /// <summary>
        /// Exchanges the stored refresh token for a new token pair. Success replaces both tokens,
        /// and failure leaves them as they were.
        /// </summary>
        private async Task RefreshCoreAsync()
        {
            if (string.IsNullOrWhiteSpace(_refreshToken))
            {
                throw Failure(ClientErrorCode.AuthenticationFailed, "No refresh token is available.");
            }

            var body = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["refreshToken"] = _refreshToken!
            };
            using (JsonDocument response = await SendOnceAsync(HttpMethod.Post, "api/auth/token", body, false).ConfigureAwait(false))
            {
                StoreTokenPair(response);
            }
        }

        /// <summary>
        /// If the refresh succeeds, the method returns at once. Otherwise it logs in again with the
        /// stored credentials. If no credentials are stored, the refresh error is thrown. If the
        /// re-login also fails, the login error is thrown and the refresh error is discarded.
        /// </summary>
        private async Task RenewSessionAsync()
        {
            Error refreshError = null;
            try
            {
                await RefreshCoreAsync().ConfigureAwait(false);
                return;
            }
            catch (Exception refreshException)
            {
                refreshError = ToError(refreshException);
            }

            if (string.IsNullOrWhiteSpace(_username) || string.IsNullOrWhiteSpace(_password))
            {
                throw new ClientFailure(refreshError ?? new Error(ClientErrorCode.AuthenticationFailed, "Session renewal failed and login credentials are unavailable."));
            }

            try
            {
                await LoginCoreAsync(_username!, _password!).ConfigureAwait(false);
            }
            catch (Exception loginException)
            {
                throw new ClientFailure(ToError(loginException));
            }
        }

        /// <summary>
        /// Retries at most once, and only for HTTP 401 carrying server error code 11. Any other
        /// failure, or a failure of the retry itself, propagates unchanged.
        /// </summary>
        private async Task<JsonDocument> SendProtectedJsonAsync(HttpMethod method, string path, object body)
        {
            EnsureAuthenticated();

            try
            {
                return await SendOnceAsync(method, path, body, true).ConfigureAwait(false);
            }
            catch (ClientFailure failure) when (failure.Error.HttpStatusCode == 401 && failure.Error.ServerErrorCode == 11)
            {
                await RenewSessionAsync().ConfigureAwait(false);
                return await SendOnceAsync(method, path, body, true).ConfigureAwait(false);
            }
        }

        private async Task<JsonDocument> SendOnceAsync(HttpMethod method, string path, object body, bool authenticated)
        {
            EnsureInitialized();

            using (var request = new HttpRequestMessage(method, new Uri(_baseUri!, path)))
            {
                if (authenticated)
                {
                    if (string.IsNullOrWhiteSpace(_accessToken))
                    {
                        throw Failure(ClientErrorCode.NotAuthenticated, "The client is not authenticated.");
                    }

                    // The token goes in an X-Authorization header with a "Bearer " prefix.
                    // TryAddWithoutValidation adds the value without the typed header parsing.
                    request.Headers.TryAddWithoutValidation("X-Authorization", "Bearer " + _accessToken);
                }

                if (body != null)
                {
                    // The body is serialized by runtime type, so dictionary values become JSON
                    // booleans and numbers, for example {"ch_limit_o1":2.5}.
                    request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                }

                using (HttpResponseMessage response = await _httpClient!.SendAsync(request).ConfigureAwait(false))
                {
                    // The body is read before the status check so that a rejected response can
                    // still supply its server error code.
                    string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        int? serverErrorCode = TryReadServerErrorCode(responseText);
                        // Unauthenticated calls are only login and refresh, so their rejections
                        // are classed as AuthenticationFailed. Other rejections are HttpError, and
                        // both keep the HTTP status for the retry test.
                        int defaultCode = authenticated ? ClientErrorCode.HttpError : ClientErrorCode.AuthenticationFailed;
                        string message = authenticated
                            ? "The API request was rejected."
                            : "Authentication request was rejected.";
                        throw new ClientFailure(new Error(defaultCode, message, (int)response.StatusCode, serverErrorCode));
                    }

                    // Callers that need data treat a null result as an error. WriteAttributesAsync
                    // ignores the result, so an empty 2xx body counts as success.
                    if (string.IsNullOrWhiteSpace(responseText))
                    {
                        return null;
                    }

                    try
                    {
                        return JsonDocument.Parse(responseText);
                    }
                    catch (JsonException)
                    {
                        throw Failure(ClientErrorCode.InvalidResponse, "The API returned invalid JSON.");
                    }
                }
            }
        }

        /// <summary>
        /// Both tokens must be non-blank strings. If either check fails, neither field is changed
        /// and the call throws AuthenticationFailed.
        /// </summary>
        private void StoreTokenPair(JsonDocument response)
        {
            JsonElement token;
            JsonElement refreshToken;
            if (response == null ||
                response.RootElement.ValueKind != JsonValueKind.Object ||
                !response.RootElement.TryGetProperty("token", out token) ||
                token.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(token.GetString()) ||
                !response.RootElement.TryGetProperty("refreshToken", out refreshToken) ||
                refreshToken.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(refreshToken.GetString()))
            {
                throw Failure(ClientErrorCode.AuthenticationFailed, "The authentication response did not contain both tokens.");
            }

            _accessToken = token.GetString();
            _refreshToken = refreshToken.GetString();
        }

        /// <summary>
        /// Reads the `site_configuration` server attribute. Its value may be a JSON object or a
        /// string containing JSON, and each object-valued property becomes one outlet.
        /// </summary>
        private async Task<OutletInfo[]> GetOutletsCoreAsync(string assetId)
        {
            string path = "api/plugins/telemetry/ASSET/" + Uri.EscapeDataString(assetId) +
                "/values/attributes/SERVER_SCOPE?keys=site_configuration";
            using (JsonDocument attributes = await SendProtectedJsonAsync(HttpMethod.Get, path, null).ConfigureAwait(false))
            {
                if (attributes == null || attributes.RootElement.ValueKind != JsonValueKind.Array)
                {
                    throw Failure(ClientErrorCode.MissingData, "The site_configuration response was missing.");
                }

                JsonElement configurationValue = default;
                bool found = false;
                // The first entry whose key matches is used, and any later duplicates are ignored.
                foreach (JsonElement attribute in attributes.RootElement.EnumerateArray())
                {
                    JsonElement key;
                    if (attribute.ValueKind == JsonValueKind.Object &&
                        attribute.TryGetProperty("key", out key) &&
                        key.ValueKind == JsonValueKind.String &&
                        string.Equals(key.GetString(), "site_configuration", StringComparison.Ordinal) &&
                        attribute.TryGetProperty("value", out configurationValue))
                    {
                        found = true;
                        break;
                    }
                }

                // A matching entry whose value is JSON null is treated the same as a missing
                // entry.
                if (!found || configurationValue.ValueKind == JsonValueKind.Null || configurationValue.ValueKind == JsonValueKind.Undefined)
                {
                    throw Failure(ClientErrorCode.MissingData, "site_configuration was not present for this asset.");
                }

                // When the value is a string, `configurationValue` points into this parsed
                // document, so the document is disposed in finally only after the outlets have
                // been built.
                JsonDocument configurationDocument = null;
                try
                {
                    if (configurationValue.ValueKind == JsonValueKind.String)
                    {
                        try
                        {
                            configurationDocument = JsonDocument.Parse(configurationValue.GetString() ?? string.Empty);
                            configurationValue = configurationDocument.RootElement;
                        }
                        catch (JsonException)
                        {
                            throw Failure(ClientErrorCode.InvalidResponse, "site_configuration contained invalid JSON.");
                        }
                    }

                    if (configurationValue.ValueKind != JsonValueKind.Object)
                    {
                        throw Failure(ClientErrorCode.InvalidResponse, "site_configuration was not a JSON object.");
                    }

                    var outlets = new List<OutletInfo>();
                    // The property name is the outlet key. The fields "d", "dn" and "c" are
                    // optional, and entries whose value is not an object are skipped.
                    foreach (JsonProperty outlet in configurationValue.EnumerateObject())
                    {
                        if (outlet.Value.ValueKind == JsonValueKind.Object)
                        {
                            string deviceId = GetOptionalString(outlet.Value, "d");
                            string deviceName = GetOptionalString(outlet.Value, "dn");
                            int? channel = GetOptionalInt32(outlet.Value, "c");
                            outlets.Add(new OutletInfo(outlet.Name, deviceId, deviceName, channel));
                        }
                    }

                    // Outlets are sorted by device name with ordinal comparison, then by channel,
                    // with a missing channel counted as 0. Channels 2, none and 1 on the same
                    // device therefore come out as none, 1, 2. OrderBy is stable, so ties keep
                    // their configuration order.
                    return outlets.OrderBy(outlet => outlet.DeviceName, StringComparer.Ordinal)
                        .ThenBy(outlet => outlet.HasChannel ? outlet.Channel : 0)
                        .ToArray();
                }
                finally
                {
                    configurationDocument?.Dispose();
                }
            }
        }

        /// <summary>
        /// Each value comes with a has-flag, so a default such as false or "" is never confused
        /// with a value actually reported by the server.
        /// </summary>
        private static OutletSnapshot ParseSnapshot(OutletInfo outlet, JsonElement onlineTelemetry, JsonElement? meterTelemetry, JsonElement? attributes)
        {
            string meterKwh = string.Empty;
            bool hasMeterKwh = false;
            long meterTimestamp = 0;
            bool hasMeterTimestamp = false;

            bool online = false;
            bool hasOnline = false;
            long onlineTimestamp = 0;
            bool hasOnlineTimestamp = false;

            bool power = false;
            bool hasPower = false;

            string absoluteLimit = string.Empty;
            bool hasAbsoluteLimit = false;

            if (onlineTelemetry.ValueKind == JsonValueKind.Object)
            {
                string rawOnline;
                ReadTelemetry(
                    onlineTelemetry,
                    outlet.Key + "_online",
                    out rawOnline,
                    out hasOnline,
                    out onlineTimestamp,
                    out hasOnlineTimestamp,
                    true);
                bool parsedOnline;
                // A value that is present but does not parse as a boolean is reported as absent
                // rather than as offline.
                if (hasOnline && bool.TryParse(rawOnline, out parsedOnline))
                {
                    online = parsedOnline;
                }
                else
                {
                    hasOnline = false;
                }
            }

            // The meter is read only when the outlet is online, matching the filter used to build
            // the meter request, so offline outlets never show a meter value.
            if (online && meterTelemetry.HasValue && meterTelemetry.Value.ValueKind == JsonValueKind.Object)
            {
                ReadTelemetry(meterTelemetry.Value, outlet.Key, out meterKwh, out hasMeterKwh, out meterTimestamp, out hasMeterTimestamp, false);
            }

            if (attributes.HasValue && attributes.Value.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement attribute in attributes.Value.EnumerateArray())
                {
                    JsonElement key;
                    JsonElement value;
                    if (attribute.ValueKind != JsonValueKind.Object ||
                        !attribute.TryGetProperty("key", out key) ||
                        key.ValueKind != JsonValueKind.String ||
                        !attribute.TryGetProperty("value", out value))
                    {
                        continue;
                    }

                    // Power is accepted only as a JSON true or false value. A string "true" under
                    // the outlet key is ignored.
                    string keyName = key.GetString();
                    if (string.Equals(keyName, outlet.Key, StringComparison.Ordinal) &&
                        (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False))
                    {
                        power = value.ValueKind == JsonValueKind.True;
                        hasPower = true;
                        continue;
                    }

                    string numeric;
                    // The limit may be a number or a numeric string. The loop does not stop at a
                    // match, so if the key appears twice the later entry wins.
                    if (string.Equals(keyName, "ch_limit_" + outlet.Key, StringComparison.Ordinal) && TryGetDecimalString(value, out numeric))
                    {
                        absoluteLimit = numeric;
                        hasAbsoluteLimit = true;
                    }
                }
            }

            return new OutletSnapshot(
                outlet,
                meterKwh,
                hasMeterKwh,
                meterTimestamp,
                hasMeterTimestamp,
                online,
                hasOnline,
                onlineTimestamp,
                hasOnlineTimestamp,
                power,
                hasPower,
                absoluteLimit,
                hasAbsoluteLimit);
        }

        /// <summary>
        /// Treats only values that parse as true as online. bool.TryParse ignores case and
        /// surrounding whitespace, so " True " counts.
        /// </summary>
        internal static bool ShouldReadMeter(string onlineValue)
        {
            bool online;
            return bool.TryParse(onlineValue, out online) && online;
        }

        /// <summary>
        /// Expects a root of the form {key:[{"ts":...,"value":...},...]} and takes the last array
        /// element as the latest sample. Every early return leaves the has-flags false.
        /// </summary>
        private static void ReadTelemetry(
            JsonElement root,
            string key,
            out string value,
            out bool hasValue,
            out long timestamp,
            out bool hasTimestamp,
            bool booleanValue)
        {
            value = string.Empty;
            hasValue = false;
            timestamp = 0;
            hasTimestamp = false;

            JsonElement samples;
            if (!root.TryGetProperty(key, out samples) || samples.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            JsonElement latest = default;
            bool found = false;
            foreach (JsonElement sample in samples.EnumerateArray())
            {
                latest = sample;
                found = true;
            }

            if (!found || latest.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            JsonElement valueElement;
            if (!latest.TryGetProperty("value", out valueElement))
            {
                return;
            }

            if (valueElement.ValueKind == JsonValueKind.Null || valueElement.ValueKind == JsonValueKind.Undefined)
            {
                return;
            }

            // Boolean mode accepts JSON booleans and strings that parse as booleans. A number
            // becomes its raw text, fails bool.TryParse, and is dropped.
            if (booleanValue)
            {
                string boolValue = GetScalarString(valueElement) ?? string.Empty;
                bool ignored;
                if (!bool.TryParse(boolValue, out ignored))
                {
                    return;
                }

                value = boolValue;
            }
            else
            {
                // Numbers are normalized through decimal. For example, 1e2 becomes "100" and the
                // string "12.50" stays "12.50", because decimal keeps its scale.
                string numeric;
                if (!TryGetDecimalString(valueElement, out numeric))
                {
                    return;
                }

                value = numeric;
            }

            // The value counts as found even without a timestamp. `ts` is used only if it is a
            // number that fits in a 64-bit integer.
            hasValue = true;
            JsonElement timestampElement;
            long parsedTimestamp;
            if (latest.TryGetProperty("ts", out timestampElement) && timestampElement.ValueKind == JsonValueKind.Number && timestampElement.TryGetInt64(out parsedTimestamp))
            {
                timestamp = parsedTimestamp;
                hasTimestamp = true;
            }
        }

        /// <summary>
        /// The response body is parsed and disposed unread. Success means a 2xx status, which
        /// SendOnceAsync has already enforced.
        /// </summary>
        private async Task WriteAttributesAsync(string assetId, Dictionary<string, object> values)
        {
            string path = "api/plugins/telemetry/ASSET/" + Uri.EscapeDataString(assetId) + "/attributes/SERVER_SCOPE";
            using (JsonDocument response = await SendProtectedJsonAsync(HttpMethod.Post, path, values).ConfigureAwait(false))
            {
            }
        }

        /// <summary>
        /// Clears the session state but keeps the HttpClient and base address, so the client stays
        /// initialized.
        /// </summary>
        private void ClearSession()
        {
            _accessToken = null;
            _refreshToken = null;
            _username = null;
            _password = null;
        }

        /// <summary>
        /// Returns null when the property is missing or not a JSON string. It performs no
        /// conversion from numbers.
        /// </summary>
        private static string GetOptionalString(JsonElement element, string name)
        {
            JsonElement value;
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out value) || value.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return value.GetString();
        }

        /// <summary>
        /// Converts a scalar to text and returns null for objects, arrays and null. Numbers keep
        /// their exact raw JSON form.
        /// </summary>
        private static string GetScalarString(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.Number:
                    return value.GetRawText();
                case JsonValueKind.True:
                    return "true";
                case JsonValueKind.False:
                    return "false";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Accepts a JSON integer or a string containing an integer, for example 3 or "3". Values
        /// that are fractional or outside the Int32 range give null.
        /// </summary>
        private static int? GetOptionalInt32(JsonElement element, string name)
        {
            JsonElement value;
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out value))
            {
                return null;
            }

            int parsed;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out parsed))
            {
                return parsed;
            }

            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// Accepts a JSON number or a numeric string that fits in decimal and returns its
        /// invariant-culture text. For example, "abc" or a value beyond the decimal range returns
        /// false with `result` empty.
        /// </summary>
        private static bool TryGetDecimalString(JsonElement value, out string result)
        {
            result = string.Empty;
            decimal number;
            if (value.ValueKind == JsonValueKind.Number && decimal.TryParse(value.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                result = number.ToString(CultureInfo.InvariantCulture);
                return true;
            }

            if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                result = number.ToString(CultureInfo.InvariantCulture);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads `errorCode` from an error body as a number or numeric string. A body that is not
        /// JSON, or has no usable code, gives null, so the failure keeps only its HTTP status.
        /// </summary>
        private static int? TryReadServerErrorCode(string responseText)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(responseText))
                {
                    JsonElement root = document.RootElement;
                    JsonElement errorCode;
                    if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("errorCode", out errorCode))
                    {
                        int parsed;
                        if (errorCode.ValueKind == JsonValueKind.Number && errorCode.TryGetInt32(out parsed))
                        {
                            return parsed;
                        }

                        if (errorCode.ValueKind == JsonValueKind.String && int.TryParse(errorCode.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                        {
                            return parsed;
                        }
                    }
                }
            }
            catch (JsonException)
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Wraps a code and message in the exception type that ToError unwraps unchanged, so
        /// validation failures keep their specific codes.
        /// </summary>
        private static ClientFailure Failure(int code, string message)
        {
            return new ClientFailure(new Error(code, message));
        }

        /// <summary>
        /// A ClientFailure passes its own Error through. Other exceptions are classified by type,
        /// with TaskCanceledException, which is thrown on HttpClient timeout, mapped to Timeout and
        /// anything unrecognized mapped to UnexpectedError.
        /// </summary>
        private static Error ToError(Exception exception)
        {
            var failure = exception as ClientFailure;
            if (failure != null)
            {
                return failure.Error;
            }

            if (exception is TaskCanceledException || exception is TimeoutException)
            {
                return new Error(ClientErrorCode.Timeout, "The API request timed out.");
            }

            if (exception is HttpRequestException)
            {
                return new Error(ClientErrorCode.NetworkError, "The API request could not reach the server.");
            }

            if (exception is JsonException)
            {
                return new Error(ClientErrorCode.InvalidResponse, "The API returned invalid JSON.");
            }

            return new Error(ClientErrorCode.UnexpectedError, "An unexpected client error occurred.");
        }
    }
}
