using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace GatewayKeepalive.Windows;

/// <summary>IP Helper (iphlpapi.dll) and DNS client (dnsapi.dll) declarations used by WindowsNetworkBackend.</summary>
internal static class NativeMethods
{
    private const string IpHelper = "iphlpapi.dll";
    public const ulong DNS_SETTING_NAMESERVER = 0x0002;

    /// <summary>MIB_IPFORWARD_ROW2, with its IP_ADDRESS_PREFIX flattened into Prefix and PrefixLength.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ForwardRow
    {
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public SockaddrInet Prefix;
        public byte PrefixLength;
        public SockaddrInet NextHop;
        public byte SitePrefixLength;
        public uint ValidLifetime;
        public uint PreferredLifetime;
        public uint Metric;
        public uint Protocol;
        public byte Loopback;
        public byte AutoconfigureAddress;
        public byte Publish;
        public byte Immortal;
        public uint Age;
        public uint Origin;
    }

    /// <summary>MIB_IPINTERFACE_ROW.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct InterfaceRow
    {
        public ushort Family;
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public uint MaxReassemblySize;
        public ulong InterfaceIdentifier;
        public uint MinRouterAdvertisementInterval;
        public uint MaxRouterAdvertisementInterval;
        public byte AdvertisingEnabled;
        public byte ForwardingEnabled;
        public byte WeakHostSend;
        public byte WeakHostReceive;
        public byte UseAutomaticMetric;
        public byte UseNeighborUnreachabilityDetection;
        public byte ManagedAddressConfigurationSupported;
        public byte OtherStatefulConfigurationSupported;
        public byte AdvertiseDefaultRoute;
        public int RouterDiscoveryBehavior;
        public uint DadTransmits;
        public uint BaseReachableTime;
        public uint RetransmitTime;
        public uint PathMtuDiscoveryTimeout;
        public int LinkLocalAddressBehavior;
        public uint LinkLocalAddressTimeout;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public uint[] ZoneIndices;
        public uint SitePrefixLength;
        public uint Metric;
        public uint NlMtu;
        public byte Connected;
        public byte SupportsWakeUpPatterns;
        public byte SupportsNeighborDiscovery;
        public byte SupportsRouterDiscovery;
        public uint ReachableTime;
        public byte TransmitOffload;
        public byte ReceiveOffload;
        public byte DisableDefaultRoutes;
    }

    /// <summary>DNS_INTERFACE_SETTINGS (version 1).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DnsSettings
    {
        public uint Version;
        public ulong Flags;
        public IntPtr Domain;
        public IntPtr NameServer;
        public IntPtr SearchList;
        public uint RegistrationEnabled;
        public uint RegisterAdapterName;
        public uint EnableLLMNR;
        public uint QueryAdapterName;
        public IntPtr ProfileNameServer;
    }

    /// <summary>SOCKADDR_INET: SOCKADDR_IN (address at offset 4) or SOCKADDR_IN6 (flow info at 4, address at 8, scope at 24).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SockaddrInet
    {
        public ushort Family;
        public ushort Port;
        public uint FlowInfoOrIpv4;
        public uint Ipv6A, Ipv6B, Ipv6C, Ipv6D;
        public uint ScopeId;

        public string Ip => Family switch
        {
            2 => new IPAddress(BitConverter.GetBytes(FlowInfoOrIpv4)).ToString(),
            23 => new IPAddress([.. BitConverter.GetBytes(Ipv6A), .. BitConverter.GetBytes(Ipv6B), .. BitConverter.GetBytes(Ipv6C), .. BitConverter.GetBytes(Ipv6D)], ScopeId).ToString(),
            _ => "",
        };

        public static SockaddrInet From(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                return new SockaddrInet { Family = 2, FlowInfoOrIpv4 = BitConverter.ToUInt32(bytes, 0) };
            return new SockaddrInet
            {
                Family = 23, Ipv6A = BitConverter.ToUInt32(bytes, 0), Ipv6B = BitConverter.ToUInt32(bytes, 4),
                Ipv6C = BitConverter.ToUInt32(bytes, 8), Ipv6D = BitConverter.ToUInt32(bytes, 12), ScopeId = (uint)address.ScopeId,
            };
        }
    }

    /// <summary>All rows of the routing table, read with GetIpForwardTable2 and freed again.</summary>
    public static ForwardRow[] Routes()
    {
        Check(GetIpForwardTable2(0, out var table), "读取路由表");
        try
        {
            var rows = new ForwardRow[Marshal.ReadInt32(table)];
            var size = Marshal.SizeOf<ForwardRow>();
            for (var i = 0; i < rows.Length; i++)
                rows[i] = Marshal.PtrToStructure<ForwardRow>(table + 8 + i * size);
            return rows;
        }
        finally { FreeMibTable(table); }
    }

    public static void Check(int result, string action)
    {
        if (result != 0) throw new Win32Exception(result, $"{action}失败：{new Win32Exception(result).Message}");
    }

    [DllImport(IpHelper)] private static extern int GetIpForwardTable2(ushort family, out IntPtr table);
    [DllImport(IpHelper)] private static extern void FreeMibTable(IntPtr memory);
    [DllImport(IpHelper)] public static extern void InitializeIpForwardEntry(out ForwardRow row);
    [DllImport(IpHelper)] public static extern int CreateIpForwardEntry2(in ForwardRow row);
    [DllImport(IpHelper)] public static extern int SetIpForwardEntry2(in ForwardRow row);
    [DllImport(IpHelper)] public static extern int DeleteIpForwardEntry2(in ForwardRow row);
    [DllImport(IpHelper)]
    public static extern int GetBestRoute2(nint interfaceLuid, uint interfaceIndex, nint sourceAddress, in SockaddrInet destination,
        uint addressSortOptions, out ForwardRow bestRoute, out SockaddrInet bestSourceAddress);
    [DllImport(IpHelper)] public static extern void InitializeIpInterfaceEntry(out InterfaceRow row);
    [DllImport(IpHelper)] public static extern int GetIpInterfaceEntry(ref InterfaceRow row);
    [DllImport(IpHelper)] public static extern int SendARP(uint destination, uint source, byte[] macAddress, ref uint length);
    [DllImport(IpHelper)] public static extern int GetInterfaceDnsSettings(Guid adapter, ref DnsSettings settings);
    [DllImport(IpHelper)] public static extern int SetInterfaceDnsSettings(Guid adapter, in DnsSettings settings);
    [DllImport(IpHelper)] public static extern void FreeInterfaceDnsSettings(ref DnsSettings settings);
    [DllImport("dnsapi.dll")] public static extern bool DnsFlushResolverCache();
}

/// <summary>Network List Manager INetworkConnection (netlistmgr.h), up to the members used.</summary>
[ComImport, Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface INetworkConnection
{
    INetwork GetNetwork();
    bool IsConnectedToInternet { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
    bool IsConnected { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
    int GetConnectivity();
    Guid GetConnectionId();
    Guid GetAdapterId();
}

/// <summary>Network List Manager INetwork (netlistmgr.h), up to the members used.</summary>
[ComImport, Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface INetwork
{
    [return: MarshalAs(UnmanagedType.BStr)] string GetName();
    void SetName([MarshalAs(UnmanagedType.BStr)] string name);
    [return: MarshalAs(UnmanagedType.BStr)] string GetDescription();
    void SetDescription([MarshalAs(UnmanagedType.BStr)] string description);
    Guid GetNetworkId();
}
