/*
 * Tests the control channel request handler's single result slot. Every request the handler
 * creates writes into the same slot, a later result overwrites an earlier one, and reading the
 * slot empties it.
 */
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Xunit;

namespace Program.Tests;

public class FoundationTests
{
    [Fact]
    public void RequestHandlerKeepsOneResultThatALaterOneOverwritesAndReadingClears()
    {
        var handler = new ControlChannelRequestHandler("test");
        Action<AsyncRequestResult<bool>, string> first = handler.CreateRequest();
        Action<AsyncRequestResult<bool>, string> second = handler.CreateRequest();
        Assert.False(handler.ResultCollected());

        first(new AsyncRequestResult<bool>(true, null), "first");
        second(new AsyncRequestResult<bool>(false, null), "second");
        Assert.True(handler.ResultCollected());
        Assert.False(handler.GetResult());
        Assert.False(handler.ResultCollected());

        // A result carrying an exception makes GetResult throw it, and the slot is still emptied.
        first(new AsyncRequestResult<bool>(true, new InvalidOperationException("refused")), "first");
        Assert.Throws<InvalidOperationException>(() => handler.GetResult());
        Assert.False(handler.ResultCollected());
    }
}
