using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Communication.Interfaces;

/// <summary>
/// JSON requests to one server. Answers outside 2xx throw the HttpException for the status,
/// transport failures IOException, a rejected server certificate CertificateInvalidException.
/// </summary>
public interface IRestFetcher : IDisposable
{
    /// <summary>
    /// Opens a connection, so the server certificate is checked now.
    /// </summary>
    void Connect();

    /// <summary>
    /// Drops the open connections; the next request opens a new one.
    /// </summary>
    void ResetConnection();

    /// <summary>
    /// location is "METHOD:path" (path with query). data, when not null, is the JSON body;
    /// extraTimeout seconds are added to the normal timeout. An empty answer gives null.
    /// </summary>
    TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout) where TOut : new();

    /// <summary>
    /// POSTs the file to the path as the request body.
    /// </summary>
    Task UploadAsync(string location, string filePath, AuthorizationHeader header);
}
