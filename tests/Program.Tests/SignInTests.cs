using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Stubs.Controller;
using Xunit;

namespace Program.Tests;

public class SignInTests
{
    /// <summary>
    /// An HTTPS server on a free port whose certificate the given CA issued.
    /// </summary>
    private static WebApplication StartServer(CertificateAuthority authority, RequestDelegate answer)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(authority.CreateServerCertificate())));
        var app = builder.Build();
        app.Run(answer);
        app.Start();
        return app;
    }

    [Theory]
    [InlineData(303, typeof(HttpSeeOtherException))]
    [InlineData(401, typeof(HttpUnauthorizedException))]
    [InlineData(402, typeof(HttpLicenseException))]
    [InlineData(404, typeof(HttpNotFoundException))]
    [InlineData(405, typeof(HttpNotAllowedException))]
    [InlineData(406, typeof(HttpNotAcceptableException))]
    [InlineData(412, typeof(HttpPreconditionFailedException))]
    [InlineData(500, typeof(HttpInternalServerError))]
    [InlineData(409, typeof(HttpException))]
    public async Task FetcherTurnsStatusesIntoTheirExceptions(int status, Type exceptionType)
    {
        using var authority = new CertificateAuthority();
        await using var server = StartServer(authority, async context =>
        {
            context.Response.StatusCode = status;
            await context.Response.WriteAsync("{\"message\":\"refused\"}");
        });
        using var fetcher = new RestFetcher(new Uri(server.Urls.First()), authority.CaPem, 5, null, 1);

        var exception = Assert.Throws(exceptionType, () => fetcher.Fetch<object, object>("GET:/anything", null, null, 0));

        var httpException = (HttpException)exception;
        Assert.Equal(status, httpException.StatusCode);
        Assert.Equal("{\"message\":\"refused\"}", httpException.Body);
        Assert.Equal("refused", httpException.Message);
    }

    [Fact]
    public async Task FetcherAcceptsOnlyTheCaItIsPinnedTo()
    {
        using var authority = new CertificateAuthority();
        using var otherAuthority = new CertificateAuthority();
        await using var server = StartServer(authority, context => context.Response.WriteAsync("{\"certificate\":\"pem\"}"));
        var url = new Uri(server.Urls.First());

        using var pinned = new RestFetcher(url, authority.CaPem, 5, null, 1);
        pinned.Connect();
        Assert.Equal("pem", pinned.Fetch<Shared.Client.Logic.Components.Controller.Contracts.CertificateContract, object>("GET:/ca", null, null, 0).Certificate);

        using var unpinned = new RestFetcher(url, null, 5, null, 1);
        Assert.Equal("pem", unpinned.Fetch<Shared.Client.Logic.Components.Controller.Contracts.CertificateContract, object>("GET:/ca", null, null, 0).Certificate);

        using var wronglyPinned = new RestFetcher(url, otherAuthority.CaPem, 5, null, 1);
        Assert.True(Assert.Throws<CertificateInvalidException>(() => wronglyPinned.Connect()).InvalidCa);
        Assert.True(Assert.Throws<CertificateInvalidException>(() => wronglyPinned.Fetch<object, object>("GET:/ca", null, null, 0)).InvalidCa);
    }

    [Fact]
    public void FetcherReportsAnUnreachableControllerAsIOException()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var fetcher = new RestFetcher(new Uri($"https://127.0.0.1:{port}/"), null, 5, null, 1);

        var exception = Assert.Throws<IOException>(() => fetcher.Fetch<object, object>("GET:/ca", null, null, 0));

        Assert.IsNotType<CertificateInvalidException>(exception);
        Assert.Contains("cannot be reached", exception.Message);
        Assert.Throws<IOException>(() => fetcher.Connect());
    }
}
