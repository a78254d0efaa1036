/*
 * Exercises pairing over real TLS. An unpinned phone sends hello with the invite token, and the
 * host raises PairingRequested and sends pair.pending. The PC then approves with the phone's
 * fingerprint and six-digit code, and the host sends pair.approved. The phone's pair.confirm ends
 * it with Paired, a pin and a peer. Watch records host and PinStore events so tests can await the
 * request and the finish, and count invite and pin changes. The theory drives each way pairing can
 * end without success and checks that no pin, peer or module event follows.
 */
namespace PhoneLink.Core.Tests;

/// <summary>Pairing over a real TLS link on loopback, through the real host and PinStore.</summary>
public sealed class PairingTests
{
    /// <summary>
    /// Watch opens the pairing window in its constructor, so it must be created before the phone
    /// connects.
    /// </summary>
    sealed class Watch
    {
        /// <summary>
        /// Results are set with TrySetResult, so a repeated event does not throw, and FinishedCount
        /// still counts every PairingFinished.
        /// </summary>
        public readonly TaskCompletionSource<PairingRequest> Requested = new(), Finished = new();
        public int FinishedCount, InviteChanges, PinChanges;
        public Watch(Rig rig)
        {
            rig.Host.PairingWindowOpen = true;
            rig.Host.PairingRequested += r => Requested.TrySetResult(r);
            rig.Host.PairingFinished += r => { Interlocked.Increment(ref FinishedCount); Finished.TrySetResult(r); };
            rig.Host.InviteChanged += _ => InviteChanges++;
            rig.Pins.Changed += () => PinChanges++;
        }
        /// <summary>
        /// Both waits are bounded by TestPhone.Wait, so a missing event fails the test instead of
        /// hanging it.
        /// </summary>
        public Task<PairingRequest> Request => Requested.Task.WaitAsync(TestPhone.Wait);
        public Task<PairingRequest> Done => Finished.Task.WaitAsync(TestPhone.Wait);
    }

    /// <summary>
    /// Finishes a pairing that has already reached pair.approved, then checks the pin took its
    /// fields from the phone's hello.
    /// </summary>
    static async Task AssertPaired(Rig rig, Watch w, TestPhone phone)
    {
        await phone.Send(new { type = "pair.confirm" });
        Assert.Equal("Paired", await phone.Result());
        Assert.Equal("TestPC", (await phone.Expect("hello")).GetProperty("name").GetString());
        Assert.Equal(PairingOutcome.Paired, (await w.Done).Outcome);
        var pin = rig.Pins.Get(phone.Fp)!;
        Assert.Equal(("Pixel", "Pixel 8", "1.2"), (pin.Name, pin.Model, pin.App));
        Assert.True(w.PinChanges > 0);
        Assert.Equal("connect:Pixel", await rig.Module.Next());
        Assert.Equal(phone.Fp, Assert.Single(rig.Host.Peers).Fingerprint);
    }

