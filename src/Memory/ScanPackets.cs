/*
 * Captures IPv4 TCP traffic, either through a raw socket bound to each selected local address or
 * through WinPcapWrapper capture events, and keeps only segments whose address and port tuple
 * matches a TCP connection the game process owns in the system TCP table. Matching segments are
 * queued per connection by sequence number, stitched into a contiguous byte stream, and cut into
 * framed packets; compressed packets are inflated. The messages inside are decoded into
 * pipe-separated log lines. A combatant dictionary and a marker list are shared across calls: the
 * combatants are refreshed from the memory scanner at most once a second and patched by stats
 * messages. Initialize must run before any data arrives, and Uninitialize sets Abort, closes the
 * sockets and clears that state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using FFXIV_ACT_Plugin.Resources;

namespace FFXIV_ACT_Plugin.Memory
{
    /// <summary>
    /// Network capture subsystem: per-interface receive state, per-connection TCP reassembly,
    /// packet framing and message decoding, all reached through Initialize and the receive
    /// callbacks.
    /// </summary>
    public class ScanPackets : SubsystemBase
    {
        /// <summary>
        /// Per-interface capture state; the same object is handed to BeginReceive or stored on the
        /// WinPcap device, so every callback finds its buffer and connection list through it.
        /// </summary>
        internal class IFStateObject
        {
            /// <summary>
            /// 131072 bytes is twice the largest possible IPv4 datagram of 65535 bytes, so one
            /// receive always has room for a whole datagram.
            /// </summary>
            public const int NetworkDatastreamBufferSize = 131072;
            public Socket socket;
            public string ip_address;
            public WinPcapWrapper.Device device;
            public byte[] buffer = new byte[NetworkDatastreamBufferSize];
            /// <summary>
            /// Reassembly state for every connection seen on this interface, found by four-tuple
            /// equality; read and replaced only under connectionLock.
            /// </summary>
            public List<NetworkConnection> connections = new List<NetworkConnection>();
            public object connectionLock = new object();
        }
        /// <summary>
        /// Adds the per-connection reassembly state (queued segments, expected sequence and the
        /// stream buffer) to the four-tuple it inherits.
        /// </summary>
        internal class NetworkConnection : FFXIVConnection
        {
            /// <summary>
            /// Capacity of the reassembled stream; a segment that still does not fit after framing
            /// causes the whole stream to be dropped.
            /// </summary>
            private const int NetworkBufferMax = 102400;
            /// <summary>
            /// Count of valid bytes at the start of NetworkBuffer; framing consumes from the front
            /// and shifts the remaining bytes down to offset zero.
            /// </summary>
            public int NetworkBufferPos = 0;
            /// <summary>
            /// Null until the first data segment arrives, then the sequence number of the next
            /// stream byte expected; it moves forward by the length of each segment appended.
            /// </summary>
            public uint? NextTCPSequence = null;
            public byte[] NetworkBuffer = new byte[NetworkBufferMax];  //Single packets maxed out over 60kb
            public object NetworkBufferLock = new object();
            /// <summary>
            /// Reset when a stream starts from empty or a framed packet is consumed;
            /// ProcessNetworkBuffer treats more than 5 seconds without progress on an incomplete
            /// packet as corruption.
            /// </summary>
            public DateTime LastNetworkBufferUpdate = DateTime.Now;
            /// <summary>
            /// Out-of-order and not yet consumed segments keyed by their sequence number; a second
            /// segment with the same number replaces the queued one.
            /// </summary>
            public Dictionary<uint, NetworkPacket> StalePackets = new Dictionary<uint, NetworkPacket>();
            public object StalePacketsLock = new object();
            /// <summary>
            /// Set when the queue grows to a single entry, so it marks the start of the current
            /// wait; a gap in the sequence is skipped after 10 seconds past this time.
            /// </summary>
            public DateTime LastGoodNetworkPacketTime = DateTime.MinValue;
        }
        /// <summary>
        /// Four-tuple identifying one direction of a TCP connection, with addresses and ports kept
        /// as raw values in wire byte order so packet headers and TCP table rows compare without
        /// conversion.
        /// </summary>
        internal class FFXIVConnection
        {
            public uint ipSource;
            public ushort sourcePort;
            public uint ipDest;
            public ushort destPort;
            /// <summary>
            /// Arrival time, used to expire entries of the ignore list after 30 seconds; it takes
            /// no part in equality.
            /// </summary>
            public DateTime timeStamp;

            /// <summary>
            /// Equality is direction-sensitive: a tuple A to B never equals B to A, so a list entry
            /// built as server to client matches only inbound segments.
            /// </summary>
            public override bool Equals(object obj)
            {
                var other = obj as FFXIVConnection;
                if (other == null)
                    return false;

                return ipSource == other.ipSource && ipDest == other.ipDest && sourcePort == other.sourcePort && destPort == other.destPort;
            }

            /// <summary>
            /// XORs the same four fields Equals compares, so equal tuples always hash alike; a
            /// reversed tuple also hashes alike but fails Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)(ipSource ^ ipDest) ^ sourcePort ^ destPort;
            }

            /// <summary>
            /// Ports are swapped to host order for display; for example wire bytes 0x1F 0x90 read
            /// little-endian give 0x901F, and NetworkToHostOrder turns that into 0x1F90, shown as
            /// 8080.
            /// </summary>
            public override string ToString()
            {
                return new IPEndPoint((long)ipSource, (ushort)IPAddress.NetworkToHostOrder((short)sourcePort)).ToString()
                    + " -> "
                    + new IPEndPoint((long)ipDest, (ushort)IPAddress.NetworkToHostOrder((short)destPort)).ToString();
            }
        }
        /// <summary>
        /// Copy of one segment's payload, kept with its sequence number and PSH flag while it waits
        /// in StalePackets.
        /// </summary>
        internal class NetworkPacket
        {
            public uint TcpSeq;
            public byte[] buffer;
            public bool flagPush;
        }
        /// <summary>
        /// Merged view of one combatant: name and position come from the memory scanner, while HP,
        /// MP, TP and statuses are also updated from stats messages.
        /// </summary>
        public class NetworkCombatant
        {
            public uint ID;
            public string Name;
            public int CurrentHP;
            public int MaxHP;
            public int CurrentMP;
            public int MaxMP;
            public int CurrentTP;
            public int MaxTP;
            public float PosX;
            public float PosY;
            public float PosZ;
            public DateTime LastModified;
            /// <summary>
            /// Word at offset 32 of the last 0x01410014 message applied to this combatant; a
            /// message repeating it skips the status section.
            /// </summary>
            public uint LastBuffPacketID;
            /// <summary>
            /// Statuses with a known or self source, used to pair later removals with their source
            /// and to suppress repeated gain lines.
            /// </summary>
            public List<NetworkBuff> Buffs = new List<NetworkBuff>();
            /// <summary>
            /// Statuses seen without a source; they wait about 100 ms for an ability message to
            /// name one, then are logged and moved to Buffs by the sweep at the top of
            /// ProcessPacket.
            /// </summary>
            public List<NetworkBuff> UnknownBuffs = new List<NetworkBuff>();
        }
        /// <summary>
        /// One status application; Timestamp comes from the packet header, not local time, and
        /// Duration is in seconds as added with AddSeconds.
        /// </summary>
        public class NetworkBuff
        {
            public short BuffID;
            public short BuffExtra;
            public DateTime Timestamp;
            public double Duration;
            /// <summary>
            /// Source of the status; 3758096384 is stored when the message gives no source or a
            /// zero source.
            /// </summary>
            public uint ActorID;
            public uint TargetID;
        }
        /// <summary>
        /// Guards _Combatants and the Buffs and UnknownBuffs lists of the combatants inside it.
        /// </summary>
        private object _CombatantLock = new object();
        /// <summary>
        /// MinValue makes the first RefreshCombatantCache call load the dictionary at once.
        /// </summary>
        private DateTime _CombatantLastSync = DateTime.MinValue;

        /// <summary>
        /// A ground marker is keyed by its slot index 0 to 2 with a position; a target marker is
        /// keyed by its marker type with the target and the placing actor.
        /// </summary>
        private class NetworkMarker
        {
            public enum MarkerTypeEnum
            {
                Ground = 0x01,
                Target = 0x02,
            };
            public MarkerTypeEnum MarkerType;
            public int Marker;
            public float PosX;
            public float PosY;
            public float PosZ;
            public uint TargetID;
            public uint ActorID;
        }

        /// <summary>
        /// Current markers, compared with each incoming marker message to log Add, Update or Delete
        /// lines; read and changed under _MarkerLock.
        /// </summary>
        List<NetworkMarker> _Markers = new List<NetworkMarker>();
        object _MarkerLock = new object();
        /// <summary>
        /// Null until RefreshCombatantCache first runs; Uninitialize sets it back to null.
        /// </summary>
        Dictionary<uint, NetworkCombatant> _Combatants;
        MemoryScanSettings _config;
        /// <summary>
        /// Guards _FFXIVConnectionList and _IgnoreConnectionslist during the filtering in
        /// ProcessData.
        /// </summary>
        object _FFXIVConnectionLock = new object();
        List<IFStateObject> _IFState;
        /// <summary>
        /// Inbound tuples of the game's current TCP connections, replaced wholesale by
        /// UpdateFFXIVConnectionList.
        /// </summary>
        List<FFXIVConnection> _FFXIVConnectionList = new List<FFXIVConnection>();
        /// <summary>
        /// Tuples already found not to belong to the game; they skip the costly table lookup until
        /// they expire after 30 seconds.
        /// </summary>
        List<FFXIVConnection> _IgnoreConnectionslist = new List<FFXIVConnection>();

        /// <summary>
        /// Sets up in order: clears any earlier run, stores the settings, picks local addresses,
        /// loads the game's connection list, then starts capture on each address. An error in one
        /// address is logged and the others still start; any other error sets Abort.
        /// </summary>
        internal override void Initialize(FFXIV_ACT_Plugin plugin, object config)
        {
            try
            {
                //Unload first if we are initializing twice.
                if (this.Initialized)
                    this.Uninitialize();

                //Now load
                base.Initialize(plugin, config);

                //Store the configuration for later.
                _config = config as MemoryScanSettings;

                //load the list of IP devices
                _IFState = new List<IFStateObject>();
                // An empty NetworkIP setting selects every local IPv4 address; otherwise only the
                // address equal to it, so a setting that matches nothing starts no capture.
                foreach (string ip in GetNetworkInterfaces().Where(x => _config.NetworkIP == "" || x == _config.NetworkIP))
                {
                    _config.LogOutput.LogDebug("Listening to local IP Address: " + ip);
                    // One state object per address; each carries its own receive buffer and
                    // connection list, so interfaces never share reassembly state.
                    _IFState.Add(new IFStateObject { ip_address = ip });
                }

                //Pull the FFXIV network connection list.
                UpdateFFXIVConnectionList();

                // The handler is attached once per Initialize; Uninitialize removes it before
                // stopping capture.
                if (_config.UseWinPCap)
                    WinPcapWrapper.DataReceived += new EventHandler<WinPcapWrapper.DataReceivedEventArgs>(WinPcapWrapper_DataReceived);

                //And start capturing per each IP.
                foreach (IFStateObject state in _IFState)
                {

                    try
                    {
                        if (_config.UseWinPCap)
                        {
                            // Picks the first capture device whose address list holds this IP;
                            // capture starts only when that device has a non-blank name.
                            state.device = WinPcapWrapper.GetAllDevices().FirstOrDefault(x => x.Addresses.Contains(state.ip_address));
                            if (!string.IsNullOrWhiteSpace(state.device.Name))
                                WinPcapWrapper.StartCapture(state);
                        }
                        else
                        {
                            // A raw IP socket hands over whole datagrams with the IP header, which
                            // is why ProcessData parses from byte 0.
                            state.socket = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Raw, ProtocolType.IP);
                            // Binding to the interface address with port 0 ties the socket to this
                            // interface for all ports.
                            state.socket.Bind(new IPEndPoint(IPAddress.Parse(state.ip_address), 0));
                            state.socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AcceptConnection, true);

                            byte[] byTrue = new byte[4] { 0x03, 0x00, 0x00, 0x00 };
                            byte[] byOut = new byte[4];
                            // ReceiveAll makes the socket receive every IP packet on the interface
                            // rather than only those addressed to the socket.
                            state.socket.IOControl(IOControlCode.ReceiveAll, byTrue, byOut);
                            // Kernel receive buffer of 512000 bytes to hold bursts while OnReceive
                            // is busy processing the previous datagram.
                            state.socket.ReceiveBufferSize = 512000;
                            // Starts the receive loop; OnReceive re-arms itself after each
                            // datagram until Abort is set.
                            state.socket.BeginReceive(state.buffer, 0, state.buffer.Length, SocketFlags.None, new AsyncCallback(this.OnReceive), state);
                        }
                    }
                    catch
                    {
                        // A socket that could not start listening is released, so Uninitialize
                        // does not shut down a socket that never connected.
                        if (state.socket != null)
                        {
                            state.socket.Close();
                            state.socket = null;
                        }
                        // Link-local 169.254 addresses fail quietly, since such an address usually
                        // has no working network behind it.
                        if (!state.ip_address.StartsWith("169.254"))
                            _config.LogOutput.LogError("Unable to access network on IP Address [" + state.ip_address + "].");
                    }
                }
            }
            catch (Exception ex)
            {
                //An unexpected error, clean us up.
                _config.LogOutput.LogError("Unexpected error trying to read network data.  Please restart ACT.  " + ex.ToString() + " " + (ex.InnerException != null ? ex.InnerException.ToString() : ""));
                // Abort stops OnReceive from re-arming, so no capture continues after a failed
                // setup.
                this.Abort = true;
            }
        }

        /// <summary>
        /// WinPcap delivers data on its own callback; the data runs through the same ProcessData
        /// path as the raw socket, with the state object stored on the device.
        /// </summary>
        private void WinPcapWrapper_DataReceived(object sender, WinPcapWrapper.DataReceivedEventArgs e)
        {
            try
            {
                // ProcessData reads the protocol at byte 9 and the addresses at bytes 12 and 16,
                // so the data is expected to start at the IPv4 header.
                ProcessData(e.Device.State, e.Data, e.Data.Length);
            }
            catch (Exception ex)
            {
                // Wraps the error and lets it propagate to the WinPcapWrapper caller instead of
                // logging it here.
                throw new ApplicationException("Error processing Network Data.", ex);
            }
        }

        /// <summary>
        /// Tears down in reverse: Abort first so pending receive callbacks stop re-arming, then
        /// sockets, capture events, settings and cached state.
        /// </summary>
        internal override void Uninitialize()
        {
            this.Abort = true;

            //Close down our listen socket.
            if (_IFState != null && _IFState.Count > 0)
            {
                foreach (IFStateObject state in _IFState)
                {
                    if (state != null && state.socket != null)
                    {
                        // Shutdown before Close ends both directions; a pending BeginReceive then
                        // completes and OnReceive sees Abort or an ObjectDisposedException.
                        state.socket.Shutdown(SocketShutdown.Both);
                        state.socket.Close();
                        state.socket.Dispose();
                        state.socket = null;
                    }

                    lock (state.connectionLock)
                    {
                        // A fresh list is swapped in under the lock, dropping all reassembly state
                        // while a concurrent ProcessData holding the lock finishes on the old
                        // list.
                        state.connections = new List<NetworkConnection>();
                    }
                }
            }

            // A new delegate for the same method and target compares equal to the one added, so
            // this removes the handler attached in Initialize.
            WinPcapWrapper.DataReceived -= new EventHandler<WinPcapWrapper.DataReceivedEventArgs>(WinPcapWrapper_DataReceived);
            WinPcapWrapper.StopAllCapture();

            // OnReceive checks _config for null before logging, so late callbacks after teardown
            // do not log.
            _config = null;
            _IFState = null;

            lock (this._CombatantLock)
            {
                // Resetting the sync time makes the next RefreshCombatantCache reload from the
                // scanner at once.
                _Combatants = null;
                _CombatantLastSync = DateTime.MinValue;
            }

            lock (this._FFXIVConnectionLock)
            {
                _FFXIVConnectionList = new List<FFXIVConnection>();
                _IgnoreConnectionslist = new List<FFXIVConnection>();
            }

            base.Uninitialize();
        }

        public static List<string> GetNetworkInterfaces()
        {
            var ips = new List<string>();

            //Get all IP Addresses by looping the network interfaces.
            foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (string ip in network.GetIPProperties().UnicastAddresses.Select(x => x.Address.ToString() ?? ""))
                {
                    //Take the IPV4 addresses, which are sub 15, have a dot, and are unique.
                    if (ip.Length <= 15 && ip.Contains('.') && !ips.Any(x => x == ip))
                        ips.Add(ip);
                }
            }

            return ips;
        }

        /// <summary>
        /// Returns false when there is no game connection or no interface to capture on; otherwise
        /// it asks the firewall wrapper and returns true when the firewall is off or both its
        /// application and rule checks pass.
        /// </summary>
        public bool ValidateNetworkAccess()
        {
            //Do we have any packets to listen to or filter by?
            if (_FFXIVConnectionList == null || !_FFXIVConnectionList.Any() || _IFState == null || !_IFState.Any())
                return false;

            //We have packets, lets check the firewall.
            #region Firewall Check
            try
            {
                var firewall = new FirewallWrapper();
                if (firewall.IsFirewallDisabled())
                    return true;

                // Shows a modal message box, so the calling thread waits until the user closes it;
                // when reached through ProcessData that thread is a receive callback.
                if (!firewall.IsFirewallApplicationConfigured() || !firewall.IsFirewallRuleConfigured())
                {
                    MessageBox.Show("Unable to access network data due to Windows Firewall.  Please disable, or add a TCP rule for Advanced Combat Tracker.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Errors whose message holds this code are treated as the firewall state being
                // unknown, and the check passes.
                if (ex.Message.Contains("800706D9"))  //WMI error
                {
                    _config.LogOutput.LogDebug("Cannot determine Windows Firewall Status.");
                    //Just assume the firewall is setup right and hope for the best.
                    return true;
                }

                // Any other error during the check fails validation after logging.
                _config.LogOutput.LogError("Error validating firewall." + ex);
                return false;
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Receive callback for the raw socket loop: it ends the read, processes the datagram, and
        /// starts the next read with the same buffer.
        /// </summary>
        public void OnReceive(IAsyncResult ar)
        {
            try
            {
                IFStateObject state = (IFStateObject)ar.AsyncState;

                int nReceived = 0;
                try
                {
                    // EndReceive is skipped once Abort is set, so teardown does not read from a
                    // closed socket.
                    if (!this.Abort)
                        nReceived = state.socket.EndReceive(ar);
                }
                catch (Exception)
                {
                    // A failed EndReceive counts as zero bytes; the loop still re-arms while Abort
                    // is clear.
                    nReceived = 0;
                }

                if (!this.Abort)
                {
                    if (nReceived > 0)
                    {
                        try
                        {
                            // ProcessData finishes and copies any payload it keeps before the next
                            // BeginReceive, so reusing state.buffer for the next read does not
                            // overwrite data still in use.
                            ProcessData(state, state.buffer, nReceived);
                        }
                        catch (Exception ex)
                        {
                            // A processing error is logged without stopping the loop, so one bad
                            // datagram does not end capture.
                            if (_config != null)
                                _config.LogOutput.LogError("Error while processing buffer data." + ex.ToString() + " " + (ex.InnerException != null ? ex.InnerException.ToString() : ""));
                        }
                    }

                    //If we're not abort, setup to receive more data.
                    state.socket.BeginReceive(state.buffer, 0, state.buffer.Length, SocketFlags.None, new AsyncCallback(this.OnReceive), state);
                }
            }
            catch (ObjectDisposedException)
            {
                //This fires when the socket is closed during socket.endreceive
                //which really isn't that big of a deal.
            }
            catch (Exception ex)
            {
                // Errors from re-arming are logged and end the loop for this interface, since no
                // further BeginReceive is issued.
                if (_config != null)
                    _config.LogOutput.LogError("Error while processing buffer data." + ex.ToString() + " " + (ex.InnerException != null ? ex.InnerException.ToString() : ""));
            }
        }

        /// <summary>
        /// Parses one IPv4 datagram: drops anything not TCP (protocol 6), checks header lengths,
        /// filters by the game's connection tuples, extracts the TCP payload, queues it by sequence
        /// number and appends in-order bytes to the connection stream. The IP header length is the
        /// low nibble of byte 0 times 4, so 0x45 gives 20 bytes.
        /// </summary>
        private void ProcessData(IFStateObject state, byte[] byteData, int nReceived)
        {
            //If I receive a null buffer, skip our uneeded work and get back to reading.
            if (byteData == null)
                return;

            //Get the protocol being used, skip if it isn't TCP.
            if (byteData[9] != 0x06)
                return;

            //Get the IP header length
            var IPHeaderLength = (byte)((byteData[0] & 0x0F) * 4);

            //Get the IP packet length
            var IPPacketLength = (UInt16)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(byteData, 2));

            //Make sure the incoming buffer is long enough.
            if (nReceived < IPPacketLength || IPHeaderLength > IPPacketLength)
            {
                // Logs at most the first 100 bytes of the bad datagram as hex.
                _config.LogOutput.LogDebug("IP Packet length incorrect.  Data=" + GetHexBuffer(byteData, 0, nReceived > 100 ? 100 : nReceived));
                return;
            }

            //Ok we have an IP packet
            var connection = new FFXIVConnection();
            // Addresses and ports are read with BitConverter in machine order and kept raw,
            // matching values taken from the TCP table without conversion.
            connection.ipSource = (uint)BitConverter.ToInt32(byteData, 12);
            connection.ipDest = (uint)BitConverter.ToInt32(byteData, 16);
            connection.sourcePort = (ushort)BitConverter.ToInt16(byteData, IPHeaderLength);
            connection.destPort = (ushort)BitConverter.ToInt16(byteData, IPHeaderLength + 2);
            connection.timeStamp = DateTime.Now;

            #region Filter packets not coming from FFXIV servers
            // Filtering order: known game tuple, then ignore list, then a fresh TCP table read and
            // a recheck; a tuple found in none is added to the ignore list. An unknown tuple thus
            // costs one table read, then nothing more until its ignore entry expires after 30
            // seconds.
            lock (this._FFXIVConnectionLock)
            {
                var found = false;
                // Linear scan with Equals; the lists are small, one entry per game connection.
                for (int i = 0; i < _FFXIVConnectionList.Count; i++)
                {
                    if (connection.Equals(_FFXIVConnectionList[i]))
                    {
                        found = true;
                        break;
                    }
                }

                //Ignore unconnected IPs
                if (!found)
                {
                    for (int i = 0; i < _IgnoreConnectionslist.Count; i++)
                    {
                        if (connection.Equals(_IgnoreConnectionslist[i]))
                        {
                            found = true;
                            break;
                        }
                    }

                    // A tuple already known to be foreign is dropped without refreshing the list.
                    if (found)
                        return;

                    // The segment may belong to a connection opened since the last refresh, so the
                    // game's table is read again before giving up.
                    UpdateFFXIVConnectionList();
                    for (int i = 0; i < _FFXIVConnectionList.Count; i++)
                    {
                        if (connection.Equals(_FFXIVConnectionList[i]))
                        {
                            found = true;
                            break;
                        }
                    }

                    //Does that package correspond to an actual recently found FFXIV game connection?
                    if (!found)
                    {
                        // The timeStamp set above starts this entry's 30-second ignore period.
                        _IgnoreConnectionslist.Add(connection);
                        return;
                    }
                }
            }
            #endregion

            //Make sure the incoming buffer is long enough to contain the TCP header fields we read.
            if (IPHeaderLength + 12 > nReceived)
            {
                // Byte 12 past the IP header holds the TCP data offset, so at least that far must
                // have been received.
                _config.LogOutput.LogDebug("TCP Packet length incorrect.  Data=" + GetHexBuffer(byteData, 0, nReceived > 100 ? 100 : nReceived));
                return;
            }

            #region TCP Stuff

            //We will use the TCP sequence to make sure we are processing packets in order.
            var Seq = (UInt32)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(byteData, IPHeaderLength + 4));

            //Get the TCP header length
            var TCPHeaderLength = (Byte)(((byteData[IPHeaderLength + 12] & 0xF0) >> 4) * 4);

            //Now the buffer from the TCP packet extraction
            var TCPDataSize = nReceived - IPHeaderLength - TCPHeaderLength;
            // Rejects a TCP header longer than the received data; for example 1500 received with
            // 20 IP and 20 TCP header bytes gives 1460 payload bytes, inside the range.
            if (TCPDataSize < 0 || TCPDataSize > 65536)
            {
                _config.LogOutput.LogDebug("Bad DataSize.  Data=" + GetHexBuffer(byteData, 0, nReceived > 100 ? 100 : nReceived));
                return;
            }

            //If no data in this packet, skip the rest (push, ack are causing this)
            if (IPPacketLength == IPHeaderLength + TCPHeaderLength)
                return;

            // Bit 0x08 of the TCP flags byte at offset 13 is PSH, used below to decide when the
            // stream is framed.
            var Push = (byteData[IPHeaderLength + 13] & 0x08) != 0;

            // Per-interface lock: segments of one interface's connections are reassembled one at a
            // time.
            lock (state.connectionLock)
            {
                //Get our connection, add if dne
                var connectionAbstracted = state.connections.FirstOrDefault(x => connection.Equals(x));
                // First segment of this tuple on this interface creates its reassembly state with
                // empty queue and unset expected sequence.
                if (connectionAbstracted == null)
                {
                    connectionAbstracted = new NetworkConnection();
                    connectionAbstracted.ipSource = connection.ipSource;
                    connectionAbstracted.sourcePort = connection.sourcePort;
                    connectionAbstracted.ipDest = connection.ipDest;
                    connectionAbstracted.destPort = connection.destPort;
                    state.connections.Add(connectionAbstracted);
                }

                //If there are no bytes in the packet don't process it.
                if (TCPDataSize == 0)
                    return;

                //And now the actual TCP data.
                var buffer = new Byte[TCPDataSize];
                // The payload is copied out because the receive buffer is reused for the next
                // datagram.
                System.Array.Copy(byteData, IPHeaderLength + TCPHeaderLength, buffer, 0, TCPDataSize);

                #region Deal with TCP Issues

                // A queued segment with the same sequence is a retransmission; the newer copy
                // replaces it and the two lengths are logged.
                if (connectionAbstracted.StalePackets.ContainsKey(Seq))
                {
                    var ep = connectionAbstracted.StalePackets[Seq];
                    _config.LogOutput.LogDebug("Retransmitted TCP packet detected. " + connection.ToString() + " [" + Seq.ToString("X4") + "], Old Length = [" + ep.buffer.Length + "], New Length=[" + buffer.Length + "].");
                    connectionAbstracted.StalePackets.Remove(Seq);
                }

                //Add the packet to our queue.
                connectionAbstracted.StalePackets.Add(Seq, new NetworkPacket { TcpSeq = Seq, buffer = buffer, flagPush = Push });

                //Initialize the TCP sequence if needed
                if (!connectionAbstracted.NextTCPSequence.HasValue)
                    connectionAbstracted.NextTCPSequence = Seq;

                // A queue of one means the wait for the next gap starts now.
                if (connectionAbstracted.StalePackets.Count == 1)
                    connectionAbstracted.LastGoodNetworkPacketTime = DateTime.Now;

                //If the expected packet has not shown up for a while, restart the stream from the oldest packet we have.
                if (!connectionAbstracted.StalePackets.Any(x => x.Key <= connectionAbstracted.NextTCPSequence.Value))
                {
                    // While the expected sequence is missing, new segments are only queued; after
                    // 10 seconds the missing bytes are given up.
                    if (DateTime.Now.Subtract(connectionAbstracted.LastGoodNetworkPacketTime).TotalSeconds > 10)
                    {
                        _config.LogOutput.LogError("TCP Packet ID [" + connectionAbstracted.NextTCPSequence.Value.ToString("X4") + "] Not Found, resetting stream.");
                        // Restarts at the lowest queued sequence; for example expected 1000 with
                        // 1500 and 3000 queued continues from 1500, losing bytes 1000 to 1499.
                        connectionAbstracted.NextTCPSequence = connectionAbstracted.StalePackets.Min(x => x.Key);
                    }
                    else
                        return;
                }

                //Attempt to process stale packets.
                while (connectionAbstracted.StalePackets.Any(x => x.Key <= connectionAbstracted.NextTCPSequence.Value))
                {
                    // Number of leading bytes of the chosen segment already in the stream; zero
                    // when it starts exactly at the expected sequence.
                    uint operationalDifference = 0;

                    NetworkPacket ep;
                    // An exact match at the expected sequence is taken first.
                    if (connectionAbstracted.StalePackets.ContainsKey(connectionAbstracted.NextTCPSequence.Value))
                    {
                        ep = connectionAbstracted.StalePackets[connectionAbstracted.NextTCPSequence.Value];
                    }
                    else
                    {
                        //Take the earliest packet that overlaps the expected sequence, and skip the part we already have.
                        ep = connectionAbstracted.StalePackets.Where(x => x.Key <= connectionAbstracted.NextTCPSequence.Value).OrderBy(x => x.Key).FirstOrDefault().Value;
                        // Otherwise the lowest segment starting before the expected sequence is
                        // used; for example expected 1100 and a 300-byte segment at 1000 give a
                        // difference of 100, so 200 new bytes are appended and 1300 becomes
                        // expected.
                        operationalDifference = connectionAbstracted.NextTCPSequence.Value - ep.TcpSeq;
                        _config.LogOutput.LogDebug("Processing earlier TCP Sequence ID.  Expected=[" + connectionAbstracted.NextTCPSequence.Value.ToString("X4") + "], Actual=[" + ep.TcpSeq.ToString("X4") + "].");
                    }

                    //Remove this entry from the collection of packets waiting to be processed.
                    connectionAbstracted.StalePackets.Remove(ep.TcpSeq);

                    //Re-create a stream.
                    if (connectionAbstracted.NetworkBufferPos == 0)
                        connectionAbstracted.LastNetworkBufferUpdate = DateTime.Now;

                    //Nothing new in this packet.
                    if (operationalDifference >= ep.buffer.Length)
                        continue;

                    // The expected sequence moves to the end of this segment, so the loop picks up
                    // any queued segment that now lines up.
                    connectionAbstracted.NextTCPSequence = ep.TcpSeq + (uint)ep.buffer.Length;

                    // Bytes of this segment not yet in the stream.
                    var copyLength = ep.buffer.Length - (int)operationalDifference;

                    //Make room in the stream buffer by processing what we already have.
                    if (connectionAbstracted.NetworkBufferPos + copyLength > connectionAbstracted.NetworkBuffer.Length)
                        ProcessNetworkBuffer(connectionAbstracted);

                    //Still no room, the buffered data cannot be used.
                    if (connectionAbstracted.NetworkBufferPos + copyLength > connectionAbstracted.NetworkBuffer.Length)
                    {
                        // When framing frees no room, the whole buffered stream and these new
                        // bytes are dropped; the next bytes are treated as a fresh stream and
                        // framing resyncs on the next packet header.
                        _config.LogOutput.LogError("Network buffer full [" + connectionAbstracted.NetworkBufferPos.ToString() + "] for Connection " + connectionAbstracted.ToString() + ", discarding [" + copyLength.ToString() + "] new bytes and resetting buffer.");
                        connectionAbstracted.NetworkBufferPos = 0;
                        continue;
                    }

                    // Appends only the new part, skipping the overlap found above.
                    System.Array.Copy(ep.buffer, operationalDifference, connectionAbstracted.NetworkBuffer, connectionAbstracted.NetworkBufferPos,
                        copyLength);
                    // Advance the fill level after the copy so framing sees the new bytes.
                    connectionAbstracted.NetworkBufferPos += copyLength;

                    //Process only if the Push flag is set (end of buffer) so that the processor has the whole packet
                    if (ep.flagPush)
                        ProcessNetworkBuffer(connectionAbstracted);
                }

                #endregion
            }
            #endregion
        }

        /// <summary>
        /// Framing loop over one connection's stream: each pass checks the 40-byte packet header,
        /// cuts one whole packet off the front, inflates it if needed and hands each message inside
        /// to ProcessPacket. It stops when data runs short or the header is bad, keeping the rest
        /// for the next call.
        /// </summary>
        private void ProcessNetworkBuffer(NetworkConnection connection)
        {
            //Packet header: magic at 0, timestamp at 16, packet size at 24, message count at 30, compression at 32; data starts at 40.
            RefreshCombatantCache();

            // Repeats until too little data remains or a check breaks out, so one call can consume
            // several packets.
            while (true)
            {
                //We need more data to process.
                if (connection.NetworkBufferPos < 28)
                    break;

                UInt32 PacketSize = 0;
                byte[] curBuffer = null;
                // The buffer lock covers only the cut; the messages are decoded after it is
                // released.
                lock (connection.NetworkBufferLock)
                {
                    // Rejects a stream that does not start with the expected magic or an all-zero
                    // first 16 bytes, so framing stays aligned on packet boundaries.
                    if (System.BitConverter.ToUInt32(connection.NetworkBuffer, 0) != 1101025874)
                    {
                        //A header of all zeros is accepted as well.
                        if (System.BitConverter.ToUInt32(connection.NetworkBuffer, 0) != 0
                        || System.BitConverter.ToUInt32(connection.NetworkBuffer, 4) != 0
                        || System.BitConverter.ToUInt32(connection.NetworkBuffer, 8) != 0
                        || System.BitConverter.ToUInt32(connection.NetworkBuffer, 12) != 0)
                        {
                            // The first 24 bytes of the rejected header are logged before
                            // searching for the next header.
                            _config.LogOutput.LogError("Bad Packet header: " + GetHexBuffer(connection.NetworkBuffer, 0, 24));

                            //Something bad happened, lets rollback our buffer to the next packet header.
                            FixNetworkBuffer(connection);

                            //Pop out of this loop.
                            break;
                        }
                    }

                    // Packet size at offset 24 counts the whole packet, header included.
                    PacketSize = System.BitConverter.ToUInt32(connection.NetworkBuffer, 24);
                    // Zero or more than 65536 bytes cannot be framed; the stream is advanced to
                    // the next magic.
                    if (PacketSize == 0 || PacketSize > 65536)
                    {
                        _config.LogOutput.LogError("Bad Packet Size [" + PacketSize.ToString("X8") + "].");

                        //Something bad happened, lets rollback our buffer to the next packet header.
                        FixNetworkBuffer(connection);

                        //Pop out of this loop.
                        break;
                    }

                    //Make sure we have enough.
                    if (connection.NetworkBufferPos < PacketSize)
                    {
                        //If we've been stuck for long enough, consider the buffer corrupt and fix it.
                        if (DateTime.Now.Subtract(connection.LastNetworkBufferUpdate).TotalSeconds > 5)
                        {
                            // An incomplete packet waits for more segments; after 5 seconds with
                            // no progress the stream is resynced instead.
                            _config.LogOutput.LogError("Not enough network data [" + connection.NetworkBufferPos.ToString() + "] to process for Packet Size [" + PacketSize.ToString() + "], and no new data processed for 5 seconds.");
                            FixNetworkBuffer(connection);
                        }

                        //Pop out of this loop
                        break;
                    }

                    //Create a buffer to hold the packet.
                    curBuffer = new byte[PacketSize];

                    //Get our packet, and move our buffer along.
                    System.Array.Copy(connection.NetworkBuffer, curBuffer, PacketSize);
                    // Shifts the remaining bytes to the front; for example 500 buffered and a
                    // 200-byte packet leave 300 bytes at offset 0.
                    System.Array.Copy(connection.NetworkBuffer,
                        (long)PacketSize,
                        connection.NetworkBuffer,
                        0,
                        connection.NetworkBufferPos - PacketSize);

                    // Update the count to match the shift.
                    connection.NetworkBufferPos -= (int)PacketSize;

                    //And update our "tickover" time to prevent a bad data buffer that never downloads enough data and gets stuck backlogged with tcp packets.
                    connection.LastNetworkBufferUpdate = DateTime.Now;
                }

                // A packet of 40 bytes or less has no message data; the method returns, leaving
                // further packets for a later call.
                if (PacketSize <= 40)
                {
                    _config.LogOutput.LogError("Packet Size [" + PacketSize.ToString() + "] too small, cannot process.");
                    return;
                }

                //Process our packet info.
                var packetTime = System.BitConverter.ToUInt64(curBuffer, 16);
                // The header's millisecond count is added to Memory.Date1970 and converted to
                // local time; every message in the packet shares this date.
                var packetDate = Memory.Date1970.AddMilliseconds(packetTime).ToLocalTime();

                // Message count at offset 30 bounds the message loop below.
                var MessageCount = System.BitConverter.ToInt16(curBuffer, 30);
                // Values 0 and 1 mean the data after the header is stored as is; any other value
                // is inflated.
                var CompressionFlag = System.BitConverter.ToInt16(curBuffer, 32);

                // Decoded message data for this packet, at most 65536 bytes.
                var newBuffer = new byte[65536];
                var dataSize = 0;
                // Uncompressed path copies the data after the header into newBuffer.
                if (CompressionFlag == 0 || CompressionFlag == 1)
                {
                    // dataSize is the packet size minus the 40-byte header.
                    dataSize = (int)PacketSize - 40;
                    // Copies 32-bit words; a 104-byte packet gives 104/4 - 10 = 16 words, the 64
                    // bytes after the header.
                    for (int i = 0; i < (PacketSize / 4) - 10; i++)
                        System.Array.Copy(BitConverter.GetBytes(System.BitConverter.ToUInt32(curBuffer, (i * 4) + 40)), 0, newBuffer, i * 4, 4);
                }
                else
                {
                    try
                    {
                        // Inflates from two bytes past the 40-byte header to the end of the
                        // packet.
                        using (var stream = new DeflateStream(new MemoryStream(curBuffer, 42, curBuffer.Length - 42), CompressionMode.Decompress))
                        {
                            // dataSize is the byte count this single Read returned.
                            dataSize = stream.Read(newBuffer, 0, newBuffer.Length);
                        }
                    }
                    catch (Exception e)
                    {
                        // On a decoding failure the whole packet is logged as hex and the framing
                        // loop ends.
                        var sb = new StringBuilder((int)PacketSize * 2);
                        for (var i = 0; i < PacketSize; i++)
                            sb.Append(curBuffer[i].ToString("X2"));

                        _config.LogOutput.LogError("Error decrypting packet.  " + sb.ToString(), e);
                        break;
                    }
                }

                //Ok we have our data buffer now, lets iterate our messages.  Each message starts with its size.
                var pos = 0;
                try
                {
                    // Messages are packed back to back, each starting with its own 32-bit size.
                    for (var i = 0; i < MessageCount; i++)
                    {
                        // A message must have at least its 4-byte size inside the decoded data.
                        if (pos + 4 > dataSize)
                        {
                            _config.LogOutput.LogError("Invalid packet message: Current Position [" + pos.ToString() + "] > Uncompressed size [" + dataSize.ToString() + "].  " + GetHexBuffer(newBuffer, 0, dataSize));
                            return;
                        }

                        // Size includes the size field itself, so adding it to pos reaches the
                        // next message.
                        var messageSize = System.BitConverter.ToUInt32(newBuffer, pos);

                        // A message running past the decoded data ends this packet.
                        if (pos + messageSize > dataSize)
                        {
                            _config.LogOutput.LogError("Invalid packet message: messageSize exceeds packet size." + messageSize.ToString() + "|" + dataSize.ToString() + "|" + GetHexBuffer(newBuffer, 0, dataSize));
                            return;
                        }

                        // Each message is decoded with the packet's date.
                        ProcessPacket(newBuffer, pos, (int)messageSize, packetDate);
                        pos += (int)messageSize;
                    }
                }
                catch (Exception ex)
                {
                    // An exception in a message handler is logged with the decoded data and ends
                    // the framing loop; the packet is already removed from the stream.
                    _config.LogOutput.LogError("Error while processing packet at position [" + pos.ToString() + "].  " + GetHexBuffer(newBuffer, 0, dataSize), ex);

                    break;
                }

            }
        }

        /// <summary>
        /// Discards bytes from the front of the stream up to the next place holding the packet
        /// magic, starting at offset 1 so the current bad header is skipped. For example 50
        /// buffered bytes with the magic at offset 20 drop 20 bytes and keep 30.
        /// </summary>
        private void FixNetworkBuffer(NetworkConnection connection)
        {
            //Keep moving our packet stream along until we can find what looks like another packet.
            var p = 1;
            // Stops at the first offset holding the magic or at the buffered length.
            while (System.BitConverter.ToUInt32(connection.NetworkBuffer, p) != 1101025874 && p < connection.NetworkBufferPos)
                p++;

            // The discarded bytes are logged as hex.
            var sb = new StringBuilder(p * 2);
            for (var i = 0; i < p; i++)
                sb.Append(connection.NetworkBuffer[i].ToString("X2"));

            _config.LogOutput.LogError("Correcting network buffer, Discarding [" + p.ToString() + "] of [" + connection.NetworkBufferPos.ToString() + "] bytes from Connection " + connection.ToString() + ": " + sb.ToString());

            //If we didn't find anything, just create a new buffer.
            if (p >= connection.NetworkBufferPos)
                connection.NetworkBufferPos = 0;
            else
            {
                // Moves the bytes from the found header to the front of the buffer.
                System.Array.Copy(connection.NetworkBuffer, p, connection.NetworkBuffer,
                    0,
                    connection.NetworkBufferPos - p);
                // Fill level shrinks by the discarded count.
                connection.NetworkBufferPos -= p;
            }
        }

        /// <summary>
        /// Decodes one message: first logs statuses whose source stayed unknown, then dispatches on
        /// the 32-bit type at offset 16. Recognised types write a log line or update combatants and
        /// markers; others are ignored.
        /// </summary>
        private void ProcessPacket(byte[] buffer, int currentPos, int messageSize, DateTime packetDate)
        {
            // Messages under 24 bytes are too short to hold the type field and are skipped.
            if (messageSize < 24)
                return;

            // Raw dump writes each 32-bit word of the message as hex followed by a pipe.
            if (_config.LogAllNetworkData)
            {
                //Log all raw packets with this flag.
                var sb = new StringBuilder(messageSize * 2);
                // Only whole words are dumped; trailing bytes of a size not divisible by 4 are
                // left out.
                for (int i = 0; i < messageSize / 4; i++)
                    sb.Append(System.BitConverter.ToUInt32(buffer, currentPos + (i * 4)).ToString("X2") + "|");

                _config.LogOutput.WriteLine(MessageType.PacketDump, packetDate, sb.ToString());
            }

            //Get the message type.
            var messageType = System.BitConverter.ToUInt32(buffer, currentPos + 16);

            // Shared working variables for the message cases below; each case sets the ones it
            // uses.
            uint TargetID = 0;
            uint ActorID = 0;
            var Skill = 0;
            string fields = "";

            // Sweep run before every message, using the packet date as the clock: unknown-source
            // statuses older than 100 ms that no known-source copy within 100 ms accounts for and
            // that are not ignored are logged as gained.
            lock (_CombatantLock)
            {
                //Buffs with an unknown source are logged once they are older than 100ms.
                foreach (var ncActor in _Combatants.Where(x => x.Value.UnknownBuffs.Any(y => y.Timestamp < packetDate.AddSeconds(-.1))).Select(x => x.Value).ToList())
                {
                    // Index loop over the pending statuses; the list is pruned after the loop.
                    for (int i = 0; i < ncActor.UnknownBuffs.Count; i++)
                    {
                        var unknownBuff = ncActor.UnknownBuffs[i];

                        //It's old enough, it was not seen with a known source, and it is not an ignored buff.
                        if (unknownBuff.Timestamp < packetDate.AddSeconds(-.1)
                            && !ncActor.Buffs.Any(x => x.BuffID == unknownBuff.BuffID && Math.Abs(x.Timestamp.Subtract(unknownBuff.Timestamp).TotalSeconds) < .1)
                            && !Resources.Abilities.Instance.IsIgnoreAbilityByBuffID(unknownBuff.BuffID))
                        {
                            // Gain line: buff ID in lowercase hex, name, duration, source ID and
                            // name, target ID and name, extra, target max HP, then an empty field.
                            fields = unknownBuff.BuffID.ToString("X2").ToLower() + "|";
                            fields += StringHelper.ToProperCase(BuffList.Instance.GetBuffNameByID(unknownBuff.BuffID)) + "|";
                            fields += unknownBuff.Duration.ToString("0.00", CultureInfo.InvariantCulture) + "|";
                            fields += unknownBuff.ActorID.ToString("X4") + "|";
                            // The source name stays empty when the source is not a known
                            // combatant.
                            if (_Combatants.ContainsKey(unknownBuff.ActorID))
                                fields += StringHelper.ToProperCase(_Combatants[unknownBuff.ActorID].Name);
                            fields += "|" + unknownBuff.TargetID.ToString("X4") + "|";
                            fields += StringHelper.ToProperCase(ncActor.Name) + "|";
                            fields += unknownBuff.BuffExtra.ToString("X2") + "|";
                            fields += ncActor.MaxHP.ToString() + "|";
                            fields += "|";

                            _config.LogOutput.WriteLine(MessageType.NetworkBuff, packetDate, fields);

                            // Moving it to Buffs lets a later removal message pair with it and
                            // keeps the sweep from logging it twice.
                            ncActor.Buffs.Add(unknownBuff);
                        }
                    }

                    //Remove any that are too old.
                    ncActor.UnknownBuffs.RemoveAll(x => x.Timestamp < packetDate.AddSeconds(-.1));
                }
            }

            // Cleared after the sweep so each case starts building an empty line.
            fields = "";
            // Cases that finish their work return; cases that break fall through to the end with
            // no further effect.
            switch (messageType)
            {
                // Actor control: the target is at offset 4 and the subtype is the 16-bit value at
                // offset 32.
                case 0x01420014:
                    {
                        //Actor control: DoT/HoT ticks, cancelled abilities, deaths, target icons and lost statuses.
                        TargetID = System.BitConverter.ToUInt32(buffer, currentPos + 4);

                        // Line starts with target ID and name, shared by the subtypes below.
                        fields += TargetID.ToString("X2") + "|";
                        lock (_CombatantLock)
                        {
                            if (_Combatants.ContainsKey(TargetID))
                                fields += _Combatants[TargetID].Name;
                            fields += "|";
                        }

                        // Subtype 23 is a periodic tick; the kind code at offset 40 picks DoT (3)
                        // or HoT (4), and other kinds are not logged.
                        if (System.BitConverter.ToUInt16(buffer, currentPos + 32) == 23)
                        {
                            if (System.BitConverter.ToUInt32(buffer, currentPos + 40) == 0x03)
                            {
                                fields += "DoT|";
                                // GetHexData writes zero as 0 and other values as hex.
                                fields += GetHexData(buffer, currentPos + 36) + "|"; //Damage Dealt
                                fields += GetHexData(buffer, currentPos + 44); //Skill ID
                                lock (_CombatantLock)
                                {
                                    if (_Combatants.ContainsKey(TargetID))
                                        fields += "|" + GetCombatantStatus(_Combatants[TargetID]) + "|";
                                }
                                // Combatant status is appended only when the target is known.
                                _config.LogOutput.WriteLine(MessageType.NetworkDoT, packetDate, fields);

                                return;
                            }
                            else if (System.BitConverter.ToUInt32(buffer, currentPos + 40) == 0x04)
                            {
                                // Heals over time use the same message type as damage over time,
                                // told apart by the HoT field.
                                fields += "HoT|";
                                fields += GetHexData(buffer, currentPos + 36) + "|"; //Amount Healed
                                fields += GetHexData(buffer, currentPos + 44); //Skill ID
                                lock (_CombatantLock)
                                {
                                    if (_Combatants.ContainsKey(TargetID))
                                        fields += "|" + GetCombatantStatus(_Combatants[TargetID]) + "|";
                                }
                                _config.LogOutput.WriteLine(MessageType.NetworkDoT, packetDate, fields);

                                return;
                            }
                        }
                        else if (System.BitConverter.ToInt16(buffer, currentPos + 32) == 15)
                        {
                            // Subtype 15 carries the ability at offset 44 and a reason code at
                            // offset 48: 0 Cancelled, 1 Interrupted, anything else empty.
                            Skill = System.BitConverter.ToInt32(buffer, currentPos + 44);

                            fields += Skill.ToString("X2") + "|";
                            fields += StringHelper.ToProperCase(SkillList.Instance.GetSkillNameByID(Skill)) + "|";

                            if (System.BitConverter.ToUInt32(buffer, currentPos + 48) == 0)
                                fields += "Cancelled|";
                            else if (System.BitConverter.ToUInt32(buffer, currentPos + 48) == 1)
                                fields += "Interrupted|";
                            else
                                fields += "|";
                            // The cancel line carries the target ID and name, skill ID and name,
                            // then the reason.
                            _config.LogOutput.WriteLine(MessageType.NetworkCancelAbility, packetDate, fields);

                            return;
                        }
                        else if (System.BitConverter.ToInt16(buffer, currentPos + 32) == 6)
                        {
                            // Subtype 6 logs the ID at offset 36 with its name, after the target
                            // fields already added.
                            ActorID = System.BitConverter.ToUInt32(buffer, currentPos + 36);

                            lock (_CombatantLock)
                            {
                                fields += ActorID.ToString("X2") + "|";

                                if (_Combatants.ContainsKey(ActorID))
                                    fields += _Combatants[ActorID].Name;
                                fields += "|";
                            }

                            _config.LogOutput.WriteLine(MessageType.NetworkDeath, packetDate, fields);

                            return;
                        }
                        else if (System.BitConverter.ToInt16(buffer, currentPos + 32) == 34)
                        {
                            // Subtype 34 logs six raw words as hex.
                            fields += System.BitConverter.ToUInt32(buffer, currentPos + 28).ToString("X4") + "|";
                            // Upper 16 bits of the word whose lower half is the subtype value 34.
                            fields += (System.BitConverter.ToUInt32(buffer, currentPos + 32) >> 16).ToString("X4") + "|";
                            fields += System.BitConverter.ToUInt32(buffer, currentPos + 36).ToString("X4") + "|";
                            fields += System.BitConverter.ToUInt32(buffer, currentPos + 40).ToString("X4") + "|";
                            fields += System.BitConverter.ToUInt32(buffer, currentPos + 44).ToString("X4") + "|";
                            fields += System.BitConverter.ToUInt32(buffer, currentPos + 48).ToString("X4") + "|";

                            // Written with the target ID and name in front.
                            _config.LogOutput.WriteLine(MessageType.NetworkTargetIcon, packetDate, fields);
                            return;
                        }
                        else if (System.BitConverter.ToInt16(buffer, currentPos + 32) == 21)
                        {
                            //Status lost.
                            var buffID = System.BitConverter.ToUInt16(buffer, currentPos + 36);
                            // ID and extra are the two 16-bit halves of the word at offset 36.
                            var buffExtra = System.BitConverter.ToUInt16(buffer, currentPos + 36 + 2);
                            NetworkCombatant ncTarget = null;
                            NetworkCombatant ncActor = null;

                            lock (_CombatantLock)
                            {
                                //We need to search for the most likely source of this buff before we remove it.
                                if (_Combatants.ContainsKey(TargetID))
                                {
                                    ncTarget = _Combatants[TargetID];
                                    NetworkBuff sourceBuff = null;

                                    //Only one buff with this ID, so that's the one.
                                    if (ncTarget.Buffs.Count(x => x.BuffID == buffID) == 1)
                                    {
                                        sourceBuff = ncTarget.Buffs.Single(x => x.BuffID == buffID);
                                    }
                                    //Otherwise the only one whose duration has run out.
                                    else if (ncTarget.Buffs.Count(x => x.BuffID == buffID
                                        && packetDate.Subtract(x.Timestamp).TotalSeconds >= x.Duration - 1) == 1)
                                    {
                                        sourceBuff = ncTarget.Buffs.Single(x => x.BuffID == buffID
                                            && packetDate.Subtract(x.Timestamp).TotalSeconds >= x.Duration - 1);
                                    }

                                    // A status seen for 2 seconds or less is kept, so a quick
                                    // reapplication does not cancel its own entry.
                                    if (sourceBuff != null && packetDate.Subtract(sourceBuff.Timestamp).TotalSeconds > 2)
                                    {
                                        ncTarget.Buffs.Remove(sourceBuff);
                                        // ActorID is set only when a tracked copy is removed;
                                        // otherwise it stays 0 and nothing is logged.
                                        ActorID = sourceBuff.ActorID;
                                    }

                                    // The source's record, if known, supplies its name and max HP
                                    // for the line.
                                    if (_Combatants.ContainsKey(ActorID))
                                        ncActor = _Combatants[ActorID];
                                }
                            }

                            //Only log if we actually found a source.
                            if (ActorID != 0 && TargetID != 0)
                            {
                                // Ignored statuses are dropped after their tracked copy is
                                // removed.
                                if (Resources.Abilities.Instance.IsIgnoreAbilityByBuffID(buffID))
                                    return;

                                // Removal line uses the gain layout with duration 0.00, followed
                                // by target max HP and source max HP.
                                fields = buffID.ToString("X2").ToLower() + "|";
                                fields += StringHelper.ToProperCase(BuffList.Instance.GetBuffNameByID(buffID)) + "|";
                                fields += 0.ToString("0.00", CultureInfo.InvariantCulture) + "|";
                                fields += ActorID.ToString("X4") + "|";
                                if (ncActor != null)
                                    fields += StringHelper.ToProperCase(ncActor.Name);
                                fields += "|" + TargetID.ToString("X4") + "|";
                                if (ncTarget != null)
                                    fields += StringHelper.ToProperCase(ncTarget.Name);
                                fields += "|";
                                fields += buffExtra.ToString("X2") + "|";

                                //list the max HP, can be used to determine who the player is in PvP
                                if (ncTarget != null)
                                    fields += ncTarget.MaxHP.ToString();
                                fields += "|";
                                if (ncActor != null)
                                    fields += ncActor.MaxHP.ToString();
                                fields += "|";
                                // The NetworkBuffRemove line is written only when a source was
                                // found.
                                _config.LogOutput.WriteLine(MessageType.NetworkBuffRemove, packetDate, fields);
                                return;
                            }
                        }

                        // Unhandled subtypes and unmatched tick kinds end here without output.
                        break;
                    }

                // Cast start: caster at offset 4, skill at 36, target at 44.
                case 0x01100014:
                    {
                        //Starts casting.
                        ActorID = System.BitConverter.ToUInt32(buffer, currentPos + 4);
                        TargetID = System.BitConverter.ToUInt32(buffer, currentPos + 44);
                        Skill = System.BitConverter.ToInt32(buffer, currentPos + 36);

                        lock (_CombatantLock)
                        {
                            // Line: caster ID and name, skill ID and name, target ID and name;
                            // unknown IDs leave empty names.
                            fields += ActorID.ToString("X2") + "|";
                            if (_Combatants.ContainsKey(ActorID))
                                fields += _Combatants[ActorID].Name;
                            fields += "|";
                            fields += Skill.ToString("X2") + "|";
                            fields += StringHelper.ToProperCase(SkillList.Instance.GetSkillNameByID(Skill)) + "|";
                            fields += TargetID.ToString("X2") + "|";
                            if (_Combatants.ContainsKey(TargetID))
                                fields += _Combatants[TargetID].Name;
                            fields += "|";
                        }

                        // One NetworkStartsCasting line per message.
                        _config.LogOutput.WriteLine(MessageType.NetworkStartsCasting, packetDate, fields);
                        return;
                    }

                // Single-target ability: caster at offset 4, skill at 44, target at 64, and
                // sixteen effect words starting at byte 76.
                case 0x01460014:
                    {
                        //Single target ability.
                        ActorID = System.BitConverter.ToUInt32(buffer, currentPos + 4);
                        TargetID = System.BitConverter.ToUInt32(buffer, currentPos + 64);
                        Skill = System.BitConverter.ToInt32(buffer, currentPos + 44);
                        // Target status, then caster status, are appended only when the target is
                        // a known combatant.
                        string targetstatus = "";

                        lock (_CombatantLock)
                        {
                            fields += ActorID.ToString("X2") + "|";
                            if (_Combatants.ContainsKey(ActorID))
                                fields += _Combatants[ActorID].Name;
                            fields += "|";
                            fields += Skill.ToString("X2") + "|";
                            fields += StringHelper.ToProperCase(SkillList.Instance.GetSkillNameByID(Skill)) + "|";
                            fields += TargetID.ToString("X2") + "|";
                            if (_Combatants.ContainsKey(TargetID))
                            {
                                fields += _Combatants[TargetID].Name;
                                // Caster status is added after the target's only when both are
                                // known.
                                targetstatus = GetCombatantStatus(_Combatants[TargetID]);
                                if (_Combatants.ContainsKey(ActorID))
                                    targetstatus += "|" + GetCombatantStatus(_Combatants[ActorID]);
                            }
                            fields += "|";
                        }

                        // The effect words at bytes 108 to 136 are written first, then those at
                        // bytes 76 to 104.
                        for (int i = 8; i < 16; i++)
                            fields += GetHexData(buffer, currentPos + (19 + i) * 4) + "|";
                        for (int i = 0; i < 8; i++)
                            fields += GetHexData(buffer, currentPos + (19 + i) * 4) + "|";

                        // An unknown target leaves the status part empty.
                        fields += targetstatus;

                        // Logged before the status sources below are patched.
                        _config.LogOutput.WriteLine(MessageType.NetworkAbility, packetDate, fields);

                        //Assign sources to statuses whose source was unknown.
                        for (int i = 0; i < 16; i += 2)
                        {
                            // Each effect is a pair of words; as zero-padded 8-digit hex, the last
                            // two digits are the low byte, so 0x00000511 gives 11.
                            var field1 = System.BitConverter.ToUInt32(buffer, currentPos + (19 + i) * 4).ToString("X4").PadLeft(8, '0');
                            var field2 = System.BitConverter.ToUInt32(buffer, currentPos + (20 + i) * 4).ToString("X4").PadLeft(8, '0');

                            // Effect kinds 11, 12 and 14 are looked at; other kinds are skipped.
                            if (!new[] { "11", "12", "14" }.Contains(field1.Substring(6, 2)))
                                continue;

                            // Status ID is the low 16 bits of the second word read as signed;
                            // 0000ABCD gives a negative number and is skipped with zero.
                            var buffID = Convert.ToInt16(field2.Substring(4, 4), 16);
                            if (buffID <= 0)
                                continue;

                            // The first four pairs refer to the target's record... rather the
                            // caster's record (ActorID), the last four to the target's.
                            var id = i < 8 ? ActorID : TargetID;

                            lock (_CombatantLock)
                            {
                                // The continue leaves the lock and moves to the next effect pair.
                                if (!_Combatants.ContainsKey(id))
                                    continue;

                                var nc = _Combatants[id];

                                // Kind 14 passes the filter but changes nothing.
                                if (field1.Substring(6, 2) == "11" || field1.Substring(6, 2) == "12")
                                {
                                    // Matches a status on this record with the same ID and target,
                                    // no known source, and at most 1 second old by packet date.
                                    var unknownBuff = nc.Buffs.FirstOrDefault(x => x.BuffID == buffID && x.TargetID == TargetID && x.ActorID == 3758096384u
                                        //It's less than a second old.
                                        && packetDate.Subtract(x.Timestamp).TotalSeconds <= 1);
                                    if (unknownBuff == null)
                                        continue;

                                    // The unknown source becomes this caster, so the sweep will
                                    // not log it as unknown.
                                    unknownBuff.ActorID = ActorID;
                                }
                            }
                        }

                        return;
                    }

                // Area ability: caster at offset 4, skill at 44, and sixteen target slots, each
                // with sixteen effect words; one line per non-zero target.
                case 0x01470014:
                    {
                        //AOE ability, one log line per target.
                        ActorID = System.BitConverter.ToUInt32(buffer, currentPos + 4);
                        // Skill ID read once and shared by every target line.
                        Skill = System.BitConverter.ToInt32(buffer, currentPos + 44);

                        // Caster and skill fields are built once and copied as the prefix of every
                        // target line.
                        fields += ActorID.ToString("X2") + "|";
                        lock (_CombatantLock)
                        {
                            if (_Combatants.ContainsKey(ActorID))
                                fields += _Combatants[ActorID].Name;
                        }
                        fields += "|";
                        fields += Skill.ToString("X2") + "|";
                        fields += StringHelper.ToProperCase(SkillList.Instance.GetSkillNameByID(Skill)) + "|";

                        // Slot n's target ID is word 274 + 2n, so slot 0 is at byte 1096.
                        for (int n = 0; n < 16; n++)
                        {
                            TargetID = System.BitConverter.ToUInt32(buffer, currentPos + (273 + n * 2 + 1) * 4);
                            // Empty slots hold zero and produce no line.
                            if (TargetID == 0)
                                continue;

                            // Copies the shared prefix so each target gets its own line.
                            var targetFields = fields;
                            var targetstatus = "";

                            lock (_CombatantLock)
                            {
                                targetFields += TargetID.ToString("X2") + "|";
                                if (_Combatants.ContainsKey(TargetID))
                                {
                                    targetFields += _Combatants[TargetID].Name;
                                    targetstatus = GetCombatantStatus(_Combatants[TargetID]);
                                    if (_Combatants.ContainsKey(ActorID))
                                        targetstatus += "|" + GetCombatantStatus(_Combatants[ActorID]);
                                }
                                targetFields += "|";
                            }

                            // Target n's effect words start at word 17 + 16n; as in the
                            // single-target case the second eight are written before the first
                            // eight.
                            for (int i = 8; i < 16; i++)
                                targetFields += GetHexData(buffer, currentPos + (17 + 16 * n + i) * 4) + "|";
                            for (int i = 0; i < 8; i++)
                                targetFields += GetHexData(buffer, currentPos + (17 + 16 * n + i) * 4) + "|";

                            targetFields += targetstatus;

                            // One NetworkAOEAbility line per target.
                            _config.LogOutput.WriteLine(MessageType.NetworkAOEAbility, packetDate, targetFields);

                            //Assign sources to statuses whose source was unknown.
                            for (int i = 0; i < 16; i += 2)
                            {
                                var field1 = System.BitConverter.ToUInt32(buffer, currentPos + (17 + 16 * n + i) * 4).ToString("X4").PadLeft(8, '0');
                                var field2 = System.BitConverter.ToUInt32(buffer, currentPos + (17 + 16 * n + i + 1) * 4).ToString("X4").PadLeft(8, '0');

                                // Only kinds 11 and 12 are looked at here.
                                if (!new[] { "11", "12" }.Contains(field1.Substring(6, 2)))
                                    continue;

                                var buffID = Convert.ToInt16(field2.Substring(4, 4), 16);
                                if (buffID <= 0)
                                    continue;

                                // Here the first four pairs refer to the target and the last four
                                // to the caster, the reverse of the single-target case.
                                var id = i < 8 ? TargetID : ActorID;

                                lock (_CombatantLock)
                                {
                                    if (!_Combatants.ContainsKey(id))
                                        continue;

                                    var nc = _Combatants[id];

                                    // Unlike the single-target case, the match does not require
                                    // the status's target to be this target.
                                    var unknownBuff = nc.Buffs.FirstOrDefault(x => x.BuffID == buffID && x.ActorID == 3758096384u
                                        && packetDate.Subtract(x.Timestamp).TotalSeconds <= 1);
                                    if (unknownBuff == null)
                                        continue;

                                    // Assign the caster as the status's source.
                                    unknownBuff.ActorID = ActorID;
                                }
                            }
                        }

                        return;
                    }

                // Stats with up to three statuses: HP, MP and TP update the combatant, then each
                // status is logged as gained unless it is a duplicate or still running.
                case 0x01410014:
                    {
                        //Combatant stats with up to 3 statuses.
                        TargetID = System.BitConverter.ToUInt32(buffer, currentPos + 4);
                        // HP values are 32-bit at offsets 44 and 52; MP and TP are 16-bit.
                        int CurrentHP = System.BitConverter.ToInt32(buffer, currentPos + 44);
                        int MaxHP = System.BitConverter.ToInt32(buffer, currentPos + 52);
                        int CurrentMP = System.BitConverter.ToInt16(buffer, currentPos + 48);
                        int MaxMP = System.BitConverter.ToInt16(buffer, currentPos + 56);
                        int CurrentTP = System.BitConverter.ToInt16(buffer, currentPos + 48 + 2);
                        // TP maximum is fixed at 1000 and the read value is clamped into 0 to
                        // 1000.
                        int MaxTP = 1000;

                        if (CurrentTP < 0)
                            CurrentTP = 0;
                        else if (CurrentTP > MaxTP)
                            CurrentTP = MaxTP;

                        //We'll use the ID to skip packets we have already processed.
                        var UniqueID = BitConverter.ToUInt32(buffer, currentPos + 32);

                        lock (_CombatantLock)
                        {
                            if (!_Combatants.ContainsKey(TargetID))
                            {
                                // A combatant first seen through this message gets an empty name;
                                // RefreshCombatantCache fills it from the scanner later.
                                _Combatants.Add(TargetID, new NetworkCombatant
                                {
                                    ID = TargetID,
                                    CurrentHP = CurrentHP,
                                    MaxHP = MaxHP,
                                    CurrentMP = CurrentMP,
                                    MaxMP = MaxMP,
                                    CurrentTP = CurrentTP,
                                    MaxTP = MaxTP,
                                    LastModified = DateTime.Now,
                                    Name = "",
                                });
                            }
                            else
                            {
                                var nc = _Combatants[TargetID];

                                nc.CurrentHP = CurrentHP;
                                nc.MaxHP = MaxHP;
                                nc.CurrentMP = CurrentMP;
                                nc.MaxMP = MaxMP;
                                nc.CurrentTP = CurrentTP;
                                nc.MaxTP = MaxTP;
                                nc.LastModified = DateTime.Now;

                                _Combatants[TargetID] = nc;
                            }

                            // The same unique ID as last time means the status section was already
                            // applied; the vital update above still counts.
                            if (_Combatants[TargetID].LastBuffPacketID == UniqueID)
                                return;
                            // Stored before the statuses are processed, so a repeat is skipped
                            // even if processing below stops early.
                            _Combatants[TargetID].LastBuffPacketID = UniqueID;
                        }

                        // Status count at byte 58, capped at the three entries the message holds.
                        var numberBuffs = buffer[currentPos + 56 + 2];
                        if (numberBuffs > 3)
                            numberBuffs = 3;

                        for (int i = 0; i < numberBuffs; i++)
                        {
                            // Entry i spans 16 bytes from byte 60 + 16i: ID at +2, extra at +4,
                            // duration at +8, source at +12; entry 1's ID is at byte 78.
                            var buffID = System.BitConverter.ToInt16(buffer, currentPos + 4 * (15 + i * 4) + 2);

                            //Filter for empty buffs.
                            if (buffID <= 0)
                                continue;

                            var buffExtra = System.BitConverter.ToInt16(buffer, currentPos + 4 * (15 + i * 4 + 1));
                            double buffDuration = System.BitConverter.ToSingle(buffer, currentPos + 4 * (15 + i * 4 + 2));
                            ActorID = System.BitConverter.ToUInt32(buffer, currentPos + 4 * (15 + i * 4 + 3));

                            // A zero source is treated like the unknown-source value.
                            if (ActorID == 0)
                                ActorID = 3758096384u;

                            if (ActorID == 3758096384u)
                            {
                                //A self-buff comes from the target itself.
                                var loadedBuff = Resources.Abilities.Instance.GetBuffById(buffID);
                                // A status whose ability data says it targets self gets the target
                                // as its source.
                                if (loadedBuff != null && loadedBuff.targettype == Resources.Abilities.TargetType.Self)
                                {
                                    ActorID = TargetID;
                                }
                                else
                                {
                                    lock (_CombatantLock)
                                    {
                                        // Any other sourceless status waits in UnknownBuffs for an
                                        // ability message to name its source, or for the sweep to
                                        // log it.
                                        _Combatants[TargetID].UnknownBuffs.Add(new NetworkBuff
                                        {
                                            ActorID = ActorID,
                                            TargetID = TargetID,
                                            BuffID = buffID,
                                            Duration = buffDuration,
                                            BuffExtra = buffExtra,
                                            Timestamp = packetDate,
                                        });
                                    }

                                    continue;
                                }
                            }

                            // Gain line starts with lowercase hex ID, name and duration.
                            fields = buffID.ToString("X2").ToLower() + "|";
                            fields += StringHelper.ToProperCase(BuffList.Instance.GetBuffNameByID(buffID)) + "|";
                            fields += buffDuration.ToString("0.00", CultureInfo.InvariantCulture) + "|";

                            lock (_CombatantLock)
                            {
                                var ncTarget = _Combatants[TargetID];
                                NetworkCombatant ncActor = null;
                                if (_Combatants.ContainsKey(ActorID))
                                    ncActor = _Combatants[ActorID];

                                // Same source, ID and extra identify an application already
                                // tracked.
                                var buffExisting = ncTarget.Buffs.FirstOrDefault(x =>
                                    x.ActorID == ActorID
                                    && x.BuffID == buffID
                                    && x.BuffExtra == buffExtra);

                                // A tracked copy blocks the log when both have no duration, or
                                // when the old end time exceeds the new end minus 2 seconds.
                                // Applied at t with 30 s and seen again at t+10 with 20 s, the new
                                // end minus 2 is t+28, before t+30, so it is skipped; at t+20 with
                                // 30 s it is logged.
                                if (buffExisting != null)
                                {
                                    //Both without duration, nothing new.
                                    if (buffExisting.Duration == 0 && buffDuration == 0)
                                        continue;

                                    //The existing buff is still running.
                                    if (buffExisting.Timestamp.AddSeconds(buffExisting.Duration) > packetDate.AddSeconds(buffDuration - 2))
                                        continue;
                                }

                                //Replace any earlier copy of this buff from the same source.
                                if (ncTarget.Buffs.Any(x => x.BuffID == buffID && x.ActorID == ActorID))
                                    ncTarget.Buffs.RemoveAll(x => x.BuffID == buffID && x.ActorID == ActorID);

                                // Tracked before the ignore check, so ignored statuses still take
                                // part in pairing and duplicate checks.
                                ncTarget.Buffs.Add(new NetworkBuff
                                {
                                    BuffID = buffID,
                                    BuffExtra = buffExtra,
                                    ActorID = ActorID,
                                    Duration = buffDuration,
                                    TargetID = TargetID,
                                    Timestamp = packetDate,
                                });

                                // Ignored statuses are tracked but not logged.
                                if (Resources.Abilities.Instance.IsIgnoreAbilityByBuffID(buffID))
                                    continue;

                                // Rest of the line: source ID and name, target ID and name, extra,
                                // target max HP, source max HP.
                                fields += ActorID.ToString("X4") + "|";
                                if (ncActor != null)
                                    fields += StringHelper.ToProperCase(ncActor.Name);
                                fields += "|" + TargetID.ToString("X4") + "|";
                                fields += StringHelper.ToProperCase(ncTarget.Name) + "|";
                                fields += buffExtra.ToString("X2") + "|";
                                fields += ncTarget.MaxHP.ToString() + "|";
                                if (ncActor != null)
                                    fields += ncActor.MaxHP.ToString();
                                fields += "|";
                            }

                            // Written outside the combatant lock.
                            _config.LogOutput.WriteLine(MessageType.NetworkBuff, packetDate, fields);
                        }

                        return;
                    }

                // Stats with the full status list: HP, MP and TP update the combatant, then the
                // list is compared with the tracked statuses to log removals and gains before the
                // list becomes the new tracked set.
                case 0x00EC0014:
                    {
                        //Combatant stats with the full status list.
                        TargetID = System.BitConverter.ToUInt32(buffer, currentPos + 4);
                        // HP at 36 and 40; here max MP comes before current MP, at offsets 44 and
                        // 46.
                        int CurrentHP = System.BitConverter.ToInt32(buffer, currentPos + 36);
                        int MaxHP = System.BitConverter.ToInt32(buffer, currentPos + 40);
                        int CurrentMP = System.BitConverter.ToInt16(buffer, currentPos + 44 + 2);
                        int MaxMP = System.BitConverter.ToInt16(buffer, currentPos + 44);
                        // TP at offset 48, clamped into 0 to the fixed maximum of 1000.
                        int CurrentTP = System.BitConverter.ToInt16(buffer, currentPos + 48);
                        int MaxTP = 1000;

                        if (CurrentTP < 0)
                            CurrentTP = 0;
                        else if (CurrentTP > MaxTP)
                            CurrentTP = MaxTP;

                        // Creates or updates the combatant so the status comparison below always
                        // finds its record.
                        lock (_CombatantLock)
                        {
                            if (!_Combatants.ContainsKey(TargetID))
                            {
                                _Combatants.Add(TargetID, new NetworkCombatant
                                {
                                    ID = TargetID,
                                    CurrentHP = CurrentHP,
                                    MaxHP = MaxHP,
                                    CurrentMP = CurrentMP,
                                    MaxMP = MaxMP,
                                    CurrentTP = CurrentTP,
                                    MaxTP = MaxTP,
                                    LastModified = DateTime.Now,
                                    Name = "",
                                });
                            }
                            else
                            {
                                var nc = _Combatants[TargetID];
                                nc.CurrentHP = CurrentHP;
                                nc.MaxHP = MaxHP;
                                nc.CurrentMP = CurrentMP;
                                nc.MaxMP = MaxMP;
                                nc.CurrentTP = CurrentTP;
                                nc.MaxTP = MaxTP;
                                nc.LastModified = DateTime.Now;
                                _Combatants[TargetID] = nc;
                            }
                        }

                        //Read the status list, 12 bytes per entry.
                        var newBuffs = new List<NetworkBuff>();
                        // Entries are 12 bytes from byte 52 while the start is below size - 4; a
                        // 100-byte message reads entries at 52, 64, 76 and 88.
                        for (int pos = currentPos + 52; pos < currentPos + messageSize - 4; pos += 12)
                        {
                            // Each entry holds ID, extra, duration and source, in that order.
                            var buffID = System.BitConverter.ToInt16(buffer, pos);
                            var buffExtra = System.BitConverter.ToInt16(buffer, pos + 2);
                            double buffDuration = System.BitConverter.ToSingle(buffer, pos + 4);
                            ActorID = System.BitConverter.ToUInt32(buffer, pos + 8);

                            // Empty entries have ID zero and are skipped.
                            if (buffID <= 0)
                                continue;

                            // Zero source means unknown, as in the shorter stats message.
                            if (ActorID == 0)
                                ActorID = 3758096384u;

                            if (ActorID == 3758096384u)
                            {
                                var loadedBuff = Resources.Abilities.Instance.GetBuffById(buffID);
                                // A self-targeted status gets the target as source; other
                                // sourceless ones keep the unknown value.
                                if (loadedBuff != null && loadedBuff.targettype == Resources.Abilities.TargetType.Self)
                                    ActorID = TargetID;
                            }

                            // Each entry is stamped with the packet date, so entries gained
                            // earlier compare by that date.
                            newBuffs.Add(new NetworkBuff
                            {
                                BuffID = buffID,
                                BuffExtra = buffExtra,
                                ActorID = ActorID,
                                TargetID = TargetID,
                                Duration = buffDuration,
                                Timestamp = packetDate,
                            });
                        }

                        lock (_CombatantLock)
                        {
                            // The record exists here because the block above adds it when missing.
                            var ncTarget = _Combatants[TargetID];

                            //Statuses no longer in the list have been lost.
                            foreach (var buff in ncTarget.Buffs)
                            {
                                // A tracked status still present with the same ID and source is
                                // not lost.
                                if (newBuffs.Any(x => x.BuffID == buff.BuffID && x.ActorID == buff.ActorID))
                                    continue;

                                // An unknown-source status matched by a listed copy with a known
                                // source and an end time within 0.5 s takes that source; the
                                // removal line below then names it.
                                if (buff.ActorID == 3758096384u && newBuffs.Any(x => x.BuffID == buff.BuffID && x.ActorID != 3758096384u
                                    && Math.Abs(x.Timestamp.AddSeconds(x.Duration).Subtract(buff.Timestamp.AddSeconds(buff.Duration)).TotalSeconds) < .5))
                                {
                                    buff.ActorID = newBuffs.First(x => x.BuffID == buff.BuffID && x.ActorID != 3758096384u
                                        && Math.Abs(x.Timestamp.AddSeconds(x.Duration).Subtract(buff.Timestamp.AddSeconds(buff.Duration)).TotalSeconds) < .5).ActorID;
                                }

                                // Look up the source's record for its name and max HP.
                                NetworkCombatant ncActor = null;
                                if (_Combatants.ContainsKey(buff.ActorID))
                                    ncActor = _Combatants[buff.ActorID];

                                // Ignored statuses are not logged as removed.
                                if (Resources.Abilities.Instance.IsIgnoreAbilityByBuffID(buff.BuffID))
                                    continue;

                                // Removal line uses the gain layout with a duration of 0.00.
                                fields = buff.BuffID.ToString("X2").ToLower() + "|";
                                fields += StringHelper.ToProperCase(BuffList.Instance.GetBuffNameByID(buff.BuffID)) + "|";
                                fields += 0.ToString("0.00", CultureInfo.InvariantCulture) + "|";
                                fields += buff.ActorID.ToString("X4") + "|";
                                if (ncActor != null)
                                    fields += StringHelper.ToProperCase(ncActor.Name);
                                fields += "|" + buff.TargetID.ToString("X4") + "|";
                                fields += StringHelper.ToProperCase(ncTarget.Name) + "|";
                                fields += buff.BuffExtra.ToString("X2") + "|";
                                fields += ncTarget.MaxHP.ToString() + "|";
                                if (ncActor != null)
                                    fields += ncActor.MaxHP.ToString();
                                fields += "|";
                                // One NetworkBuffRemove line per tracked status missing from the
                                // list.
                                _config.LogOutput.WriteLine(MessageType.NetworkBuffRemove, packetDate, fields);
                            }

                            //Statuses that are new in the list have been gained.
                            foreach (var buff in newBuffs)
                            {
                                // An entry is matched first by ID, source and extra, then by an
                                // unknown-source tracked copy with the same ID, extra and
                                // timestamp.
                                var buffExisting = ncTarget.Buffs.FirstOrDefault(x => x.BuffID == buff.BuffID && x.ActorID == buff.ActorID && x.BuffExtra == buff.BuffExtra);
                                if (buffExisting == null)
                                    buffExisting = ncTarget.Buffs.FirstOrDefault(x => x.BuffID == buff.BuffID && x.ActorID == 3758096384u && x.BuffExtra == buff.BuffExtra && x.Timestamp == buff.Timestamp);

                                if (buffExisting != null)
                                {
                                    // A listed entry without a source inherits the tracked copy's
                                    // source and is not logged again.
                                    if (buff.ActorID == 3758096384u)
                                    {
                                        buff.ActorID = buffExisting.ActorID;
                                        continue;
                                    }

                                    // Same still-running rule as the shorter stats message: both
                                    // without duration, or the old end beyond the new end minus 2
                                    // seconds.
                                    if ((buff.Duration == 0 && buffExisting.Duration == 0)
                                        || buffExisting.Timestamp.AddSeconds(buffExisting.Duration) > buff.Timestamp.AddSeconds(buff.Duration - 2))
                                        continue;
                                }

                                // A new sourceless entry goes to UnknownBuffs for the sweep to log
                                // once the 100 ms wait is over.
                                if (buff.ActorID == 3758096384u)
                                {
                                    ncTarget.UnknownBuffs.Add(buff);
                                }
                                else
                                {
                                    NetworkCombatant ncActor = null;
                                    if (_Combatants.ContainsKey(buff.ActorID))
                                        ncActor = _Combatants[buff.ActorID];

                                    // Ignored statuses are kept but not logged as gained.
                                    if (Resources.Abilities.Instance.IsIgnoreAbilityByBuffID(buff.BuffID))
                                        continue;

                                    // Gain line: ID, name, duration, source ID and name, target ID
                                    // and name, extra, target max HP, source max HP.
                                    fields = buff.BuffID.ToString("X2").ToLower() + "|";
                                    fields += StringHelper.ToProperCase(BuffList.Instance.GetBuffNameByID(buff.BuffID)) + "|";
                                    fields += buff.Duration.ToString("0.00", CultureInfo.InvariantCulture) + "|";
                                    fields += buff.ActorID.ToString("X4") + "|";
                                    if (ncActor != null)
                                        fields += StringHelper.ToProperCase(ncActor.Name);
                                    fields += "|" + buff.TargetID.ToString("X4") + "|";
                                    fields += StringHelper.ToProperCase(ncTarget.Name) + "|";
                                    fields += buff.BuffExtra.ToString("X2") + "|";
                                    fields += ncTarget.MaxHP.ToString() + "|";
                                    if (ncActor != null)
                                        fields += ncActor.MaxHP.ToString();
                                    fields += "|";
                                    // One NetworkBuff line per newly gained status with a known
                                    // source.
                                    _config.LogOutput.WriteLine(MessageType.NetworkBuff, packetDate, fields);
                                }
                            }

                            //Keep the known statuses; the unknown ones wait in UnknownBuffs.
                            ncTarget.Buffs = newBuffs.Where(x => !ncTarget.UnknownBuffs.Any(y => y.BuffID == x.BuffID && y.Timestamp == x.Timestamp && y.ActorID == x.ActorID && y.BuffExtra == x.BuffExtra)).ToList();
                        }

                        break;
                    }

                // Ground markers: three slots, each five words from word 8 + 5i, with X, Z and Y
                // as floats at words 10, 11 and 12 + 5i (bytes 40, 44, 48 for slot 0).
                case 0x03350014:
                    {
                        //Raid Markers
                        lock (_MarkerLock)
                        {
                            // Slot index i is the marker number stored and logged.
                            for (var i = 0; i < 3; i++)
                            {
                                var PosX = System.BitConverter.ToSingle(buffer, currentPos + ((8 + i * 5 + 2) * 4));
                                var PosZ = System.BitConverter.ToSingle(buffer, currentPos + ((8 + i * 5 + 3) * 4));
                                // Y is read after Z, so the wire order is X, Z, Y.
                                var PosY = System.BitConverter.ToSingle(buffer, currentPos + ((8 + i * 5 + 4) * 4));

                                //The marker exists?
                                var markerOld = _Markers.FirstOrDefault(x => x.MarkerType == NetworkMarker.MarkerTypeEnum.Ground && x.Marker == i);

                                //This marker is new.
                                if (markerOld == null)
                                {
                                    //A removed marker is at 0,0,0
                                    if (PosX != 0 || PosY != 0 || PosZ != 0)
                                    {
                                        // A slot with no stored marker and a non-zero position is
                                        // added and logged.
                                        markerOld = new NetworkMarker
                                        {
                                            MarkerType = NetworkMarker.MarkerTypeEnum.Ground,
                                            PosX = PosX,
                                            PosY = PosY,
                                            PosZ = PosZ,
                                            Marker = i,
                                        };
                                        // Storing it lets the next message for this slot be logged
                                        // as Update or Delete.
                                        _Markers.Add(markerOld);

                                        // Coordinates are formatted with the current culture,
                                        // unlike the invariant culture used for durations.
                                        fields = "Add|" + markerOld.Marker.ToString() + "|" + markerOld.PosX.ToString() + "|" + markerOld.PosY.ToString() + "|" + markerOld.PosZ.ToString() + "|";
                                        _config.LogOutput.WriteLine(MessageType.NetworkRaidMarker, packetDate, fields);
                                    }
                                }
                                else if (markerOld.PosX != PosX || markerOld.PosY != PosY || markerOld.PosZ != PosZ)
                                {
                                    //Delete?
                                    if (PosX == 0 && PosY == 0 && PosZ == 0)
                                    {
                                        // A stored marker whose new position is all zero is
                                        // removed and logged with its old position.
                                        _Markers.Remove(markerOld);

                                        fields = "Delete|" + markerOld.Marker.ToString() + "|" + markerOld.PosX.ToString() + "|" + markerOld.PosY.ToString() + "|" + markerOld.PosZ.ToString() + "|";
                                    }
                                    else
                                    {
                                        // Any other change updates the stored position and is
                                        // logged as Update.
                                        markerOld.PosX = PosX;
                                        markerOld.PosY = PosY;
                                        markerOld.PosZ = PosZ;

                                        fields = "Update|" + markerOld.Marker.ToString() + "|" + markerOld.PosX.ToString() + "|" + markerOld.PosY.ToString() + "|" + markerOld.PosZ.ToString() + "|";
                                    }

                                    // An unchanged position logs nothing.
                                    _config.LogOutput.WriteLine(MessageType.NetworkRaidMarker, packetDate, fields);
                                }
                            }
                        }
                        break;
                    }

                // Target markers: target at offset 56, placer at 40, marker type at 36; nothing
                // happens unless both IDs are non-zero.
                case 0x01440014:
                    {
                        //Target Markers
                        TargetID = System.BitConverter.ToUInt32(buffer, currentPos + 56);
                        ActorID = System.BitConverter.ToUInt32(buffer, currentPos + 40);
                        var markerType = System.BitConverter.ToInt32(buffer, currentPos + 36);

                        // The lock guards only the if statement that follows.
                        lock (_MarkerLock)
                        if (TargetID != 0 && ActorID != 0)
                        {
                            // At most one target marker is kept per marker type.
                            var marker = _Markers.SingleOrDefault(x => x.MarkerType == NetworkMarker.MarkerTypeEnum.Target && x.Marker == markerType);
                            if (marker == null)
                            {
                                // The unknown-ID value as target clears a marker, so there is
                                // nothing to add for it.
                                if (TargetID != 3758096384u)
                                {
                                    marker = new NetworkMarker
                                    {
                                        ActorID = ActorID,
                                        TargetID = TargetID,
                                        MarkerType = NetworkMarker.MarkerTypeEnum.Target,
                                        Marker = markerType,
                                    };
                                    _Markers.Add(marker);
                                    // Add line: marker type, target ID and placer ID in hex.
                                    fields = "Add|" + marker.Marker.ToString() + "|" + marker.TargetID.ToString("X4") + "|" + marker.ActorID.ToString("X4");

                                    _config.LogOutput.WriteLine(MessageType.NetworkTargetMarker, packetDate, fields);
                                    return;
                                }
                            }
                            else if (marker.TargetID != TargetID)
                            {
                                // Clearing an existing marker removes it and logs its old target
                                // and placer.
                                if (TargetID == 3758096384u)
                                {
                                    _Markers.Remove(marker);
                                    fields = "Delete|" + marker.Marker.ToString() + "|" + marker.TargetID.ToString("X4") + "|" + marker.ActorID.ToString("X4");
                                }
                                else
                                {
                                    // Only the target is updated; the logged placer stays the one
                                    // stored when the marker was added.
                                    marker.TargetID = TargetID;
                                    fields = "Update|" + marker.Marker.ToString() + "|" + marker.TargetID.ToString("X4") + "|" + marker.ActorID.ToString("X4");
                                }

                                _config.LogOutput.WriteLine(MessageType.NetworkTargetMarker, packetDate, fields);
                            }
                        }
                        break;
                    }

                // Other message types are ignored after the unknown-status sweep.
                default:
                    break;
            }
        }

        /// <summary>
        /// Nine pipe-separated fields: current and max HP, MP, TP, then X, Y and Z position; the
        /// caller must hold _CombatantLock.
        /// </summary>
        private static string GetCombatantStatus(NetworkCombatant nc)
        {
            return nc.CurrentHP.ToString() + "|" + nc.MaxHP.ToString() + "|" + nc.CurrentMP.ToString() + "|" + nc.MaxMP.ToString() + "|" + nc.CurrentTP.ToString() + "|" + nc.MaxTP.ToString() + "|" + nc.PosX.ToString() + "|" + nc.PosY.ToString() + "|" + nc.PosZ.ToString();
        }

        /// <summary>
        /// Formats the 32-bit word at offset as hex; zero is written as 0 instead of X2's 00, and
        /// other values get at least two digits, so 5 gives 05 and 0x1A gives 1A.
        /// </summary>
        private string GetHexData(byte[] buffer, int offset)
        {
            var value = System.BitConverter.ToUInt32(buffer, offset);
            return (value == 0 ? "0" : value.ToString("X2"));

        }

        /// <summary>
        /// Two uppercase hex characters per byte from Offset for Size bytes.
        /// </summary>
        private string GetHexBuffer(byte[] buffer, int Offset, int Size)
        {
            var sb = new System.Text.StringBuilder(Size * 2);
            for (int i = Offset; i < (Offset + Size); i++)
                sb.Append(buffer[i].ToString("X2"));

            return sb.ToString();
        }

        /// <summary>
        /// Formats each status as ID, name, source and extra, with three spaces between entries.
        /// </summary>
        private string DebugDumpBuffs(List<NetworkBuff> Buffs)
        {
            var fields = "";
            foreach (var b in Buffs)
                fields += b.BuffID.ToString("X2") + "|" + BuffList.Instance.GetBuffNameByID(b.BuffID) + "|" + b.ActorID.ToString("X4") + "|" + b.BuffExtra.ToString("X4") + "   ";

            return fields;
        }

        /// <summary>
        /// Syncs the combatant dictionary with the memory scanner at most once a second: drops
        /// combatants the scanner no longer lists and that had no update for 30 seconds, adds newly
        /// listed ones, and refreshes positions and missing names.
        /// </summary>
        private void RefreshCombatantCache()
        {
            lock (_CombatantLock)
            {
                // Calls within one second of the last sync return at once; the framing loop calls
                // this on every pass.
                if (DateTime.Now.Subtract(_CombatantLastSync).TotalSeconds < 1)
                    return;

                _CombatantLastSync = DateTime.Now;

                // Created on first use so message handlers can rely on it after any framing call.
                if (_Combatants == null)
                    _Combatants = new Dictionary<uint, NetworkCombatant>();

                lock (_CombatantLock)
                {
                    // Current combatants from the memory scanner, the source for names and
                    // positions.
                    var combatants = _config.ScanCombatants.GetCombatantList();
                    var removelist = new List<uint>();

                    //Remove combatants that left the list, but only if we have no packets for 30 seconds.
                    foreach (var ID in _Combatants.Where(x => DateTime.Now.Subtract(x.Value.LastModified).TotalSeconds > 30).Select(x => x.Key))
                        if (!combatants.Any(x => x.ID == ID))
                            removelist.Add(ID);

                    //Remove stale _Combatants.
                    foreach (var ID in removelist)
                        _Combatants.Remove(ID);

                    //Go through our actors, and refresh their data.
                    foreach (var combatant in combatants)
                    {
                        // Combatants listed by the scanner but not yet known get a full record
                        // with LastModified now.
                        if (!_Combatants.ContainsKey(combatant.ID))
                        {
                            NetworkCombatant nc = new NetworkCombatant
                            {
                                ID = combatant.ID,
                                Name = combatant.Name,
                                MaxHP = combatant.MaxHP,
                                CurrentHP = combatant.CurrentHP,
                                MaxMP = combatant.MaxMP,
                                CurrentMP = combatant.CurrentMP,
                                MaxTP = combatant.MaxTP,
                                CurrentTP = combatant.CurrentTP,
                                PosX = combatant.PosX,
                                PosY = combatant.PosY,
                                PosZ = combatant.PosZ,
                                LastModified = DateTime.Now,
                            };
                            _Combatants.Add(combatant.ID, nc);

                        }
                        else
                        {
                            // For a known combatant only position and, when empty, the name are
                            // taken from the scanner; HP, MP and TP from messages are kept.
                            var nc = _Combatants[combatant.ID];

                            //Update the location every time.
                            nc.PosX = combatant.PosX;
                            // Y follows X from the scanner each sync.
                            nc.PosY = combatant.PosY;
                            // Z completes the position update.
                            nc.PosZ = combatant.PosZ;

                            //Update those who are missing a name (ie created from a network stats message)
                            if (string.IsNullOrEmpty(_Combatants[combatant.ID].Name))
                                nc.Name = combatant.Name;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the game connection list with a fresh read of the TCP table, logs tuples not
        /// seen before, checks firewall access when the first connection appears, and expires
        /// ignore entries older than 30 seconds or matching a game connection again.
        /// </summary>
        private void UpdateFFXIVConnectionList()
        {
            // Always returns a list, empty when the game process is not available.
            List<FFXIVConnection> connections = GetFFXIVServerIPList();

            //Log any new connections of the game.
            if (connections != null)
            {
                // Each tuple absent from the previous list is logged as found.
                for (int i = 0; i < connections.Count; i++)
                {
                    bool found = false;

                    for (int j = 0; j < _FFXIVConnectionList.Count; j++)
                        if (connections[i].Equals(_FFXIVConnectionList[j]))
                        {
                            found = true;
                            break;
                        }

                    if (!found)
                        _config.LogOutput.LogDebug("FFXIV Connection Found: " + connections[i].ToString());
                }
            }

            // The firewall is checked once, when the first game connection is found.
            bool firstConnection = !_FFXIVConnectionList.Any() && connections != null && connections.Any();
            // The old list is replaced, so connections that closed drop out.
            _FFXIVConnectionList = connections;
            // Firewall validation runs on the change from no connections to some.
            if (firstConnection)
                ValidateNetworkAccess();

            //Remove ignored connections that are older than 30 seconds.
            List<FFXIVConnection> expiredConnections = new List<FFXIVConnection>();
            // Entries older than 30000 ms expire so foreign tuples do not build up.
            for (int i = 0; i < _IgnoreConnectionslist.Count; i++)
            {
                //This is to keep foreign connections from building up over time.
                if (DateTime.Now.Subtract(_IgnoreConnectionslist[i].timeStamp).TotalMilliseconds > 30000)
                    expiredConnections.Add(_IgnoreConnectionslist[i]);
                else
                {
                    //Make sure our connection didn't open back up.
                    bool inUse = false;
                    // An ignored tuple that now matches a game connection is removed so its
                    // segments are no longer dropped.
                    for (int j = 0; j < _FFXIVConnectionList.Count; j++)
                        if (_IgnoreConnectionslist[i].Equals(_FFXIVConnectionList[j]))
                        {
                            inUse = true;
                            break;
                        }

                    if (inUse)
                        expiredConnections.Add(_IgnoreConnectionslist[i]);
                }
            }

            //Actually remove our expired connections.
            foreach (FFXIVConnection i in expiredConnections)
                _IgnoreConnectionslist.Remove(i);
        }

        /// <summary>
        /// Reads the IPv4 TCP table with owning process IDs and returns the game process's
        /// connections as server-to-client tuples. The first call with no buffer reports the size
        /// needed; the buffer is reallocated and the call retried, up to five tries, since the
        /// table can grow between calls.
        /// </summary>
        private List<FFXIVConnection> GetFFXIVServerIPList()
        {
            var ConnectionList = new List<FFXIVConnection>();
            // Without a valid game process an empty list is returned.
            if (!ReadMemory.Instance.ValidateProcessMember() || _config == null || _config.Process == null)
                return ConnectionList;

            // Address family code passed to the table query.
            uint AF_INET = 2;    // IP_v4 = System.Net.Sockets.AddressFamily.InterNetwork

            int pdwSize = 0;
            IntPtr TcpTable = IntPtr.Zero;
            // Rows owned by this process ID are kept.
            int dwOwningPid = _config.Process.Id;

            var retVal = 0;
            for (int i = 0; i < 5; i++)
            {
                // Passes the current buffer and size; a non-zero result means the buffer is
                // missing or too small and pdwSize holds the size needed.
                retVal = NativeMethods.GetExtendedTcpTable(TcpTable, ref pdwSize, false, AF_INET, NativeMethods.TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
                if (retVal == 0)
                    break; //NO_ERROR = 0

                if (TcpTable != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(TcpTable);
                    TcpTable = IntPtr.Zero;
                }
                // Allocate the size reported by the previous call before retrying.
                TcpTable = Marshal.AllocHGlobal(pdwSize);
            }

            try
            {
                if (retVal == 0)
                {
                    // The table starts with a 32-bit row count; rows follow from offset 4.
                    int dwNumEntries = Marshal.ReadInt32(TcpTable);
                    IntPtr RowPtr = (IntPtr)((long)TcpTable + 4);
                    for (int i = 0; i <= dwNumEntries - 1; i++)
                    {
                        // Each row is copied into a managed struct to read its fields.
                        var tcpRow = (NativeMethods.MIB_TCPROW_EX)Marshal.PtrToStructure(RowPtr, typeof(NativeMethods.MIB_TCPROW_EX));

                        // Only the game process's rows are kept.
                        if (tcpRow.dwProcessId == dwOwningPid)
                        {
                            // Remote is stored as source and local as destination, so only
                            // segments from the server to this machine match; outgoing segments
                            // fail Equals and are ignored.
                            ConnectionList.Add(new FFXIVConnection
                            {
                                ipSource = tcpRow.dwRemoteAddr,
                                sourcePort = (ushort)tcpRow.dwRemotePort,
                                ipDest = tcpRow.dwLocalAddr,
                                destPort = (ushort)tcpRow.dwLocalPort,
                            });
                        }

                        // Rows are fixed size, so the pointer advances by the struct size.
                        RowPtr = (IntPtr)((long)RowPtr + Marshal.SizeOf(typeof(NativeMethods.MIB_TCPROW_EX)));
                    }
                }
                else
                    throw new Win32Exception(retVal);
            }
            catch
            {
                // Any failure, including an exhausted retry loop, surfaces as a Win32Exception
                // carrying the last result code.
                throw new Win32Exception(retVal);
            }
            finally
            {
                // The unmanaged table buffer is freed on every path.
                Marshal.FreeHGlobal(TcpTable);
            }

            return ConnectionList;
        }
    }
}
