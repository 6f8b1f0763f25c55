/*
 * Firewall exposure levels; SetAsync sends the numeric value to the service.
 */
namespace LannoLio.Services;

internal enum FirewallScope
{
    Off = 0,
    PrivateNetworks = 1,
    AllNetworks = 2,
}
