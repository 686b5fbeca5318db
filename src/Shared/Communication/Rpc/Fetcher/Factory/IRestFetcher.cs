using System;
using System.Threading.Tasks;

namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// A JSON client bound to one HTTPS host. Non-success statuses throw the Shared.Http.Exceptions
/// types (with StatusCode and Body), I/O failures IOException, and a rejected server certificate
/// CertificateInvalidException.
/// </summary>
public interface IRestFetcher : IDisposable
{
    void Connect();

    /// <summary>
    /// location is "METHOD:path"; extraTimeout adds seconds to the request's timeout.
    /// </summary>
    TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout);

    void ResetConnection();

    /// <summary>
    /// Sends the file at filePath to uri, a bare path.
    /// </summary>
    Task UploadAsync(string uri, string filePath, AuthorizationHeader header);
}
