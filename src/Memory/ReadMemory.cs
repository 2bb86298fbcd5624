/*
 * Keeps one shared ReadMemory that finds the game process and reads from it. Initialize stores the
 * plug-in and settings, then searches at once. ValidateProcessMember, called later, keeps the
 * process current and writes the process, base address and client mode into the shared settings,
 * which the read methods use for every read. Failed reads come back short or empty, and the typed
 * readers turn that into zero. MicroTimer busy-waits for a number of microseconds.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace FFXIV_ACT_Plugin.Memory
{
    /// <summary>
    /// Finds the game process and reads its memory through ReadProcessMemory. Failed reads give an
    /// empty buffer, 0 or IntPtr.Zero rather than an exception.
    /// </summary>
    internal class ReadMemory
    {
        /// <summary>
        /// The instance is created lazily on first use. The inner null check stops two threads that
        /// both saw null from creating two instances.
        /// </summary>
        private static object _instanceLock = new object();
        private static ReadMemory _instance;

        // 64-bit client first: it is the one a current game runs.
        private static readonly Tuple<string, FFXIVClientMode>[] _GameProcesses =
        {
            Tuple.Create("ffxiv_dx11", FFXIVClientMode.FFXIV_64),
            Tuple.Create("ffxiv", FFXIVClientMode.FFXIV_32),
        };

        /// <summary>
        /// Guards the search state in Initialize and ValidateProcessMember. Reads copy _config to a
        /// local and do not take this lock.
        /// </summary>
        private readonly object _processLock = new object();
        private FFXIV_ACT_Plugin _plugin;
        private MemoryScanSettings _config;
        private Process _process;
        /// <summary>
        /// MinValue lets the first search run at once.
        /// </summary>
        private DateTime _lastSearch = DateTime.MinValue;

        private ReadMemory()
        {
        }

        public static ReadMemory Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ReadMemory();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Resetting _process and _lastSearch makes the search at the end run immediately, even
        /// within a second of an earlier search.
        /// </summary>
        public void Initialize(FFXIV_ACT_Plugin plugin, MemoryScanSettings config)
        {
            lock (_processLock)
            {
                _plugin = plugin;
                _config = config;
                _process = null;
                _lastSearch = DateTime.MinValue;
            }
            ValidateProcessMember();
        }

        /// <summary>
        /// True while the game process is known and running. Otherwise it looks for the game (at
        /// most once a second) and, when it finds it, points the settings and FFXIVPointers at it.
        /// </summary>
        public bool ValidateProcessMember()
        {
            lock (_processLock)
            {
                if (_config == null)
                {
                    return false;
                }
                if (_process != null && IsRunning(_process))
                {
                    return true;
                }
                // A process that has exited is dropped, and the pointer set is cleared so nothing
                // keeps using addresses from the dead process.
                if (_process != null)
                {
                    _process = null;
                    FFXIVPointers.Instance.Deinitialize();
                }
                // At most one search per second. For example, a search at 0.4 s blocks a call at
                // 1.0 s (0.6 s later, returns false) but allows one at 1.5 s.
                if (DateTime.Now.Subtract(_lastSearch).TotalSeconds < 1)
                {
                    return false;
                }
                _lastSearch = DateTime.Now;

                foreach (var game in _GameProcesses)
                {
                    // The 64-bit name is tried first. For each name the first process still
                    // running is taken, in the order the system lists them.
                    Process process = Process.GetProcessesByName(game.Item1).FirstOrDefault(IsRunning);
                    if (process == null)
                    {
                        continue;
                    }
                    try
                    {
                        // Reading MainModule can throw, for example when access is denied. The
                        // error is reported and this round ends without trying the other client
                        // name. The next round comes a second later at the earliest.
                        _config.BaseAddress = process.MainModule.BaseAddress;
                    }
                    catch (Exception ex)
                    {
                        _plugin.LogProblematicCombatLog("ERROR: Cannot open the game process [" + game.Item1 + "]: " + ex.Message);
                        return false;
                    }
                    // The settings get the process only after its base address was read, so
                    // readers do not see a new process with the old base address.
                    _config.Process = process;
                    _config.ClientMode = game.Item2;
                    _process = process;

                    // Clears the pointers, then rebuilds them against the newly found process and
                    // mode.
                    FFXIVPointers.Instance.Deinitialize();
                    FFXIVPointers.Instance.Initialize(_plugin, _config);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// A process that cannot even be queried counts as not running.
        /// </summary>
        private static bool IsRunning(Process process)
        {
            try
            {
                return !process.HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an empty array when no process is set, when count is zero or negative, for
        /// address zero, or when the read fails. A partial read is shortened. For example, 8 bytes
        /// asked for with 4 read gives a 4-byte array.
        /// </summary>
        public byte[] ReadBytes(IntPtr address, int count)
        {
            MemoryScanSettings config = _config;
            Process process = config == null ? null : config.Process;
            if (process == null || count <= 0 || address == IntPtr.Zero)
            {
                return new byte[0];
            }

            byte[] buffer = new byte[count];
            IntPtr bytesRead = IntPtr.Zero;
            try
            {
                if (!NativeMethods.ReadProcessMemory(process.Handle, address, buffer, new IntPtr(count), ref bytesRead))
                {
                    return new byte[0];
                }
            }
            catch (Exception)
            {
                // no kernel32 (not Windows), or the process is gone
                return new byte[0];
            }
            if (bytesRead.ToInt64() < count)
            {
                Array.Resize(ref buffer, (int)bytesRead.ToInt64());
            }
            return buffer;
        }

        /// <summary>
        /// A failed or short read gives 0, which callers cannot tell apart from a real 0 in memory.
        /// ReadInt32 and ReadUInt32 behave the same way.
        /// </summary>
        public byte ReadByte(IntPtr address)
        {
            byte[] buffer = ReadBytes(address, 1);
            return buffer.Length < 1 ? (byte)0 : buffer[0];
        }

        public int ReadInt32(IntPtr address)
        {
            byte[] buffer = ReadBytes(address, 4);
            return buffer.Length < 4 ? 0 : BitConverter.ToInt32(buffer, 0);
        }

        public uint ReadUInt32(IntPtr address)
        {
            byte[] buffer = ReadBytes(address, 4);
            return buffer.Length < 4 ? 0 : BitConverter.ToUInt32(buffer, 0);
        }

        /// <summary>8 bytes on the 64-bit client, 4 on the 32-bit one.</summary>
        public IntPtr ReadPointer(IntPtr address)
        {
            MemoryScanSettings config = _config;
            if (config != null && config.ClientMode == FFXIVClientMode.FFXIV_64)
            {
                byte[] buffer = ReadBytes(address, 8);
                return buffer.Length < 8 ? IntPtr.Zero : new IntPtr(BitConverter.ToInt64(buffer, 0));
            }
            // On the 32-bit client the 4 bytes are read as unsigned, so the address is
            // zero-extended rather than sign-extended.
            return new IntPtr(ReadUInt32(address));
        }
    }

    /// <summary>Waits for short times measured with a Stopwatch.</summary>
    internal class MicroTimer
    {
        private static readonly MicroTimer _instance = new MicroTimer();

        public static MicroTimer Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Spins instead of sleeping, so the thread keeps a core busy for the whole wait. With a 10
        /// MHz Stopwatch, 500 µs gives 500 × 10,000,000 / 1,000,000 = 5000 ticks. Zero or a
        /// negative value returns at once.
        /// </summary>
        public void MicroSleepSimple(int microseconds)
        {
            long ticks = microseconds * Stopwatch.Frequency / 1000000;
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedTicks < ticks)
            {
                System.Threading.Thread.SpinWait(10);
            }
        }
    }
}
