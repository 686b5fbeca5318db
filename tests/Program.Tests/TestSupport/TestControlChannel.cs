/*
 * Lets a test play the gateway against a real control channel client, joined by two unbounded
 * in-memory channels. SendAsync writes toward the client and waits up to two seconds for its next
 * reply. The nested Link is what the factory gets from Create: it reads the gateway's messages and
 * writes the client's replies. Tokens must be filled before the client is built, because the
 * status provider and the factory share that token provider. Remedies passed to ConsumeAsync
 * collect in a list for assertions.
 */
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;

namespace Program.Tests.TestSupport;

/// <summary>
/// A site's control channel as ControlChannelFactory builds it, over an in-memory link in place of
/// the driver's; the remedies it hands on are kept here.
/// </summary>
public sealed class TestControlChannel : ITextMessageCommunicationFactory, IRemedyConsumer, IDisposable
{
    public const string Site = "site";

    /// <summary>
    /// Written by SendAsync and read by Link.ReadMessageAsync. Because it is unbounded, TryWrite
    /// does not fail for lack of room while the channel is open.
    /// </summary>
    private readonly Channel<string> _toClient = Channel.CreateUnbounded<string>();
    /// <summary>
    /// Holds the client's replies. A reply nobody awaited stays queued and is returned by the
    /// following SendAsync.
    /// </summary>
    private readonly Channel<string> _toGateway = Channel.CreateUnbounded<string>();
    private readonly SiteStatusProvider _siteStatusProvider;

    public TestControlChannel()
    {
        Tokens.ClaimsToken = new ClaimsToken { Token = "claims", Info = new ClaimsTokenInfo { Username = "alice", TokenId = "c1" } };
        Tokens.AuthorizationData = new AuthorizationData { Tokens = [DriverTestSession.CreateToken(Site, "127.0.0.1:1")] };
        _siteStatusProvider = new SiteStatusProvider(Tokens, new CertificateProvider(new TestSecureStorage(), Tokens));
        // Passing this as both factory and remedy consumer routes the client's traffic through
        // Link and its remedies into Remedies.
        Client = new ControlChannelFactory(1, Site, "gw1", "test", this, this, _siteStatusProvider, Tokens, Apps, Logs).Create(null);
    }

    public TokenProvider Tokens { get; } = new();
    public ClientAppSource Apps { get; } = new();
    public LogPackageHandler Logs { get; } = new();
    public List<Remedy> Remedies { get; } = [];
    public ControlChannelClient Client { get; }

    /// <summary>
    /// The gateway sends the message; the answer is the client's next message, if any comes.
    /// </summary>
    public async Task<JsonNode> SendAsync(string message)
    {
        _toClient.Writer.TryWrite(message);
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(2));
        try
        {
            return JsonNode.Parse(await _toGateway.Reader.ReadAsync(timeout.Token));
        }
        catch (OperationCanceledException)
        {
            // A missing reply gives null rather than an exception, so a test can assert that a
            // message went unanswered.
            return null;
        }
    }

    /// <summary>
    /// Each call builds a new Link, but all of them share the same two channels, and the site id is
    /// ignored.
    /// </summary>
    public ITextMessageCommunication Create(string siteId) => new Link(this);

    public Task ConsumeAsync(Remedy remedy, ConsumableProperties consumableProperties)
    {
        Remedies.Add(remedy);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Completing the writer first means that, once queued messages are read, the client's
        // pending read fails, and Link turns that into an IOException before the client is
        // disposed.
        _toClient.Writer.TryComplete();
        Client.Dispose();
        _siteStatusProvider.Dispose();
    }

    private sealed class Link(TestControlChannel channel) : ITextMessageCommunication
    {
        public async Task<string> ReadMessageAsync()
        {
            try
            {
                return await channel._toClient.Reader.ReadAsync();
            }
            catch (ChannelClosedException)
            {
                // A closed channel surfaces as an IOException, not as a channel exception.
                throw new IOException("closed");
            }
        }

        public void SendMessage(string message) => channel._toGateway.Writer.TryWrite(message);

        public Task SendMessageAsync(string message)
        {
            SendMessage(message);
            return Task.CompletedTask;
        }
    }
}