    [Fact]
    public async Task ApproveAndConfirm_PinsAndPeers_TokenSingleUse_UnpairDrops()
    {
        await using var rig = await Rig.Start();
        var w = new Watch(rig);
        var invite = rig.Host.CurrentInvite;
        Assert.Contains("token=" + invite.Token, invite.Uri);
        using var phone = await new TestPhone().ConnectAsync(rig.Host.Port, invite.Token);
        var req = await w.Request;
        await phone.Expect("pair.pending");
        Assert.Matches("^[0-9]{6}$", req.Code);
        Assert.Equal(phone.Code, req.Code);
        Assert.Equal((phone.Fp, "Pixel"), (req.Fingerprint, req.DeviceName));
        // Starting the request uses up the token and issues a new invite exactly once.
        Assert.NotEqual(invite.Token, rig.Host.CurrentInvite.Token);
        Assert.Equal(1, w.InviteChanges);

        // The correct code plus one, wrapped to six digits; for example 999999 becomes 000000.
        var wrong = ((int.Parse(req.Code) + 1) % 1_000_000).ToString("D6");
        Assert.False(req.Approve(phone.Fp, wrong));
        // Right code, wrong fingerprint: approval needs both to match.
        Assert.False(req.Approve("00", req.Code));
        Assert.True(req.Approve(phone.Fp, phone.Code));
        await phone.Expect("pair.approved");
        // Approval alone gives no outcome and no pin; only the phone's pair.confirm completes
        // pairing.
        Assert.Null(req.Outcome);
        Assert.False(rig.Pins.IsPinned(phone.Fp));
        await AssertPaired(rig, w, phone);

        // The old token was used up by the first pairing, so reusing it is refused.
        using var reuse = await new TestPhone().ConnectAsync(rig.Host.Port, invite.Token);
        Assert.Equal("TokenRejected", await reuse.Result());

        // Unpair removes the pin and drops the live link, which the module sees as a disconnect.
        Assert.True(rig.Host.Unpair(phone.Fp));
        Assert.False(rig.Pins.IsPinned(phone.Fp));
        Assert.Equal("disconnect:Pixel", await rig.Module.Next());
        await phone.AssertClosed();
        Assert.Empty(rig.Host.Peers);
        // Unpairing does not raise PairingFinished again.
        Assert.Equal(1, w.FinishedCount);
    }

    [Fact]
    public async Task WithoutExplicitApproval_PhoneConfirmationAlonePairs()
    {
        // With explicit approval off, the host sends pair.approved without any PC action.
        await using var rig = await Rig.Start(explicitApproval: false);
        var w = new Watch(rig);
        using var phone = await new TestPhone().ConnectAsync(rig.Host.Port, rig.Host.CurrentInvite.Token);
        await phone.Expect("pair.approved");
        await AssertPaired(rig, w, phone);
    }

    [Theory]
    [InlineData("wrong-token", PairingOutcome.TokenRejected)]
    [InlineData("window-closed", PairingOutcome.TokenRejected)]
    [InlineData("pc-cancel", PairingOutcome.CancelledOnPc)]
    [InlineData("pair.reject", PairingOutcome.Rejected)]
    [InlineData("pair.cancel", PairingOutcome.CancelledByPhone)]
    [InlineData("timeout", PairingOutcome.TimedOut)]
    [InlineData("disconnect", PairingOutcome.Disconnected)]
    public async Task EndsWithOutcome_NothingPinned(string how, PairingOutcome outcome)
    {
        // Only the timeout case shortens PairingTimeout, to 300 ms; every other case keeps one
        // minute.
        await using var rig = await Rig.Start(pairingTimeout: how == "timeout" ? TimeSpan.FromMilliseconds(300) : null);
        var w = new Watch(rig);
        // Watch opened the window, and the window-closed case shuts it again before connecting.
        rig.Host.PairingWindowOpen = how != "window-closed";
        var token = how == "wrong-token" ? "BAD" : rig.Host.CurrentInvite.Token;
        using var phone = await new TestPhone().ConnectAsync(rig.Host.Port, token);
        // Token rejections end before any request is raised, so there is nothing to cancel, reject
        // or drop.
        if (outcome != PairingOutcome.TokenRejected)
        {
            var req = await w.Request;
            await phone.Expect("pair.pending");
            if (how == "pc-cancel") req.Cancel();
            else if (how.StartsWith("pair.")) await phone.Send(new { type = how });
            else if (how == "disconnect") phone.Conn.Dispose();
            Assert.Equal(outcome, (await w.Done).Outcome);
            Assert.Equal(1, w.FinishedCount);
        }
        // After the phone drops its own link there is no result to read.
        if (how != "disconnect")
        {
            Assert.Equal(outcome.ToString(), await phone.Result());
            await phone.AssertClosed();
        }
        if (outcome == PairingOutcome.TokenRejected) Assert.False(w.Requested.Task.IsCompleted);
        Assert.False(rig.Pins.IsPinned(phone.Fp));
        Assert.Equal(0, w.PinChanges);
        Assert.Empty(rig.Host.Peers);
        Assert.True(rig.Module.Quiet);
    }
}
