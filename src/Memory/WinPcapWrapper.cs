/*
 * Packet capture through wpcap.dll. GetAllDevices lists the capture devices with their IPv4
 * addresses. StartCapture opens one device and gives it a background thread that loops on
 * pcap_next_ex, strips each packet down to its IPv4 bytes and raises the static DataReceived
 * event. StopAllCapture stops every thread, then closes the handles. The _captures list, under its
 * lock, is the only state shared between starting and stopping. DataReceived handlers run on the
 * capture threads, with a null sender.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace FFXIV_ACT_Plugin.Memory
{
    /// <summary>
    /// Packet capture through WinPcap's wpcap.dll, for machines where a raw socket cannot see the
    /// game's traffic. Each packet is raised with its link-layer header stripped, so the data
    /// starts at the IP header.
    /// </summary>
    internal static class WinPcapWrapper
    {
        /// <summary>
        /// A struct, so assigning it copies it. A change made to one copy does not reach the
        /// others.
        /// </summary>
        public struct Device
        {
            public string Name;
            public List<string> Addresses;
            public ScanPackets.IFStateObject State;
        }

        public class DataReceivedEventArgs : EventArgs
        {
            public Device Device;
            public byte[] Data;
        }

        /// <summary>
        /// Raised on a capture thread. An exception from a handler is caught and traced, and the
        /// loop goes on.
        /// </summary>
        public static event EventHandler<DataReceivedEventArgs> DataReceived;

        /// <summary>
        /// 65536 bytes holds any IPv4 packet, whose total length field reaches at most 65535.
        /// </summary>
        private const int c_SnapLength = 65536;
        /// <summary>
        /// Returns from pcap_next_ex at least this often, so a loop notices Stop within about one
        /// timeout even on an idle device.
        /// </summary>
        private const int c_ReadTimeoutMilliseconds = 100;
        private const int DLT_NULL = 0;
        private const int DLT_EN10MB = 1;
        private const int DLT_RAW = 12;
        private const int DLT_LOOP = 108;
        private const ushort AF_INET = 2;

        /// <summary>
        /// One per open device. Stop is volatile so the loop thread sees the flag that
        /// StopAllCapture sets from another thread.
        /// </summary>
        private class Capture
        {
            public IntPtr Handle;
            public Device Device;
            public Thread Thread;
            public volatile bool Stop;
        }

        private static readonly List<Capture> _captures = new List<Capture>();
        private static readonly object _capturesLock = new object();

        /// <summary>
        /// Throws ApplicationException with pcap's error text when listing fails. Only IPv4
        /// addresses are recorded, so a device with none gets an empty list.
        /// </summary>
        public static List<Device> GetAllDevices()
        {
            var devices = new List<Device>();
            IntPtr allDevices = IntPtr.Zero;
            var error = new StringBuilder(256);
            if (pcap_findalldevs(ref allDevices, error) != 0)
            {
                throw new ApplicationException("WinPcap cannot list devices: " + error);
            }
            try
            {
                for (IntPtr next = allDevices; next != IntPtr.Zero;)
                {
                    var pcapIf = (pcap_if)Marshal.PtrToStructure(next, typeof(pcap_if));
                    var device = new Device { Name = pcapIf.name, Addresses = new List<string>() };
                    for (IntPtr addr = pcapIf.addresses; addr != IntPtr.Zero;)
                    {
                        var pcapAddr = (pcap_addr)Marshal.PtrToStructure(addr, typeof(pcap_addr));
                        // sockaddr_in: family at 0, port at 2, the IPv4 address at 4
                        if (pcapAddr.addr != IntPtr.Zero && (ushort)Marshal.ReadInt16(pcapAddr.addr) == AF_INET)
                        {
                            byte[] ip = new byte[4];
                            Marshal.Copy(IntPtr.Add(pcapAddr.addr, 4), ip, 0, 4);
                            device.Addresses.Add(string.Join(".", ip));
                        }
                        addr = pcapAddr.next;
                    }
                    devices.Add(device);
                    next = pcapIf.next;
                }
            }
            finally
            {
                // Runs even if marshaling throws. The names were already copied into managed
                // strings, so the returned devices stay valid after the free.
                pcap_freealldevs(allDevices);
            }
            return devices;
        }

        public static void StartCapture(ScanPackets.IFStateObject state)
        {
            var error = new StringBuilder(256);
            // The third argument 0 opens the device without promiscuous mode.
            IntPtr handle = pcap_open_live(state.device.Name, c_SnapLength, 0, c_ReadTimeoutMilliseconds, error);
            if (handle == IntPtr.Zero)
            {
                throw new ApplicationException("WinPcap cannot open [" + state.device.Name + "]: " + error);
            }

            // Device is a struct, so State is set on a local copy, which is then written back to
            // the state and kept by the capture.
            Device device = state.device;
            device.State = state;
            state.device = device;
            var capture = new Capture { Handle = handle, Device = device };
            capture.Thread = new Thread(() => CaptureLoop(capture)) { IsBackground = true, Name = "WinPcap " + device.Name };
            // The capture is listed before its thread starts, so StopAllCapture can always reach a
            // running loop.
            lock (_capturesLock)
            {
                _captures.Add(capture);
            }
            capture.Thread.Start();
        }

        public static void StopAllCapture()
        {
            List<Capture> captures;
            lock (_capturesLock)
            {
                // Takes the captures out under the lock and stops them outside it. A capture
                // started after the copy is left running.
                captures = new List<Capture>(_captures);
                _captures.Clear();
            }
            foreach (Capture capture in captures)
            {
                capture.Stop = true;
                // Waits up to a second for the loop, then closes the handle whether or not the
                // loop has ended.
                capture.Thread.Join(1000);
                pcap_close(capture.Handle);
            }
        }

        private static void CaptureLoop(Capture capture)
        {
            int linkType = pcap_datalink(capture.Handle);
            while (!capture.Stop)
            {
                IntPtr header = IntPtr.Zero;
                IntPtr data = IntPtr.Zero;
                int result = pcap_next_ex(capture.Handle, ref header, ref data);
                // A negative result, an error or end of capture, ends the loop and the thread. The
                // capture stays listed until StopAllCapture.
                if (result < 0)
                {
                    break;
                }
                if (result == 0 || capture.Stop)
                {
                    continue; // read timeout
                }

                // pcap_pkthdr: a timeval (two 32-bit values on Windows), then caplen
                int length = Marshal.ReadInt32(header, 8);
                byte[] packet = new byte[length];
                Marshal.Copy(data, packet, 0, length);

                int headerLength = GetLinkHeaderLength(linkType, packet);
                // Skips packets that are not IPv4 and frames that hold nothing after the link
                // header.
                if (headerLength < 0 || headerLength >= length)
                {
                    continue;
                }
                // Frames under the Ethernet minimum carry padding after the IP packet, so the
                // data ends at the IPv4 total length (header bytes 2-3).
                int ipLength = length - headerLength;
                if (ipLength >= 4)
                {
                    ipLength = Math.Min(ipLength, (packet[headerLength + 2] << 8) | packet[headerLength + 3]);
                }
                byte[] ipData = new byte[ipLength];
                Array.Copy(packet, headerLength, ipData, 0, ipData.Length);

                // The catch keeps a failing handler from ending the capture thread.
                try
                {
                    DataReceived?.Invoke(null, new DataReceivedEventArgs { Device = capture.Device, Data = ipData });
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("WinPcap capture: " + ex);
                }
            }
        }

        /// <summary>The bytes before the IP header, or -1 for a packet that is not IPv4.</summary>
        private static int GetLinkHeaderLength(int linkType, byte[] packet)
        {
            // A VLAN frame whose inner EtherType is 0x0800 gives 18. A VLAN frame under 18 bytes
            // fails the plain check and gives -1. For the loopback types the 4-byte header is
            // skipped without being read, and raw captures start at the IP header.
            switch (linkType)
            {
                case DLT_EN10MB:
                    if (packet.Length < 14)
                    {
                        return -1;
                    }
                    int etherType = (packet[12] << 8) | packet[13];
                    if (etherType == 0x8100 && packet.Length >= 18)
                    {
                        // one VLAN tag
                        return ((packet[16] << 8) | packet[17]) == 0x0800 ? 18 : -1;
                    }
                    return etherType == 0x0800 ? 14 : -1;
                case DLT_NULL:
                case DLT_LOOP:
                    return 4;
                case DLT_RAW:
                    return 0;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// The layout follows the C pcap_if struct field for field. The names are marshaled as ANSI
        /// strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct pcap_if
        {
            public IntPtr next;
            public string name;
            public string description;
            public IntPtr addresses;
            public uint flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct pcap_addr
        {
            public IntPtr next;
            public IntPtr addr;
            public IntPtr netmask;
            public IntPtr broadaddr;
            public IntPtr dstaddr;
        }

        /// <summary>
        /// Cdecl imports from wpcap.dll. If the DLL is missing, the first call throws
        /// DllNotFoundException.
        /// </summary>
        [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int pcap_findalldevs(ref IntPtr alldevs, StringBuilder errbuf);

        [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void pcap_freealldevs(IntPtr alldevs);

        [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern IntPtr pcap_open_live(string device, int snaplen, int promisc, int to_ms, StringBuilder errbuf);

        [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int pcap_next_ex(IntPtr p, ref IntPtr pkt_header, ref IntPtr pkt_data);

        [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int pcap_datalink(IntPtr p);

        [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void pcap_close(IntPtr p);
    }
}
