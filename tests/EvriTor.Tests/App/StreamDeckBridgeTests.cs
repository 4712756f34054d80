using EvriTor.App;

namespace EvriTor.Tests.App;

public sealed class StreamDeckBridgeTests
{
    private static string PipeName() => "EvriTor.Tests." + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task CommandSentOverThePipeIsDispatchedAndAnswered()
    {
        var received = new List<string>();
        var pipe = PipeName();
        using var bridge = new StreamDeckBridge((command, _) => { received.Add(command); return Task.FromResult("tested"); }, pipe);

        Assert.Equal("tested", await StreamDeckBridge.SendCommandAsync("evritor", pipe));
        Assert.Equal(["evritor"], received);
    }

    [Fact]
    public async Task UnknownCommandAndUnlistedReplyBothAnswerFailed()
    {
        var received = new List<string>();
        var pipe = PipeName();
        using var bridge = new StreamDeckBridge((command, _) => { received.Add(command); return Task.FromResult("saved clip"); }, pipe);

        Assert.Equal("failed", await StreamDeckBridge.SendCommandAsync("delete_all", pipe));
        Assert.Empty(received);
        Assert.Equal("failed", await StreamDeckBridge.SendCommandAsync("status", pipe));
        Assert.Equal(["status"], received);
    }
}
