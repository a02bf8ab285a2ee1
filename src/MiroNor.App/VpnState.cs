/*
 * Lists the four states of the VPN connection, from disconnected to error.
 */
namespace MiroNor.App;

public enum VpnState { Disconnected, Connecting, Connected, Error }
