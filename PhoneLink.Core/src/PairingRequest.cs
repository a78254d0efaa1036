using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace PhoneLink.Core;

/// <summary>The QR invite: what a phone needs to reach and pin this PC, with a one-time token.</summary>
public sealed record PairingInvite(string Token, string Uri);

/// <summary>
/// An unpaired phone that showed the invite token. It ends <see cref="PairingOutcome.Paired"/> only
/// when the PC approved and the phone confirmed the same code.
/// </summary>
public sealed class PairingRequest
{
    private readonly Action<PairingRequest, PairingOutcome?> _onChange;
    private readonly object _gate = new();

    internal PairingRequest(string fingerprint, string code, string deviceName, string model, string appVersion,
        Action<PairingRequest, PairingOutcome?> onChange)
    {
        Fingerprint = fingerprint; Code = code; DeviceName = deviceName; Model = model; AppVersion = appVersion;
        _onChange = onChange;
    }

    public string Fingerprint { get; }
    /// <summary>Six digits, derived by both sides from both certificates.</summary>
    public string Code { get; }
    public string DisplayCode => Code[..3] + " " + Code[3..];
    public string DeviceName { get; }
    public string Model { get; }
    public string AppVersion { get; }
    /// <summary>Null while the request is open.</summary>
    public PairingOutcome? Outcome { get; private set; }

    internal bool PcApproved { get; private set; }
    internal bool PhoneConfirmed { get; set; }

    /// <summary>The PC's yes; false when the fingerprint or code are not this request's, or it has ended.</summary>
    public bool Approve(string fingerprint, string code)
    {
        lock (_gate)
        {
            if (Outcome is not null || fingerprint != Fingerprint || code != Code) return false;
            PcApproved = true;
        }
        _onChange(this, null);
        return true;
    }

    public void Cancel() => _onChange(this, PairingOutcome.CancelledOnPc);

    internal bool TryEnd(PairingOutcome outcome)
    {
        lock (_gate)
        {
            if (Outcome is not null) return false;
            Outcome = outcome;
            return true;
        }
    }

    /// <summary>The code for a PC certificate and a phone certificate (DER), as both sides compute it.</summary>
    public static string ComputeCode(byte[] pcCertificate, byte[] phoneCertificate)
    {
        var hash = SHA256.HashData([.. Encoding.ASCII.GetBytes("PhoneLink pairing v1"), .. pcCertificate, .. phoneCertificate]);
        return (BinaryPrimitives.ReadUInt32BigEndian(hash) % 1_000_000).ToString("D6");
    }
}
