/*
 * Pins the Windows interop layer: the byte sizes reported for its native structures, and the
 * conversion of IP addresses into its socket-address structure for both families.
 */
using System.Net;
using GatewayKeepalive.Windows;
using Xunit;

namespace GatewayKeepalive.Tests;

public sealed class NativeLayoutTests
{
    [Fact]
    public void Native_structs_have_the_documented_64_bit_layout()
    {
        // dynamic reads the returned object's members by name, so a renamed or missing member
        // fails at run time instead of at compile time.
        dynamic layout = WindowsNetworkBackend.NativeLayout();

        // The expected sizes are for a 64-bit process, as the test name says; in a 32-bit process
        // they would differ.
        Assert.Equal(104, (int)layout.forward);
        Assert.Equal(84, (int)layout.forwardMetric);
        Assert.Equal(64, (int)layout.dns);
        Assert.Equal(168, (int)layout.interfaceRow);
        Assert.Equal(148, (int)layout.interfaceMetric);
    }

    [Fact]
    public void SockaddrInet_round_trips_both_families()
    {
        var v4 = NativeMethods.SockaddrInet.From(IPAddress.Parse("10.9.0.2"));
        var v6 = NativeMethods.SockaddrInet.From(IPAddress.Parse("fe80::1:2"));

        Assert.Equal(("10.9.0.2", (ushort)2), (v4.Ip, v4.Family));
        // The family values 2 and 23 are the Windows AF_INET and AF_INET6 constants, and both
        // addresses must convert back to the same text.
        Assert.Equal(("fe80::1:2", (ushort)23), (v6.Ip, v6.Family));
    }
}
