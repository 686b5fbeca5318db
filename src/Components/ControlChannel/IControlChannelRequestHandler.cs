/*
 * CreateRequest returns a callback that takes an AsyncRequestResult of bool and a string.
 * GetResult and ResultCollected read the outcome afterwards.
 */
using System;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel;

public interface IControlChannelRequestHandler
{
    Action<AsyncRequestResult<bool>, string> CreateRequest();

    bool GetResult();

    bool ResultCollected();
}
