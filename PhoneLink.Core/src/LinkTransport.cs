/*
 * Names the two transports a link can use: Wi-Fi or USB.
 */
namespace PhoneLink.Core;

public enum LinkTransport { Wifi, Usb }
