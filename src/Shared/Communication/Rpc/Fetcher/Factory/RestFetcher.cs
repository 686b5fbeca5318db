/*
 * Sends JSON requests, downloads and uploads to one controller over a single HttpClient. OpenAsync
 * opens that client's connections, and ValidateServerCertificate checks their TLS certificates.
 * Fetch and UploadAsync go through Send, which adds the versioned Accept header and the
 * authorization, applies a per-call timeout and maps failure statuses to exception types.
 * ToIOException converts transport failures from every path, and ResetConnection swaps in a fresh
 * client so that later calls open new connections.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// The HTTPS JSON client of one controller. With a CA certificate the server's certificate must
/// chain to it; without one (the first contact, when the CA itself is fetched) any certificate
/// is accepted and the caller checks the CA's fingerprint.
/// </summary>
public class RestFetcher : IRestFetcher
{
    private readonly Uri _baseUrl;
    private readonly X509Certificate2 _caCertificate;
    private readonly int _timeoutSeconds;
    private readonly Func<string> _sourceIp;
    private readonly int _apiVersion;
    private HttpClient _client;

    /// <summary>
    /// sourceIp is asked on each new connection: the local address to connect from, or null.
    /// </summary>
    public RestFetcher(Uri baseUrl, string caCertificate, int timeoutSeconds, Func<string> sourceIp, int apiVersion)
    {
        _baseUrl = new Uri(baseUrl.GetLeftPart(UriPartial.Authority));
        _caCertificate = caCertificate == null ? null : X509Certificate2.CreateFromPem(caCertificate);
        _timeoutSeconds = timeoutSeconds;
        _sourceIp = sourceIp;
        _apiVersion = apiVersion;
        _client = CreateClient();
    }

    private HttpClient CreateClient()
    {
        // OpenAsync opens every new pooled connection, so the source address applies to each one,
        // and every TLS handshake runs the certificate callback.
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(_timeoutSeconds),
            ConnectCallback = (context, cancellationToken) => OpenAsync(context.DnsEndPoint, cancellationToken),
            SslOptions = { RemoteCertificateValidationCallback = ValidateServerCertificate },
        };
        // HttpClient's own timeout is switched off. Each call bounds itself with a cancellation
        // token instead, which lets Send stretch the limit by extraTimeout.
        return new HttpClient(handler) { BaseAddress = _baseUrl, Timeout = Timeout.InfiniteTimeSpan };
    }

    private async ValueTask<Stream> OpenAsync(DnsEndPoint endPoint, CancellationToken cancellationToken)
    {
        // Null or empty means no binding; a string that is not an IP address makes IPAddress.Parse
        // throw.
        var sourceIp = _sourceIp() is { Length: > 0 } address ? IPAddress.Parse(address) : null;
        // With a source address, the socket takes that address's family so that the bind can
        // succeed.
        var socket = sourceIp == null
            ? new Socket(SocketType.Stream, ProtocolType.Tcp)
            : new Socket(sourceIp.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            if (sourceIp != null)
            {
                socket.Bind(new IPEndPoint(sourceIp, 0));
            }

            await socket.ConnectAsync(endPoint, cancellationToken).ConfigureAwait(false);
            // The stream owns the socket, so disposing the stream closes it.
            return new NetworkStream(socket, true);
        }
        catch
        {
            // No stream owns the socket yet, so it is disposed here before the exception is
            // rethrown.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Throws CertificateInvalidException (InvalidCa when the chain does not end at the pinned CA);
    /// the caller finds it among the inner exceptions of the failed request.
    /// </summary>
    private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
        if (_caCertificate == null)
        {
            return true;
        }

        // Of the system's own errors, only a missing certificate or a host-name mismatch is used;
        // the chain itself is rebuilt below.
        if (certificate == null || errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            throw new CertificateInvalidException(message: $"The certificate of '{_baseUrl.Host}' is missing or names another host ({errors}).");
        }

        using var pinnedChain = new X509Chain();
        // CustomRootTrust makes the pinned CA the only accepted root and ignores the system store;
        // revocation is not checked.
        pinnedChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        pinnedChain.ChainPolicy.CustomTrustStore.Add(_caCertificate);
        pinnedChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Build needs an X509Certificate2, so a plain X509Certificate is reloaded from its raw
        // bytes.
        if (!pinnedChain.Build(certificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData())))
        {
            // Joins the chain statuses, such as "UntrustedRoot, PartialChain", for the message.
            var status = string.Join(", ", pinnedChain.ChainStatus.Select(s => s.Status));
            throw new CertificateInvalidException(invalidCa: true, message: $"The certificate of '{_baseUrl.Host}' does not chain to the controller's CA ({status}).");
        }

        return true;
    }

    /// <summary>
    /// Opens one TLS connection, so that an unreachable host or a certificate that does not chain
    /// to the CA shows at once.
    /// </summary>
    public void Connect()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds));
            // Connect is synchronous, so it blocks on the async opener; the token is passed only
            // to that connect.
            var connection = OpenAsync(new DnsEndPoint(_baseUrl.Host, _baseUrl.Port), timeout.Token).AsTask().GetAwaiter().GetResult();
            // This connection is separate from the HttpClient pool and is closed after the
            // handshake. Disposing the SslStream also closes the connection underneath.
            using var stream = new SslStream(connection, false, ValidateServerCertificate);
            stream.AuthenticateAsClient(_baseUrl.Host);
        }
        catch (Exception e)
        {
            // A CertificateInvalidException comes back as itself, which the IOException return
            // type shows it derives from; everything else becomes an IOException.
            throw ToIOException(e);
        }
    }

    public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout)
    {
        // location has the form "METHOD:path", so "POST:api/login" gives method POST and relative
        // path api/login. A location with no colon makes the slice throw.
        var separator = location.IndexOf(':');
        using var request = new HttpRequestMessage(new HttpMethod(location[..separator]), location[(separator + 1)..]);
        if (data != null)
        {
            request.Content = new StringContent(data.ToJson(), Encoding.UTF8, "application/json");
        }

        var body = Send(request, header, extraTimeout);
        try
        {
            // An empty or whitespace body gives default(TOut), which is null for a class.
            return string.IsNullOrWhiteSpace(body) ? default : body.ToObject<TOut>();
        }
        catch (JsonException e)
        {
            // Malformed JSON in a success answer surfaces as a FormatException with the location
            // in its message.
            throw new FormatException($"The answer to '{location}' is not valid JSON: {e.Message}", e);
        }
    }

    /// <summary>
    /// Writes the answer's body to filePath; a status that is not a success throws HttpException.
    /// </summary>
    public async Task DownloadAsync(string uri, string filePath)
    {
        HttpResponseMessage response;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds));
            // ResponseHeadersRead returns as soon as the headers arrive, so the body streams to
            // the file instead of being buffered. The timeout token is passed to this call alone.
            response = await _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            throw ToIOException(e);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // Unlike in Send, any failure status becomes a plain HttpException with no body.
                throw new HttpException((int)response.StatusCode, $"{(int)response.StatusCode} {response.ReasonPhrase}", null);
            }

            // The file is created only after a success status, and File.Create overwrites an
            // existing file.
            await using var file = File.Create(filePath);
            await response.Content.CopyToAsync(file).ConfigureAwait(false);
        }
    }

    public async Task UploadAsync(string uri, string filePath, AuthorizationHeader header)
    {
        await using var file = File.OpenRead(filePath);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StreamContent(file) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Send is synchronous, so Task.Run keeps it off the caller's thread. With extraTimeout 0,
        // the whole upload must finish within the base timeout.
        await Task.Run(() => Send(request, header, 0)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the body of a success answer; other statuses throw their Http*Exception.
    /// </summary>
    private string Send(HttpRequestMessage request, AuthorizationHeader header, int extraTimeout)
    {
        // With _apiVersion 3, the header reads application/json; version=3.
        request.Headers.Accept.ParseAdd($"application/json; version={_apiVersion}");
        if (header != null)
        {
            // Added without validation, so the value is sent exactly as given.
            request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
        }

        // One budget covers both sending and reading the body: 30 base seconds plus 60 extra
        // seconds allows 90.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds + extraTimeout));
        HttpResponseMessage response;
        string body;
        try
        {
            response = _client.Send(request, timeout.Token);
            // The body is read before the status is checked, so error answers can supply their
            // message.
            using var reader = new StreamReader(response.Content.ReadAsStream(timeout.Token));
            body = reader.ReadToEnd();
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            // A timeout arrives as OperationCanceledException and is converted like any other
            // network failure.
            throw ToIOException(e);
        }

        using (response)
        {
            Log.Trace($"{request.Method} {request.RequestUri} -> {(int)response.StatusCode}");
            if (response.IsSuccessStatusCode)
            {
                return body;
            }

            // The error body's message wins; otherwise the status text is used, for example "404
            // Not Found".
            var message = ErrorMessageOf(body) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
            // Any status not listed, such as 403 or 503, becomes a plain HttpException carrying
            // its code.
            throw (int)response.StatusCode switch
            {
                303 => new HttpSeeOtherException(message, body),
                401 => new HttpUnauthorizedException(message, body),
                402 => new HttpLicenseException(message, body),
                404 => new HttpNotFoundException(message, body),
                405 => new HttpNotAllowedException(message, body),
                406 => new HttpNotAcceptableException(message, body),
                412 => new HttpPreconditionFailedException(message, body),
                500 => new HttpInternalServerError(message, body),
                var status => new HttpException(status, message, body),
            };
        }
    }

    private static string ErrorMessageOf(string body)
    {
        try
        {
            // A body that is not JSON, or JSON without a message, gives null, so the status text
            // is used.
            return body.ToObject<RestErrorContract>()?.Message;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private IOException ToIOException(Exception e)
    {
        // Walks the whole inner-exception chain, because a certificate failure thrown in the
        // callback reaches here wrapped by the HTTP or TLS layer.
        for (var inner = e; inner != null; inner = inner.InnerException)
        {
            if (inner is CertificateInvalidException certificateInvalid)
            {
                return certificateInvalid;
            }
        }

        return new IOException($"The controller '{_baseUrl.Authority}' cannot be reached: {e.Message}", e);
    }

    public void ResetConnection()
    {
        var previous = _client;
        // The new client exists before the old one is disposed, so _client never refers to a
        // disposed client. Requests still running on the old client may fail.
        _client = CreateClient();
        previous.Dispose();
    }

    public void Dispose()
    {
        // Disposes only the current client; any client replaced by ResetConnection was disposed at
        // that time.
        _client.Dispose();
    }
}
