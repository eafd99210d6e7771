/*
 * Finds game hosts on the local network over UDP and builds and parses the discovery messages.
 * LanBinding holds the address used for hosting; calling UseLoopbackOnly before FindHosts keeps
 * discovery on this machine and turns off its broadcasts. FindHosts repeatedly sends the request
 * datagram to the general broadcast address, to each adapter's subnet broadcast and to loopback,
 * then reads replies until its deadline. Each reply goes through TryParseResponse, repeats of the
 * same address and port are dropped, and the list is sorted by address. IsRequest and
 * CreateResponse are the matching checks and replies for the answering side.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace ValteTor.Core;

/// <summary>TCP hosting address; loopback mode also restricts server and discovery traffic to this machine.</summary>
internal static class LanBinding
{
    /// <summary>
    /// Defaults to all interfaces; FindHosts binds its UDP socket to this address and sends no
    /// broadcasts when it is loopback.
    /// </summary>
    internal static IPAddress Address { get; private set; } = IPAddress.Any;
    internal static void UseLoopbackOnly() => Address = IPAddress.Loopback;
}

/// <summary>Identified one-host discovery response.</summary>
public readonly struct LanHostInfo
{
    public readonly string Address;
    public readonly int Port;
    public readonly string Name;

    public LanHostInfo(string address, int port, string name)
    {
        Address = address;
        Port = port;
        Name = name;
    }

    public override string ToString() => $"{Name} ({Address}:{Port})";
}

public static class LanDiscovery
{
    private const string Request = "FUNCRAFT_DISCOVER_V1";
    private const string ResponsePrefix = "FUNCRAFT_HOST_V1|";

    internal static bool IsRequest(byte[] data) =>
        data != null && Encoding.UTF8.GetString(data) == Request;

    /// <summary>
    /// The reply is the prefix, the port, a '|' and the normalized name, so port 5000 and host
    /// "Ann" give the prefix followed by "5000|Ann"; a blank name becomes the fallback.
    /// </summary>
    internal static byte[] CreateResponse(int port, string hostName) =>
        Encoding.UTF8.GetBytes(
            ResponsePrefix + port + "|" + NetworkPlayerName.Normalize(hostName, "FunCraft-host"));

    internal static bool TryParseResponse(byte[] data, string address, out LanHostInfo host)
    {
        host = default;
        // Datagrams longer than 256 bytes are rejected before any decoding.
        if (data is null || data.Length > 256) return false;

        string message;
        try { message = Encoding.UTF8.GetString(data); }
        catch { return false; }

        if (!message.StartsWith(ResponsePrefix, StringComparison.Ordinal)) return false;

        var payload = message[ResponsePrefix.Length..];
        var separator = payload.IndexOf('|');
        // A separator index of -1 (no '|') or 0 (empty port text) fails, and the port must be 1 to
        // 65535. Everything after the first '|' is the name, even if it holds more '|' characters.
        if (separator <= 0 || !int.TryParse(payload[..separator], out var port) ||
            port is < 1 or > 65535)
        {
            return false;
        }

        host = new LanHostInfo(address, port,
            NetworkPlayerName.Normalize(payload[(separator + 1)..], "FunCraft-host"));
        return true;
    }

    /// <summary>
    /// Broadcasts on the host TCP port for a few hundred milliseconds and reports
    /// only versioned, identified FunCraft servers. Unrelated UDP traffic on the
    /// same port is ignored, including when several hosts reply.
    /// </summary>
    public static List<LanHostInfo> FindHosts(int port, int timeoutMilliseconds = 1200)
    {
        var discovered = new List<LanHostInfo>();
        if (port is < 1 or > 65535) return discovered;
        // For example, 50 becomes 100 and 10000 becomes 5000.
        timeoutMilliseconds = Math.Clamp(timeoutMilliseconds, 100, 5000);

        var bindAddress = LanBinding.Address;
        // Port 0 lets the system choose a free local port for the replies.
        using var udp = new UdpClient(new IPEndPoint(bindAddress, 0));
        udp.EnableBroadcast = true;
        // Capping the receive wait at 150 ms makes the loop check the deadline and the 250 ms
        // resend time often.
        udp.Client.ReceiveTimeout = Math.Min(150, timeoutMilliseconds);
        var request = Encoding.UTF8.GetBytes(Request);
        var deadline = Environment.TickCount64 + timeoutMilliseconds;
        var nextBroadcast = 0L;
        var broadcast = !IPAddress.IsLoopback(bindAddress);
        var directedBroadcasts = broadcast ? GetDirectedBroadcastAddresses() : [];
        // The key is "address:port", so one host answering several copies of the request is listed
        // once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (Environment.TickCount64 < deadline)
        {
            if (Environment.TickCount64 >= nextBroadcast)
            {
                if (broadcast)
                {
                    try { udp.Send(request, request.Length,
                        new IPEndPoint(IPAddress.Broadcast, port)); }
                    catch { }
                }
                // The ordinary provider broadcast can fail on some Windows adapters
                // while a directed subnet/VPN broadcast is valid; send both ad hoc.
                foreach (var address in directedBroadcasts)
                {
                    try { udp.Send(request, request.Length, new IPEndPoint(address, port)); }
                    catch { }
                }
                // A host bound only to 127.0.0.1 has no LAN adapter address.
                try { udp.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, port)); }
                catch { }
                // The request is sent again every 250 ms until the deadline, so a 1200 ms search
                // sends about five rounds.
                nextBroadcast = Environment.TickCount64 + 250;
            }

            try
            {
                IPEndPoint source = new(IPAddress.Any, 0);
                // Blocks for at most ReceiveTimeout; a timeout arrives as the SocketException
                // handled below.
                var response = udp.Receive(ref source);
                if (TryParseResponse(response, source.Address.ToString(), out var host) &&
                    seen.Add(host.Address + ":" + host.Port))
                {
                    discovered.Add(host);
                }
            }
            catch (SocketException error) when (
                error.SocketErrorCode is SocketError.TimedOut or
                    SocketError.ConnectionReset or SocketError.ConnectionRefused)
            {
                continue; // interval elapsed or another UDP endpoint answered ICMP
            }
            catch { break; }
        }

        discovered.Sort((left, right) =>
            string.Compare(left.Address, right.Address, StringComparison.OrdinalIgnoreCase));
        return discovered;
    }

    public static IPAddress CalculateDirectedBroadcast(IPAddress address, IPAddress mask)
    {
        // Returns null unless both values are IPv4.
        if (address is null || mask is null ||
            address.AddressFamily != AddressFamily.InterNetwork ||
            mask.AddressFamily != AddressFamily.InterNetwork) return null;

        var addressBytes = address.GetAddressBytes();
        var maskBytes = mask.GetAddressBytes();
        var broadcast = new byte[4];
        for (var i = 0; i < broadcast.Length; i++)
            broadcast[i] = (byte)(addressBytes[i] | ~maskBytes[i]);
        return new IPAddress(broadcast);
    }

    private static List<IPAddress> GetDirectedBroadcastAddresses()
    {
        var result = new List<IPAddress>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are down, loopback or tunnel are skipped.
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType is
                        NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork ||
                        unicast.IPv4Mask is null) continue;
                    var broadcast = CalculateDirectedBroadcast(unicast.Address, unicast.IPv4Mask);
                    // Several addresses on one subnet share a broadcast address, which is added
                    // once.
                    if (broadcast != null && seen.Add(broadcast.ToString())) result.Add(broadcast);
                }
            }
        }
        catch { }
        // If enumerating adapters throws, the addresses collected up to that point are returned.
        return result;
    }
}
