using System.Buffers;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Carries JSON-RPC over a text message link: each message read is one JSON-RPC message, and each
/// one written is sent as one line. A lost link ends the reading, which disconnects the JSON-RPC;
/// a message that is not JSON-RPC (such as one with null params) is dropped.
/// </summary>
public class ControlChannelMessageHandler : MessageHandlerBase
{
    private readonly ITextMessageCommunication _link;

    public ControlChannelMessageHandler(ITextMessageCommunication link)
        : base(new SystemTextJsonFormatter())
    {
        _link = link;
    }

    public override bool CanRead => true;

    public override bool CanWrite => true;

    protected override async ValueTask<JsonRpcMessage> ReadCoreAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            string message;
            try
            {
                message = await _link.ReadMessageAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (IOException)
            {
                return null;
            }

            try
            {
                return ((IJsonRpcMessageTextFormatter)Formatter).Deserialize(new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(message)), Encoding.UTF8);
            }
            catch (Exception exception)
            {
                Log.Warn($"Dropped a control channel message that is not JSON-RPC ({exception.Message}): {message}");
            }
        }
    }

    protected override async ValueTask WriteCoreAsync(JsonRpcMessage content, CancellationToken cancellationToken)
    {
        ArrayBufferWriter<byte> buffer = new();
        Formatter.Serialize(buffer, content);
        await _link.SendMessageAsync(Encoding.UTF8.GetString(buffer.WrittenSpan) + "\n").ConfigureAwait(false);
    }

    protected override ValueTask FlushAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;
}
