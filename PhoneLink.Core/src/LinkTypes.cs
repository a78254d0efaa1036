/*
 * Enumerates the possible pairing results and the states reported for a USB device.
 */
namespace PhoneLink.Core;

public enum PairingOutcome
{
    Paired,
    CancelledByPhone,
    CancelledOnPc,
    Rejected,
    TokenRejected,
    TimedOut,
    Disconnected,
}

public enum UsbDeviceState
{
    Ready,
    Unauthorized,
    Offline,
    Other,
}
