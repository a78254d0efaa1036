using System.Text.Json;

namespace PhoneLink.Core;

/// <summary>
/// A pluggable capability.
/// </summary>
public interface IPhoneLinkModule
{
    /// <summary>
    /// The identifier under which the module's capability is advertised to the peer.
    /// </summary>
    string CapabilityId { get; }
    int ProtocolVersion { get; }

    Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct);
    Task OnChannelAsync(PeerContext peer, LinkChannel channel, CancellationToken ct);
    void OnPeerDisconnected(PeerContext peer);
}

/// <summary>Optional: a module that wants typed access to its JSON messages.</summary>
public interface IPhoneLinkMessageHandler
{
    /// <summary>
    /// Receives each JSON message together with its type string.
    /// </summary>
    Task OnMessageAsync(PeerContext peer, string type, JsonElement message, CancellationToken ct);
}

/// <summary>Optional: extra capabilities a module advertises.</summary>
public interface IPhoneLinkExtraCaps
{
    /// <summary>
    /// Additional capability ids, each mapped to its version number.
    /// </summary>
    IReadOnlyDictionary<string, int> ExtraCaps { get; }
}
