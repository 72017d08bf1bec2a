/*
 * Calls a controller's REST API through an IRestFetcher for login, on-boarding, OTP,
 * authorization, certificates, identity provider lookup, device script download, log upload and
 * logout. Most calls build a Bearer header from the claims token and go through Request, which
 * turns an HTTP 406 into ControllerApiVersionIncompatibleException. Authentication replies pass
 * through RequestAuthenticationResponse, which drops device scripts unless a signed Verified DNS
 * Names JWT lists this controller's hostname or its SHA-256 hash. The only mutable state is
 * _oldController: once a POST for OTP seed setup is refused, this instance uses the GET form from
 * then on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Client.Logic.Communication.Interfaces;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;
using IOException = System.IO.IOException;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerFetcher : IControllerFetcher, IDisposable
    {
        /// <summary>
        /// Paths are relative; each call puts the HTTP method and a colon in front before handing
        /// it to the fetcher, e.g. "POST:/authentication/".
        /// </summary>
        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        /// <summary>
        /// {0} is filled by string.Format with the provider Guid in its default hyphenated form;
        /// only the GET fallback uses this query-string form.
        /// </summary>
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";

        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";

        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";

        private const string UriCaCertificate = "/certificate-authority/ca/";
        /// <summary>
        /// Resolves to "/certificate-authority/ca/next".
        /// </summary>
        private const string UriNextCaCertificate = UriCaCertificate + "next";

        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";

        private const string UriDeviceScriptsDownload = "/device-scripts/download";

        /// <summary>
        /// {0} is the upload id and {1} the hostname passed to UploadLogsAsync, not _hostname;
        /// neither value is escaped before formatting.
        /// </summary>
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";
        
        private const string UriLogout = "/authentication/logout/";
        
        /// <summary>
        /// Starts false and is set true the first time the POST seed endpoint answers with
        /// HttpNotAllowedException; nothing resets it, so the instance keeps using GET.
        /// </summary>
        private bool _oldController;
        
        /// <summary>
        /// Used only to check Verified DNS Names JWTs, both as plain text and as its SHA-256 hash.
        /// </summary>
        private readonly string _hostname;
        private readonly IRestFetcher _fetcher;

        /// <summary>
        /// Does not connect; Connect must be called for that, and Dispose disposes the given
        /// fetcher, so this instance owns it.
        /// </summary>
        public ControllerFetcher(IRestFetcher fetcher, string hostname)
        {
            _fetcher = fetcher;
            _hostname = hostname;
        }

        public void Connect()
        {
            _fetcher.Connect();
        }

        public void Dispose()
        {
            _fetcher?.Dispose();
        }

        /// <summary>
        /// claimsToken must be non-null because its Token is read; the device claims token is added
        /// as UntrustedClaimsToken only when supplied.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken,
            DeviceClaimsToken deviceClaimsToken = null)
        {
            AuthTokenContract authTokenContract;

            if (deviceClaimsToken != null)
            {
                authTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token,
                    UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
                };
            }
            else
            {
                authTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token
                };
            }

            var authorizationHeader =
                new AuthorizationHeader
                {
                    Authorization = CreateAuthorizationBearer(authTokenContract)
                };

            // Only the header length is logged, never the token text.
            Log.Debug($"AuthorizationHeader size={authorizationHeader.Authorization.Length}");

            return authorizationHeader;
        }

        /// <summary>
        /// Header is "Bearer " plus Base64 of the UTF-8 JSON; Base64 uses 4 characters per 3 bytes,
        /// so 100 JSON bytes give 136 characters and a 143-character header.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
        {
            var jsonUtf8Bytes = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
            return "Bearer " + Convert.ToBase64String(jsonUtf8Bytes);
        }

        /// <summary>
        /// location already carries the method prefix. Only HttpNotAcceptableException is
        /// translated; every other exception from the fetcher reaches the caller unchanged.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader header = null, int extraTimeout = 0)
            where TOut : new() // Trying to create an instance, so checking if it has a default constructor.
        {
            try
            {
                return _fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
            }
            catch (HttpNotAcceptableException ex)
            {
                // The 406 body is parsed into an error contract and attached, so callers can read
                // why the controller rejected the API version.
                var errorContract = NotAcceptableRestErrorContract.FromBody(ex.Body);
                throw new ControllerApiVersionIncompatibleException(ex.Message, ex, errorContract);
            }
        }

        public void ResetConnection()
        {
            _fetcher.ResetConnection();
        }

        /// <summary>
        /// Tries the first embedded public key, then the test key if the signature check throws
        /// CryptographicException. The flag tells the caller which key verified the token. Failure
        /// with both keys, or a FormatException from either attempt, yields (null, false); other
        /// exception types are not caught.
        /// </summary>
        private static (VerifiedDnsNamesContract verifiedDnsNamesContract, bool isTestKeySignature)
            VerifyAndParseVerifiedDnsNamesJwt(string jwt)
        {
            try
            {
                try
                {
                    var verifiedDnsNamesContract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt,
                        @"-----BEGIN PUBLIC KEY-----
MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq
ny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY
sAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv
j6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1
LGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE
7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c
Z/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY
h+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF
d/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn
h/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu
Mrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw
F4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==
-----END PUBLIC KEY-----");

                    // false means the first key verified the signature.
                    return (verifiedDnsNamesContract, false);
                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    try
                    {
                        Log.Warn($"Failed to verify Verified DNS Names JWT. {e.Message}. Will try with the test key.");

                        var verifiedDnsNamesContract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt,
                            @"-----BEGIN PUBLIC KEY-----
MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAtAAi7b2wq9tyczYO1JYc
e71ieFC74/VgcvyQa9S7zJ5mog8W7k5kMx98TpXPMAR+979W9uVFqHVprAYuPD4v
9MKy5MRwyCoknvLK3aisB9Gt89uIx/jYeauoZNdWXXEvVL5IkHa4Y92qY1yuWh47
jHnxzP4DhRkYvkC/p6hLQWNCN8hmcCxMEFScvHE2/0S/FCLQevTSYpQ9GI6RXZeo
vEMhsU8uLzS3Serb1IbemLrPO73mBzZXxRlGFuMdwmJ1thtN5Aj/mMAr6pyDN2V3
UjpqH4jLAGvTcwDzL5bAD2HS69H5DseLP79/KxkWcdewYy+lqGW78cqmNSQMmqgK
4sATbuwnnyMvbpBVQFKjjU8Oy8POi3xwUfWAuKiSu4gHZX2UtJlpgVnOGaoDbmwE
I8WuqgbVPjrRVtZ6kmhT305h8hKoLDlYv34KauYeFsz2WBFdj95KULsQxWVIrZlA
vE0Fp4h30Lw0SOMyEL/3VarLEHwDbDqK/2pmu70WtZ9q7kcT4pwLHPRvzF79+BX/
+mvJImgmmbsixTvkNrRLTF3Z/EWvqOEbboZTjk19/t8HVvp1YkZoRXtlHwWhwKpZ
uXLvyz/b3LG4MS3l1s3HzSnntp2HTCUNtiELBFBOMwlqpm6HzyutT1mNRLTIW7+J
MRrFkhPQTRUra1HH26mdPu8CAwEAAQ==
-----END PUBLIC KEY-----");

                        // true makes the caller apply the seven-day limit for test-key tokens.
                        return (verifiedDnsNamesContract, true);
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        Log.Warn($"Failed to verify Verified DNS Names JWT with the test key as well. {e.Message}. Ignoring it.");
                    }
                }
            }
            catch (FormatException e)
            {
                Log.Warn($"Format error on Verified DNS Names JWT. {e.Message}. Ignoring it.");
            }

            // Reached only after both keys failed or the token was malformed; a null contract
            // makes the caller skip this JWT.
            return (null, false);
        }

        /// <summary>
        /// Returns true at the first JWT that verifies, is not expired, passes the test-key limit
        /// and lists the hostname or its hash. An empty list, or JWTs that all fail, yields false.
        /// </summary>
        private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
        {
            // Hashed once before the loop, since every JWT is compared against the same value.
            var controllerHostnameHash = Crypto.ComputeSha256Hash(_hostname);
            Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. Hostname: {_hostname}, Hash: {controllerHostnameHash}");

            foreach (var verifiedDnsNamesJwt in verifiedDnsNamesJwts)
            {
                var (verifiedDnsNamesContract, isTestKeySignature) = VerifyAndParseVerifiedDnsNamesJwt(verifiedDnsNamesJwt);
                if (verifiedDnsNamesContract == null) continue;

                Log.Debug($@"Successfully verified Verified DNS Names JWT. Expiration: {verifiedDnsNamesContract.Expiration}, " +
                    $"Names: {verifiedDnsNamesContract.Names.ToArrayString()}, Hashes: {verifiedDnsNamesContract.Hashes.ToArrayString()}");

                // Expired tokens are skipped, not treated as failure of the whole list.
                if (verifiedDnsNamesContract.Expiration < DateTime.UtcNow)
                {
                    Log.Warn($"Verified DNS Names JWT is expired. Ignoring it.");
                    continue;
                }

                // Example: a test-key token expiring in 10 days gives TotalDays 10 > 7 and is
                // skipped; one expiring in 3 days is accepted, as is one at exactly 7 days.
                if (isTestKeySignature && (verifiedDnsNamesContract.Expiration - DateTime.UtcNow).TotalDays > 7)
                {
                    Log.Warn($"Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                    continue;
                }

                // A match on either the plain hostname or its hash is enough.
                if (verifiedDnsNamesContract.Names.Contains(_hostname)) return true;
                if (verifiedDnsNamesContract.Hashes.Contains(controllerHostnameHash)) return true;
            }

            return false;
        }

        /// <summary>
        /// Posts the contract, parses the claims token and filters device scripts; the "POST:"
        /// prefix is added here, so callers pass a bare path.
        /// </summary>
        private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract,
            AuthorizationHeader authorizationHeader,
            string location,
            int extraTimeout = 0)
        {
            var authenticationResponse = Request<AuthenticationResponseContract, TContract>("POST:" + location,
                authenticationContract, authorizationHeader, extraTimeout);

            // Parsed before any script check, so a bad claims token throws before filtering.
            var claimsToken = TokenParser.ParseClaimsToken(authenticationResponse.ClaimsToken);

            var onDemandClaims = authenticationResponse.OnDemandClaims;
            var deviceScriptChecksums = authenticationResponse.DeviceScriptChecksums;

            // With no checksums the DNS-name check is not run and on-demand claims are returned as
            // received.
            if (deviceScriptChecksums.Count > 0)
            {
                if (authenticationResponse.VerifiedDnsNamesJwts.Count == 0)
                {
                    Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
                    // Removes only claims whose Command equals "runScript" exactly; the checksum
                    // list is replaced with an empty one so no scripts are asked for.
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new();
                }
                // Verify the Verified DNS Names JWTs contain the Controller Hostname.
                else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(authenticationResponse.VerifiedDnsNamesJwts))
                {
                    // Same filtering as above, used when JWTs exist but none passes the hostname
                    // check.
                    Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new();
                }
            }

            // Every other response field is passed through unchanged.
            return new AuthenticationData(
                claimsToken,
                onDemandClaims,
                deviceScriptChecksums,
                authenticationResponse.OnBoardingCookie,
                authenticationResponse.DnsServers,
                authenticationResponse.DnsSearchDomains,
                authenticationResponse.BlockLocalDnsRequests,
                authenticationResponse.EnforceWindowsNetworkProfileAsDomain,
                authenticationResponse.PasswordWarning,
                authenticationResponse.InactivityTimeoutMinutes,
                authenticationResponse.NetworkInactivityTimeoutEnabled);
        }

        /// <summary>
        /// The password is sent only on the POST form; the GET fallback has no body and omits it.
        /// </summary>
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            // Skips the POST attempt once this controller has refused it.
            if (_oldController) return OldInitializeOtpSeed(claimsToken, providerId);

            Log.Trace("[InitializeOtpSeed]");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken, null);

            try
            {
                var seedResponse = Request<OtpInitializationResponseContract, object>($"POST:{UriInitializeOtpSeedPost}",
                    new OtpInitializeRequestContract
                    {
                        UserPassword = password,
                        ProviderId = providerId.ToString()
                    }, authorizationHeader);

                return seedResponse.ToSeed();
            }
            catch (HttpNotAllowedException)
            {
                // Set before the retry, so the instance stays on GET even if the GET request then
                // fails.
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
        }

        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            // The provider id goes in the query string, since this request has no body.
            var seedResponse =
                Request<OtpInitializationResponseContract, object>($"GET:{string.Format(UriInitializeOtpSeedGet, providerId)}",
                    null, authorizationHeader);

            return seedResponse.ToSeed();
        }

        /// <summary>
        /// A null claimsToken sends the request without an Authorization header; onBoardingCookie
        /// is copied onto the contract even when null.
        /// </summary>
        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo,
            ClaimsToken claimsToken, string onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");
            var loginContract = provider.CreateAuthenticationContract(deviceInfo);
            loginContract.OnBoardingCookie = onBoardingCookie;

            AuthorizationHeader authorizationHeader = null;
            if (claimsToken != null)
            {
                authorizationHeader = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(loginContract, authorizationHeader, UriAuthentication);
        }


        /// <summary>
        /// Uses GET with no body and keeps only the new claims token; the rest of the response,
        /// including any scripts, is ignored, so no script filtering happens here.
        /// </summary>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            Log.Debug("Refreshing ClaimsToken");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var authenticationResponse =
                Request<AuthenticationResponseContract, AuthTokenContract>($"GET:{UriAuthenticationRefresh}", null,
                    authorizationHeader);

            return TokenParser.ParseClaimsToken(authenticationResponse.ClaimsToken);
        }

        /// <summary>
        /// Passes 5 as extraTimeout, on top of whatever the fetcher uses by default.
        /// </summary>
        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
        {
            const int longerTimeoutSeconds = 5;
            try
            {
                var authorizationHeader = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
                var authorizationResponse =
                    Request<AuthorizationResponseContract, AuthTokenContract>($"GET:{UriAuthorization}", null,
                        authorizationHeader, longerTimeoutSeconds);
                return TokenParser.ParseAuthorizationData(authorizationResponse);
            }
            // This is a possible System.Text.Json bug.
            // If you try to serialize a class this can happen without telling you which key it found. 
            // deviceClaimsToken was null
            catch (System.ArgumentNullException)
            {
                Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken?.ToString());
                throw;
            }
        }

        /// <summary>
        /// Sent with no Authorization header; the device is identified only by the login contract.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");

            var loginContract = provider.CreateAuthenticationContract(deviceInfo);

            var seedResponse = Request<OtpInitializationResponseContract, LoginContract>($"POST:{UriInitializeOnBoardingOtpSeed}",
                loginContract);

            return seedResponse.ToSeed();
        }

        /// <summary>
        /// The OTP and the RADIUS state travel together in OnBoardingOtp; the reply goes through
        /// the same script filtering as a normal login.
        /// </summary>
        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken,
            DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");

            var loginContract = provider.CreateAuthenticationContract(deviceInfo);
            loginContract.Otp = new OnBoardingOtp {Otp = otp, State = onBoardingRadiusState};

            AuthorizationHeader authorizationHeader = null;
            if (claimsToken != null)
            {
                authorizationHeader = CreateAuthorizationHeader(claimsToken);
            }
            
            return RequestAuthenticationResponse(loginContract, authorizationHeader, UriOnBoardingOtpAuthentication, extraTimeout);
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);

            // A null or empty State selects the plain OtpContract; any other State selects
            // RadiusOtpContract, which also carries State.
            var otpContract =
                string.IsNullOrEmpty(info.State)
                    ? new OtpContract
                    {
                        ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                        Otp = info.Otp,
                        ProviderId = info.RemedyProperties.ProviderId
                    }
                    : new RadiusOtpContract
                    {
                        ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                        Otp = info.Otp,
                        ProviderId = info.RemedyProperties.ProviderId,
                        State = info.State
                    };

            // info.Timeout is used as the extra timeout; only the claims token is returned and the
            // rest of the authentication data is discarded.
            var authenticationData =
                RequestAuthenticationResponse(otpContract,
                    authorizationHeader, UriOtpAuthentication, info.Timeout);

            return authenticationData.ClaimsToken;
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            Log.Debug($"'{info}'");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var enterPasswordContract = new EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties.ProviderId != Guid.Empty
                    ? info.RemedyProperties.ProviderId.ToString()
                    : null
            };

            return RequestAuthenticationResponse(enterPasswordContract,
                authorizationHeader, UriEnterPassword).ClaimsToken;
        }

        /// <summary>
        /// Returns null when the fetcher yields no contract.
        /// </summary>
        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var publicKeyContract = new PublicKeyContract
            {
                PublicKey = publicKey
            };

            var certificateContract =
                Request<CertificateContract, PublicKeyContract>($"POST:{UriSignCertificate}", publicKeyContract,
                    authorizationHeader);

            return certificateContract?.Certificate;
        }

        /// <summary>
        /// Requested with no Authorization header, unlike GetNextCaCertificate.
        /// </summary>
        public string GetCaCertificate()
        {
            Log.Debug("Retrieve CaCertificate");

            var certificateContract = Request<CertificateContract, object>($"GET:{UriCaCertificate}", null);
            return certificateContract?.Certificate;
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            Log.Debug("Retrieve next CaCertificate");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var certificateContract =
                Request<CertificateContract, object>($"GET:{UriNextCaCertificate}", null, authorizationHeader);
            return certificateContract?.Certificate;
        }

        /// <summary>
        /// Uri.EscapeDataString escapes reserved characters, e.g. "a b/c" becomes "a%20b%2Fc"; a
        /// null name makes it throw ArgumentNullException.
        /// </summary>
        public ProviderNameObject GetProviderByName(string name)
        {
            try
            {
                return Request<ProviderNameObject, object>($"GET:{UriProviderNames}{Uri.EscapeDataString(name)}", null);
            }
            catch (HttpNotFoundException)
            {
                // Only a 404 maps to null; other HTTP errors propagate.
                return null;
            }
        }

        /// <summary>
        /// Unlike the lookup by name, an IOException also yields null here.
        /// </summary>
        public ProviderNameObject GetProviderById(Guid id)
        {
            try
            {
                return Request<ProviderNameObject, object>(
                    $"GET:{UriProviderNamesId}{Uri.EscapeDataString(id.ToString())}", null);
            }
            catch (Exception e) when (e is HttpNotFoundException or IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Each name is URL-encoded and repeated as a query parameter: ["a.ps1", "b c"] gives
        /// "?name=a.ps1&amp;name=b+c"; an empty sequence gives "?name=" with an empty value.
        /// </summary>
        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken,
            IEnumerable<string> scriptsToDownload)
        {
            Log.Debug($"Downloading scripts");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);

            var deviceScriptFilesContract =
                Request<DeviceScriptFilesContract, object>(
                    $"GET:{UriDeviceScriptsDownload}?name=" +
                    string.Join("&name=", scriptsToDownload.Select(System.Net.WebUtility.UrlEncode)), null,
                    authorizationHeader);

            return deviceScriptFilesContract.Data;
        }

        /// <summary>
        /// Calls the fetcher directly, so a 406 here is not turned into
        /// ControllerApiVersionIncompatibleException. ConfigureAwait(false) lets the continuation
        /// run without the caller's synchronization context.
        /// </summary>
        public async Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id,
            string controllerHostname)
        {
            Log.Debug($"Uploading logs");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var uri = string.Format(UriUploadLogs, id, controllerHostname);

            await _fetcher.UploadAsync(uri, filePath, authorizationHeader).ConfigureAwait(false);
        }

        public void Logout(ClaimsToken claimsToken)
        {
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            // The response body is discarded; object satisfies the new() constraint on TOut.
            Request<object, object>($"POST:{UriLogout}", null, authorizationHeader);
        }
    }
}
