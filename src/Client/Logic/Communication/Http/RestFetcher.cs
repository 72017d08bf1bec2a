/*
 * Sends requests to a controller's base URL through one HttpClient, which ResetConnection
 * replaces. Fetch and Connect use the synchronous Send with a per-request timeout, while
 * UploadAsync streams a file asynchronously; all of them map transport failures through
 * ToTransportException. The TLS callback stores a CertificateInvalidException in a volatile field,
 * because the rejection reaches the caller only as a generic HttpRequestException.
 * ToTransportException then hands out that stored error once, in place of an IOException. HTTP
 * error statuses become HttpException through ThrowOnError after the body has been read.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Communication.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Communication.Http;

/// <summary>
/// IRestFetcher over HTTPS. The server certificate must chain to the given CA certificate; with
/// no CA given any server certificate is taken (the caller then checks what it fetched). The
/// client's API version goes with every request in the Api-Version header.
/// </summary>
public class RestFetcher : IRestFetcher
{
    private readonly Uri _baseUrl;
    private readonly X509Certificate2 _caCertificate;
    private readonly int _timeoutSeconds;
    private readonly int _apiVersion;
    private readonly Func<string> _sourceIp;
    /// <summary>
    /// Not readonly, because ResetConnection swaps it; calls already running keep the instance they
    /// read.
    /// </summary>
    private HttpClient _client;
    /// <summary>
    /// Written by the TLS callback and later read and cleared by ToTransportException, possibly on
    /// another thread.
    /// </summary>
    private volatile CertificateInvalidException _certificateError;

    /// <summary>
    /// caCertificate is PEM or null; sourceIp gives the local address to connect from, or null for
    /// any.
    /// </summary>
    public RestFetcher(Uri baseUrl, string caCertificate, int timeoutSeconds, int apiVersion, Func<string> sourceIp)
    {
        _baseUrl = baseUrl;
        // A null or empty PEM means no CA, and ValidateServerCertificate then takes every
        // certificate.
        _caCertificate = string.IsNullOrEmpty(caCertificate) ? null : X509Certificate2.CreateFromPem(caCertificate);
        _timeoutSeconds = timeoutSeconds;
        _apiVersion = apiVersion;
        _sourceIp = sourceIp;
        _client = CreateClient();
    }

    /// <summary>
    /// Adds no extra timeout. Failures throw exactly as in Fetch, including a stored certificate
    /// error.
    /// </summary>
    public void Connect()
    {
        // Any HTTP answer will do: only the connection and its certificate matter here.
        using var response = Send(new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "/")), 0);
    }

    /// <summary>
    /// The old client is left to finish what it is sending; its idle connections close by
    /// themselves.
    /// </summary>
    public void ResetConnection()
    {
        _client = CreateClient();
    }

    /// <summary>
    /// location has the form "METHOD:path". For example, "POST:/api/login" gives the method POST
    /// and the path /api/login, resolved against the base URL.
    /// </summary>
    public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout) where TOut : new()
    {
        // Without a colon, IndexOf returns -1 and the slice below throws
        // ArgumentOutOfRangeException.
        var separator = location.IndexOf(':');
        var method = new HttpMethod(location[..separator]);
        // A path starting with "/" resolves against the host root, dropping any path in the base
        // URL.
        var request = new HttpRequestMessage(method, new Uri(_baseUrl, location[(separator + 1)..]));
        if (data != null)
        {
            // Serialized by the runtime type of data, so members of derived types are sent too.
            request.Content = new StringContent(JsonSerializer.Serialize(data, data.GetType(), Serializer.DefaultJson), Encoding.UTF8, "application/json");
        }
        AddAuthorization(request, header);

        // The body is read fully before ThrowOnError, so an error message can be taken from it.
        using var response = Send(request, extraTimeout);
        using var reader = new StreamReader(response.Content.ReadAsStream());
        var body = reader.ReadToEnd();
        ThrowOnError(response, body);

        // An empty or whitespace body gives default(TOut), which is null for reference types
        // despite the new() constraint.
        if (string.IsNullOrWhiteSpace(body))
        {
            return default;
        }

        try
        {
            return Serializer.ToObject<TOut>(body);
        }
        catch (JsonException e)
        {
            // Parse failures become FormatException naming the location, with the JsonException
            // kept as the inner exception.
            throw new FormatException($"The answer to '{location}' is not the expected JSON. {e.Message}", e);
        }
    }

    public async Task UploadAsync(string location, string filePath, AuthorizationHeader header)
    {
        // The file stays open until the send completes, because the request streams it.
        await using var file = File.OpenRead(filePath);
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, location))
        {
            Content = new StreamContent(file)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        AddAuthorization(request, header);

        // A log archive may take a while, so an upload gets ten times the normal timeout.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds * 10));
        try
        {
            // Goes to the client directly rather than through Send, so the tenfold timeout
            // applies: a 30 second setting allows 300 seconds. Expiry cancels the token and
            // becomes a timed-out IOException, unless a certificate error is stored.
            using var response = await _client.SendAsync(request, cancellation.Token).ConfigureAwait(false);
            ThrowOnError(response, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            throw ToTransportException(e, location);
        }
    }

    /// <summary>
    /// Disposes only the current client; clients replaced by ResetConnection are not disposed here.
    /// </summary>
    public void Dispose()
    {
        _client.Dispose();
    }

    private HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = ValidateServerCertificate },
            ConnectCallback = ConnectAsync,
            // A redirect (303: the sign-in happens elsewhere) is for the caller to handle.
            AllowAutoRedirect = false
        };
        // The client's own timeout is infinite, so only the per-call CancellationTokenSource
        // limits a request.
        var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        // Set on the client's default headers, and CreateClient runs again on every reset, so
        // every request of every client carries it.
        client.DefaultRequestHeaders.Add("Api-Version", _apiVersion.ToString());
        return client;
    }

    /// <summary>
    /// Connects from the override source address when one is set.
    /// </summary>
    private async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        // Read for each new connection, so a changed source address applies to connections opened
        // after the change.
        var sourceIp = _sourceIp?.Invoke();
        // IPAddress.Parse throws on text that is not an address, which fails the connection
        // attempt.
        var source = string.IsNullOrEmpty(sourceIp) ? null : IPAddress.Parse(sourceIp);
        // With a source, the socket takes that address's family. Without one, the two-argument
        // constructor gives a dual-mode socket that can reach both IPv4 and IPv6 hosts.
        var socket = source == null
            ? new Socket(SocketType.Stream, ProtocolType.Tcp)
            : new Socket(source.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            socket.NoDelay = true;
            if (source != null)
            {
                // Port 0 lets the operating system choose the local port.
                socket.Bind(new IPEndPoint(source, 0));
            }
            await socket.ConnectAsync(context.DnsEndPoint, cancellationToken).ConfigureAwait(false);
            // ownsSocket hands the socket to the stream, so disposing the stream closes it.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // The socket is disposed here only on failure; on success the returned stream owns it.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The default policy errors are not used to decide trust. The chain is rebuilt against the CA
    /// alone, and only a name mismatch is taken from the handshake's result.
    /// </summary>
    private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
        if (_caCertificate == null)
        {
            return true;
        }

        if (certificate == null)
        {
            _certificateError = new CertificateInvalidException(serverIsTrusted: false, "The server sent no certificate.");
            return false;
        }

        using var caChain = new X509Chain();
        // CustomRootTrust makes the configured CA the only trusted root, so a certificate that is
        // valid under the system store still fails unless it chains to this CA.
        caChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        caChain.ChainPolicy.CustomTrustStore.Add(_caCertificate);
        // Revocation is not checked while the chain is built.
        caChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (!caChain.Build(new X509Certificate2(certificate)))
        {
            _certificateError = new CertificateInvalidException(serverIsTrusted: false,
                $"The certificate of '{_baseUrl.Host}' is not issued by the controller's CA.");
            return false;
        }

        // Checked only after the chain succeeded, so the error is marked serverIsTrusted true.
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            _certificateError = new CertificateInvalidException(serverIsTrusted: true,
                $"The certificate of '{_baseUrl.Host}' is not issued for that name.");
            return false;
        }

        return true;
    }

    private HttpResponseMessage Send(HttpRequestMessage request, int extraTimeout)
    {
        // The limit is the base timeout plus extraTimeout; for example, 30 plus 60 gives 90
        // seconds.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds + extraTimeout));
        try
        {
            Log.Trace($"{request.Method} {request.RequestUri}");
            // HttpClient.Send is synchronous and blocks the calling thread until the response
            // headers arrive.
            return _client.Send(request, cancellation.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            throw ToTransportException(e, request.RequestUri?.PathAndQuery);
        }
    }

    private Exception ToTransportException(Exception e, string location)
    {
        // Copied to a local so the check and the return see the same value. Clearing it keeps one
        // certificate error from being reported again for a later, unrelated failure.
        var certificateError = _certificateError;
        if (certificateError != null)
        {
            _certificateError = null;
            return certificateError;
        }

        // A cancellation, which here comes from the timeout token, is reported as a timeout. Other
        // transport errors keep the inner message in the text.
        return e is OperationCanceledException
            ? new IOException($"The request '{location}' to '{_baseUrl.Host}' timed out.", e)
            : new IOException($"The request '{location}' to '{_baseUrl.Host}' failed. {e.Message}", e);
    }

    private static void AddAuthorization(HttpRequestMessage request, AuthorizationHeader header)
    {
        // A missing header or a null Authorization value sends the request without one.
        // TryAddWithoutValidation passes the value exactly as given.
        if (header?.Authorization != null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
        }
    }

    /// <summary>
    /// The message is the "message" of a JSON error body when there is one.
    /// </summary>
    private static void ThrowOnError(HttpResponseMessage response, string body)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The default message, such as "404 Not Found", is kept unless the body is a JSON object
        // with a string "message".
        var message = $"{(int)response.StatusCode} {response.ReasonPhrase}";
        try
        {
            // An empty or non-JSON body makes Parse throw JsonException, which the catch below
            // swallows, so the default message stays.
            using var json = JsonDocument.Parse(body);
            if (json.RootElement.ValueKind == JsonValueKind.Object &&
                json.RootElement.TryGetProperty("message", out var text) && text.ValueKind == JsonValueKind.String)
            {
                message = text.GetString();
            }
        }
        catch (JsonException)
        {
        }

        // The status code, the chosen message and the raw body all go to HttpException.Create.
        throw HttpException.Create((int)response.StatusCode, message, body);
    }
}
