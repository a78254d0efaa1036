/*
 * Runs end-to-end link tests through Rig, a loopback PhoneLinkHost with a temporary PinStore and a
 * RecordingModule, and through TestPhone. A phone whose fingerprint is pinned in advance becomes a
 * peer. Its channel frames, JSON messages and disconnect are checked as strings taken in order
 * from the module's event queue. An unpinned phone gets TokenRejected and is closed, and a
 * malformed frame ends only the link that sent it.
 */
using System.Text;

namespace PhoneLink.Core.Tests;

/// <summary>The link through the real host, TLS, PinStore and a test module.</summary>
public sealed class LinkTests
{
    static async Task<TestPhone> Pinned(Rig rig)
    {
        var p = new TestPhone();
        // The pin uses the name "old" and an epoch LastSeen so the test can see both replaced when
        // the phone connects.
        rig.Pins.Pin(new PinnedDevice { Fingerprint = p.Fp, Name = "old", LastSeen = DateTimeOffset.UnixEpoch });
        await p.ConnectAsync(rig.Host.Port);
        return p;
    }

    [Fact]
    public async Task PinnedPhone_IsPeer_ChannelsAndMessagesReachModule_DisconnectToo()
    {
        await using var rig = await Rig.Start();
        using var phone = await Pinned(rig);
        var hello = await phone.Expect("hello");
        Assert.Equal("TestPC", hello.GetProperty("name").GetString());
        Assert.Equal(1, hello.GetProperty("caps").GetProperty("voice").GetInt32());
        // Module events are read in order, so each Next must match exactly the next event the host
        // produced.
        Assert.Equal("connect:Pixel", await rig.Module.Next());
        var peer = Assert.Single(rig.Host.Peers);
        Assert.Equal(("Pixel", "Pixel 8", "1.2", LinkTransport.Usb), (peer.Name, peer.Model, peer.AppVersion, peer.Transport));
        Assert.True(rig.Pins.Get(phone.Fp)!.LastSeen > DateTimeOffset.UnixEpoch); // touched on connect
        Assert.Equal("Pixel", rig.Pins.Get(phone.Fp)!.Name);

        await phone.Send(new { type = "channel.open", id = 4, name = "voice.mic" });
        // Channel 4 is the id just opened, and the module echoes each frame back on it.
        await phone.Conn.SendAsync(4, FrameType.AudioFrame, "abc"u8.ToArray());
        Assert.Equal("frame:voice.mic:abc", await rig.Module.Next());
        var echo = await phone.Next(f => f.Channel == 4);
        Assert.Equal("abc", Encoding.UTF8.GetString(echo!.Value.Payload.Span));
        await phone.Send(new { type = "channel.close", id = 4 });
        Assert.Equal("closed:voice.mic", await rig.Module.Next());

        await phone.Send(new { type = "voice.state", live = true });
        Assert.Equal("msg:voice.state", await rig.Module.Next());
        // A Ping on channel 0 must be answered with a Pong from the host.
        await phone.Conn.SendAsync(0, FrameType.Ping, default);
        Assert.NotNull(await phone.Next(f => f.Type == FrameType.Pong));

        // Disposing the phone's connection is how a dropped link is produced.
        phone.Conn.Dispose();
        Assert.Equal("disconnect:Pixel", await rig.Module.Next());
        Assert.Empty(rig.Host.Peers);
    }

    [Fact]
    public async Task UnpinnedPhone_IsRefused_NeverPeer()
    {
        await using var rig = await Rig.Start();
        using var phone = await new TestPhone().ConnectAsync(rig.Host.Port);
        Assert.Equal("TokenRejected", await phone.Result());
        await phone.AssertClosed();
        Assert.Empty(rig.Host.Peers);
        // Quiet means no event reached the module at all.
        Assert.True(rig.Module.Quiet);
    }

    [Fact]
    public async Task TakesNextPort_BadFrameEndsOnlyThatLink()
    {
        // blockFirst holds BasePort with a listener, so the host must bind the next port in its
        // four-port range.
        await using var rig = await Rig.Start(blockFirst: true);
        Assert.Equal(rig.BasePort + 1, rig.Host.Port);
        using var bad = await Pinned(rig);
        await bad.Expect("hello");
        Assert.Equal("connect:Pixel", await rig.Module.Next());
        // 0x7F is not a known frame type, so the host closes this link.
        await bad.Conn.SendAsync(0, 0x7F, new byte[3]); // unknown frame type
        await bad.AssertClosed();
        Assert.Equal("disconnect:Pixel", await rig.Module.Next());

        // A second phone with a fresh identity then connects normally, showing that the host kept
        // serving.
        using var good = await Pinned(rig);
        await good.Expect("hello");
        Assert.Equal("connect:Pixel", await rig.Module.Next());
        Assert.Equal(good.Fp, Assert.Single(rig.Host.Peers).Fingerprint);
    }
}
