using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// The JSON-RPC connection to one gateway over its site's link. The gateway's calls go to the RPC
/// service; the authorization's result goes to the request handler. Disposing it closes the link.
/// </summary>
public class ControlChannelClient : JsonRpc
{
    private readonly string _debugName;
    private readonly ITextMessageCommunication _link;
    private readonly ControlChannelStatusProvider _statusProvider;

    public ControlChannelClient(string debugName, ITextMessageCommunication link, ControlChannelClientRpcService rpcService,
        ControlChannelStatusProvider statusProvider, IControlChannelRequestHandler requestHandler)
        : base(new ControlChannelMessageHandler(link), rpcService)
    {
        _debugName = debugName;
        _link = link;
        _statusProvider = statusProvider;
        RequestHandler = requestHandler;
        StartListening();
    }

    public IControlChannelRequestHandler RequestHandler { get; }

    /// <summary>
    /// True once the link is lost or the channel disposed.
    /// </summary>
    public bool IsDisconnected => Completion.IsCompleted;

    /// <summary>
    /// Sends the tokens; the result, or the refusal as the exception of the refused token, goes
    /// to the request handler.
    /// </summary>
    public void Authorize(AuthorizeContract contract)
    {
        Action<AsyncRequestResult<bool>, string> collect = RequestHandler.CreateRequest();
        _ = Task.Run(async () =>
        {
            try
            {
                bool result = await InvokeWithParameterObjectAsync<bool>(AuthorizeContract.Method, contract).ConfigureAwait(false);
                collect(new AsyncRequestResult<bool>(result, null), AuthorizeContract.Method);
            }
            catch (Exception exception)
            {
                collect(new AsyncRequestResult<bool>(false, ToAuthorizeException(exception)), AuthorizeContract.Method);
            }
        });
    }

    /// <summary>
    /// The RPC service's RemoteInvocationExceptions carry the JSON-RPC error to answer with.
    /// </summary>
    protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
    {
        if (exception is RemoteInvocationException remote)
        {
            return new JsonRpcError.ErrorDetail { Code = (JsonRpcErrorCode)remote.ErrorCode, Message = remote.Message, Data = remote.ErrorData };
        }

        return base.CreateErrorDetails(request, exception);
    }

    /// <summary>
    /// A refused authorization's data is the id of the refused token.
    /// </summary>
    protected override Type GetErrorDetailsDataType(JsonRpcError error)
    {
        return Enum.IsDefined((AuthorizeError)error.Error.Code) ? typeof(string) : base.GetErrorDetailsDataType(error);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            _statusProvider.Dispose();
            (_link as IDisposable)?.Dispose();
        }
    }

    private Exception ToAuthorizeException(Exception exception)
    {
        Log.Debug(_debugName.CreateCallerLog($"Authorization failed: {exception.Message}"));
        if (exception is not RemoteInvocationException remote)
        {
            return exception;
        }

        string tokenId = remote.DeserializedErrorData as string;
        return (AuthorizeError)remote.ErrorCode switch
        {
            AuthorizeError.ClaimsTokenInvalid => new ClaimsTokenInvalidException(remote.Message, remote, tokenId),
            AuthorizeError.NewClaimsTokenRequired => new NewClaimsTokenRequiredException(remote.Message, remote, tokenId),
            AuthorizeError.NewEntitlementTokenRequired => new NewEntitlementTokenRequiredException(remote.Message, remote, tokenId),
            AuthorizeError.InvalidDeviceClaims => new InvalidDeviceClaimsException(remote.Message, remote),
            _ => remote
        };
    }
}
