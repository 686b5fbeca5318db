using System;
using Shared.Communication.Rpc;

namespace Shared.Communication.Exceptions;

/// <summary>
/// The peer answered a request with a JSON-RPC error.
/// </summary>
public class RpcException : Exception
{
    public RpcException(RpcError rpcError)
        : base(rpcError.ToString())
    {
        RpcError = rpcError;
    }

    public RpcError RpcError { get; }
}
