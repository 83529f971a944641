/*
 * Finds a kiosk terminal on the local network by UDP broadcast. DiscoverAsync gathers the IPv4
 * addresses of active interfaces with their subnet broadcast addresses, binds one UdpClient to
 * each, and sends the discovery text to the global and subnet broadcast addresses. It then listens
 * on all those sockets until a valid reply arrives or listenMs runs out. TryParse accepts a reply
 * only when its "type" field matches ExpectedType, and the first match with a non-empty host is
 * returned. StartPeriodic repeats DiscoverAsync in a background loop and passes each result to a
 * callback.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ClassroomCrossApp.Services
{
    /// <summary>
    /// Filled from a reply's JSON fields. Host is "" and Port is 0 when the reply omits them.
    /// </summary>
    public class KioskInfo
    {
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public string? SchoolCode { get; set; }
        public string? TerminalId { get; set; }
        public string? DisplayName { get; set; }
    }

    public static class KioskDiscoveryService
    {
        /// <summary>
        /// Sent as UTF-8 bytes in every discovery datagram.
        /// </summary>
        private const string DiscoveryMessage = "SOLVEREN_DISCOVER";
        private const string ExpectedType = "SOLVEREN_TERMINAL";
        /// <summary>
        /// The port discovery datagrams are sent to when the caller gives none.
        /// </summary>
        private const int DefaultDiscoveryPort = 5501;
        private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Returns null when no socket can be bound, when no matching reply arrives within
        /// listenMs, when ct is cancelled, or when an unexpected error occurs.
        /// </summary>
        public static async Task<KioskInfo?> DiscoverAsync(int port = DefaultDiscoveryPort,
                                                             int listenMs = 3000,
                                                             CancellationToken ct = default)
        {
            var networks = GetLocalNetworks();
            if (networks.Count == 0)
            {
                networks.Add((IPAddress.Any, IPAddress.Broadcast));
            }

            var clients = new List<UdpClient>();
            // The linked source ends the receives either when the caller cancels or when listenMs
            // elapses. With the default of 3000, that happens after 3 seconds.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(listenMs);

            try
            {
                var payload = Encoding.UTF8.GetBytes(DiscoveryMessage);
                foreach (var (ip, broadcast) in networks)
                {
                    UdpClient client;
                    try
                    {
                        // Port 0 lets the OS choose a free port, and replies sent back to that
                        // port arrive on this socket. Binding to the interface address sends the
                        // broadcast out through that interface.
                        client = new UdpClient(new IPEndPoint(ip, 0)) { EnableBroadcast = true };
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    clients.Add(client);

                    try
                    {
                        await client.SendAsync(payload, payload.Length,
                            new IPEndPoint(IPAddress.Broadcast, port));
                    }
                    catch (Exception) { /* ağ kapalı olabilir */ }

                    // The second send is skipped when the subnet broadcast is the global one, so
                    // the same datagram is not sent twice.
                    if (!broadcast.Equals(IPAddress.Broadcast))
                    {
                        try
                        {
                            await client.SendAsync(payload, payload.Length,
                                new IPEndPoint(broadcast, port));
                        }
                        catch (Exception) { }
                    }
                }

                if (clients.Count == 0)
                {
                    return null;
                }

                // One outstanding receive per socket, keyed by its client so a finished task can
                // be traced back to the socket that must be re-armed.
                var pending = new Dictionary<UdpClient, Task<UdpReceiveResult>>(clients.Count);
                foreach (var c in clients)
                {
                    pending[c] = c.ReceiveAsync(cts.Token).AsTask();
                }

                while (pending.Count > 0)
                {
                    var done = await Task.WhenAny(pending.Values);
                    var doneClient = pending.First(p => ReferenceEquals(p.Value, done)).Key;

                    // A failed receive drops only its socket. The loop stops entirely only when
                    // the shared token has fired, meaning a timeout or caller cancellation.
                    if (done.IsCanceled || done.IsFaulted)
                    {
                        pending.Remove(doneClient);
                        if (cts.IsCancellationRequested) break;
                        continue;
                    }

                    try
                    {
                        var udpResult = done.Result;
                        var resp = TryParse(Encoding.UTF8.GetString(udpResult.Buffer));
                        // A reply that is not JSON, has a different type or has an empty host is
                        // ignored, and that socket keeps listening.
                        if (resp != null && !string.IsNullOrWhiteSpace(resp.Host))
                        {
                            return resp;
                        }
                    }
                    catch (Exception)
                    {
                        /* geçersiz response: bu client dinlenmeye devam eder */
                    }

                    try
                    {
                        // The socket is re-armed for its next datagram. If ReceiveAsync throws at
                        // once, the socket is taken out of the wait set.
                        pending[doneClient] = doneClient.ReceiveAsync(cts.Token).AsTask();
                    }
                    catch
                    {
                        pending.Remove(doneClient);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Disposing every socket also ends any receive still outstanding on it.
                foreach (var c in clients)
                {
                    try { c.Dispose(); } catch { }
                }
            }
            // Reached when every pending receive has ended without a matching reply.
            return null;
        }

        public static void StartPeriodic(TimeSpan interval, CancellationToken ct, Action<KioskInfo> onDiscovered, int port = DefaultDiscoveryPort)
        {
            // Runs in the background and returns at once. Each round listens for 3000 ms and then
            // waits interval, so rounds are about 3 s plus interval apart. Each kiosk found is
            // handed to onDiscovered.
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        var kiosk = await DiscoverAsync(port: port, listenMs: 3000, ct: ct);
                        // onDiscovered runs on a thread-pool thread. Any exception it throws is
                        // swallowed by the catch below, and the loop goes on.
                        if (kiosk != null) onDiscovered(kiosk);
                    }
                    catch (Exception)
                    {
                        /* sessizce yut — discovery periyodik */
                    }

                    try
                    {
                        // Cancelling during the wait ends the loop. Because ct is also given to
                        // Task.Run, a token already cancelled keeps the loop from starting.
                        await Task.Delay(interval, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }, ct);
        }

        /// <summary>
        /// Aktif interface'lerden (IP, BroadcastAdresi) tuple'ları döndürür.
        /// Loopback/tunnel interface'leri atlanır.
        /// </summary>
        private static List<(IPAddress Ip, IPAddress Broadcast)> GetLocalNetworks()
        {
            var result = new List<(IPAddress, IPAddress)>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                    IPInterfaceProperties props;
                    try { props = ni.GetIPProperties(); }
                    catch { continue; }

                    foreach (var addr in props.UnicastAddresses)
                    {
                        // Only IPv4 is kept, because CalcBroadcast works on 4-byte addresses and
                        // IPv6 has no broadcast.
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(addr.Address)) continue;

                        result.Add((addr.Address, CalcBroadcast(addr.Address, addr.IPv4Mask)));
                    }
                }
            }
            catch (Exception)
            {
                // NativeInterop / OS kısıtı — boş liste döner, çağıran IPAddress.Any'ye düşer
            }
            return result;
        }

        /// <summary>
        /// Returns the global broadcast address when the mask is missing, is not 4 bytes, or
        /// anything throws.
        /// </summary>
        private static IPAddress CalcBroadcast(IPAddress addr, IPAddress? mask)
        {
            try
            {
                if (mask == null) return IPAddress.Broadcast;

                var ipBytes = addr.GetAddressBytes();
                var maskBytes = mask.GetAddressBytes();
                if (ipBytes.Length != 4 || maskBytes.Length != 4)
                    return IPAddress.Broadcast;

                var result = new byte[4];
                for (int i = 0; i < 4; i++)
                    result[i] = (byte)(ipBytes[i] | ~maskBytes[i]);

                return new IPAddress(result);
            }
            catch
            {
                return IPAddress.Broadcast;
            }
        }

        private static KioskInfo? TryParse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Replies with a missing or different "type" are rejected before any other field
                // is read.
                if (!root.TryGetProperty("type", out var typeEl) || typeEl.GetString() != ExpectedType)
                    return null;

                return new KioskInfo
                {
                    Host = root.TryGetProperty("host", out var h) ? h.GetString() ?? "" : "",
                    Port = root.TryGetProperty("port", out var p) && p.TryGetInt32(out var portVal) ? portVal : 0,
                    SchoolCode = root.TryGetProperty("schoolCode", out var sc) ? sc.GetString() : null,
                    TerminalId = root.TryGetProperty("terminalId", out var ti) ? ti.GetString() : null,
                    DisplayName = root.TryGetProperty("displayName", out var dn) ? dn.GetString() : null,
                };
            }
            catch
            {
                // Malformed JSON, or a field of the wrong kind, ends here as null.
                return null;
            }
        }
    }
}
