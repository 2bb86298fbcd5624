/*
 * Copies new chat log messages out of the game process and passes each message's raw bytes to
 * LogOutput, using a background loop. Game memory holds a text buffer plus a parallel array of
 * Int32 end offsets. The loop counts how many offset entries it has consumed and reads only the
 * entries past that count. When the offset array shrinks, the log is treated as reset: leftover
 * entries are drained from the previously remembered addresses, and counting starts again.
 * Messages already present at the first successful read are not logged.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace FFXIV_ACT_Plugin.Memory
{
    internal class ScanLogBuffer : SubsystemBase
    {

        /// <summary>
        /// Capacity of the offset array. The span check below compares bytes against this value,
        /// which limits a batch to 1000 four-byte entries.
        /// </summary>
        private const Int32 c_bufferLenArraySize = 4000;


        private ThreadHelper _thread;


        #region Subsystem Implementation
        internal override void Initialize(FFXIV_ACT_Plugin plugin, object config)
        {
            // allow multiple calls to Initialize() - passively fail
            if (this.Initialized)
            {
                this.Uninitialize();
            }

            base.Initialize(plugin, config);

            this._thread = new ThreadHelper();
            // The config is passed on to the helper. ParameterizedRun requires it to be a
            // MemoryScanSettings.
            this._thread.Initialize(this, config);
        }

        internal override void Uninitialize()
        {
            // The thread helper is torn down only when initialized, so calling this on a fresh
            // instance just reaches the base.
            if (this.Initialized) { this._thread.Uninitialize(); }
            base.Uninitialize();
        }

          
        // parameter should be MemoryScanSettings
        internal override void ParameterizedRun(object parameter)
        {
            MemoryScanSettings config = parameter as MemoryScanSettings;
            if (!this.Initialized || config == null) 
            { 
                throw new ApplicationException("ScanLogBuffer not Initialized."); 
            }
            while (!ACTWrapper.IsMainFormVisible()) { Thread.Sleep(100); }

            // Holds the end offsets read so far in the current log cycle. Message i spans from
            // LogLenArray[i-1] (0 for i=0) up to LogLenArray[i]. For example, [12, 30] means
            // message 0 is bytes 0–11 and message 1 is bytes 12–29.
            Int32[] LogLenArray = new Int32[c_bufferLenArraySize];
            Int32 LogLenArrayCount = 0;
            bool bFirstRun = true;

            // Addresses from the previous iteration, used to drain unread entries after a reset.
            // They are cleared when the process id changes because they belong to the old process.
            Int32 lastPid = 0;
            IntPtr lastLogPtr = IntPtr.Zero;
            IntPtr lastLogLenPtr = IntPtr.Zero;



            while (!this.Abort)
            {

                try
                {

                    if (!ReadMemory.Instance.ValidateProcessMember()) { Thread.Sleep(100); continue; }

                    if (config.Process.Id != lastPid)
                    {
                        lastLogPtr = IntPtr.Zero;
                        lastLogLenPtr = IntPtr.Zero;
                        lastPid = config.Process.Id;
                    }
                    
                    // find addresses
                    IntPtr ptr_ChatLogStart = IntPtr.Zero;
                    IntPtr ptr_ChatLogEnd = IntPtr.Zero;
                    IntPtr ptr_ChatLogLenStart = IntPtr.Zero;
                    IntPtr ptr_ChatLogLenEnd = IntPtr.Zero;
                    
                    // Yields either all four addresses or all zeros.
                    this.GetLogAddress(ref ptr_ChatLogStart, ref ptr_ChatLogEnd, ref ptr_ChatLogLenStart, ref ptr_ChatLogLenEnd);

                    if (ptr_ChatLogStart == IntPtr.Zero || ptr_ChatLogEnd == IntPtr.Zero || 
                        ptr_ChatLogLenStart == IntPtr.Zero || ptr_ChatLogLenEnd == IntPtr.Zero)
                    {
                        Thread.Sleep(100);
                        continue;
                    }


                    // No new entries: the end of the offset array equals start plus consumed count
                    // times 4. For example, start 0x1000 with 3 consumed equals end 0x100C.
                    // Clearing bFirstRun here means that when the log is empty at startup, later
                    // messages are logged.
                    if (ptr_ChatLogLenStart.ToInt64() + LogLenArrayCount * 4 == ptr_ChatLogLenEnd.ToInt64())
                    {
                        bFirstRun = false;
                        Thread.Sleep(10);
                        continue;
                    }


                    // The throw lands in the general catch below, which reports it and retries
                    // after 100 ms.
                    if (ptr_ChatLogLenEnd.ToInt64() < ptr_ChatLogLenStart.ToInt64())
                    {
                        throw new ApplicationException("error with chat log - end len pointer is before beginning len pointer.");
                    }

                    
                    // The end is before the consumed position, so the log was reset. Entries from
                    // the consumed count up to index 999 are reread through the remembered
                    // addresses.
                    if (ptr_ChatLogLenEnd.ToInt64() < ptr_ChatLogLenStart.ToInt64() + LogLenArrayCount * 4)
                    {
                        // this means there was something in unread Len data, but the log was reset

                        // so process this
                        if (lastLogPtr != IntPtr.Zero && lastLogLenPtr != IntPtr.Zero)
                        {
                            for (Int32 i = LogLenArrayCount; i < 1000; i++)
                            {
                                LogLenArray[i] = ReadMemory.Instance.ReadInt32(lastLogLenPtr + (i * 4));
                                // An offset above 0x100000 clears the remembered addresses before
                                // throwing, so the drain is not attempted again on the next reset.
                                if (LogLenArray[i] > 0x100000)
                                {
                                    lastLogPtr = IntPtr.Zero;
                                    lastLogLenPtr = IntPtr.Zero;
                                    throw new ApplicationException("Error with chat log - message length too long.");
                                }
                                
                                // A zero length means this entry repeats the previous offset, and
                                // nothing is read or logged for it.
                                Int32 len = LogLenArray[i] - (i == 0 ? 0 : LogLenArray[i - 1]);
                                if (len != 0)
                                {
                                    byte[] logBuffer = ReadMemory.Instance.ReadBytes(IntPtr.Add(lastLogPtr, i == 0 ? 0 : LogLenArray[i - 1]), len);
                                    config.LogOutput.LogChatMessage(logBuffer);
                                }
                            }
                        }

                        // A fresh array and a zero count restart consumption from the first entry
                        // of the new log.
                        LogLenArray = new Int32[c_bufferLenArraySize];
                        LogLenArrayCount = 0;
                    }



                    // set last refs
                    lastLogPtr = ptr_ChatLogStart;
                    lastLogLenPtr = ptr_ChatLogLenStart;


                    
                    // Validates the byte span of the offset array. It must be at most 0x100000
                    // bytes, a whole number of Int32 entries, and at most 4000 bytes, which is
                    // 1000 entries.
                    if (ptr_ChatLogLenEnd.ToInt64() - ptr_ChatLogLenStart.ToInt64() > 0x100000)
                    {
                        throw new ApplicationException("Error with chat log - too much unread Len data (>100kb).");
                    }
                    if ((ptr_ChatLogLenEnd.ToInt64() - ptr_ChatLogLenStart.ToInt64()) % 4 != 0)
                    {
                        throw new ApplicationException("Error with chat log - Log length array is invalid.");
                    }
                    if (ptr_ChatLogLenEnd.ToInt64() - ptr_ChatLogLenStart.ToInt64() > c_bufferLenArraySize)
                    {
                        throw new ApplicationException("Error with chat log - Log length array is too small.");
                    }



                    // Reads only the unconsumed entries. For example, a span of 20 bytes is 5
                    // entries, so with 3 consumed the loop reads i=3 and i=4.
                    for (Int32 i = LogLenArrayCount; i < ((long)ptr_ChatLogLenEnd - (long)ptr_ChatLogLenStart) / 4; i++)
                    {
                        LogLenArray[i] = ReadMemory.Instance.ReadInt32(ptr_ChatLogLenStart + (i * 4));
                        // The start offset is the previous entry, which may have been read in an
                        // earlier iteration. That is why LogLenArray is kept across iterations.
                        byte[] buf = ReadMemory.Instance.ReadBytes(ptr_ChatLogStart + (i == 0 ? 0 : LogLenArray[i - 1]), LogLenArray[i] - (i == 0 ? 0 : LogLenArray[i - 1]));

                        LogLenArrayCount++;
                        // During the first batch the count still advances, so those startup
                        // messages are marked consumed without being logged.
                        if (bFirstRun == false)
                        {
                            // don't write the first log on startup
                            config.LogOutput.LogChatMessage(buf);
                        }
                    }
                    bFirstRun = false;



                    Thread.Sleep(10);

                }
                catch (ThreadAbortException)
                {
                    // A thread abort ends the loop instead of being reported as an error.
                    break;
                }
                catch (Exception ex)
                {
                    // Other failures are reported with message and stack trace, followed by a 100
                    // ms pause. The consumed count and remembered addresses are kept.
                    this._plugin.LogProblematicCombatLog("ERROR: " + ex.Message + ", STACK=" + ex.StackTrace);
                    Thread.Sleep(100);
                }

            }

        }
        #endregion



        /// <summary>
        /// All-or-nothing: if any pointer is zero, or any lookup throws, all four outputs are set
        /// to zero. The caller therefore only has to test for zero.
        /// </summary>
        internal void GetLogAddress(ref IntPtr ptr_chatlogstart, ref IntPtr ptr_chatlogend, ref IntPtr ptr_chatloglenstart, 
                                 ref IntPtr ptr_chatloglenend)
        {
            try
            {
                ptr_chatlogstart = FFXIVPointers.Instance.GetPointer(FFXIVPointers.PointerType.ChatLogStart);
                ptr_chatlogend = FFXIVPointers.Instance.GetPointer(FFXIVPointers.PointerType.ChatLogEnd);
                ptr_chatloglenstart = FFXIVPointers.Instance.GetPointer(FFXIVPointers.PointerType.ChatLogLenStart);
                ptr_chatloglenend = FFXIVPointers.Instance.GetPointer(FFXIVPointers.PointerType.ChatLogLenEnd);

                if (ptr_chatlogstart == IntPtr.Zero || ptr_chatlogend == IntPtr.Zero ||
                    ptr_chatloglenstart == IntPtr.Zero || ptr_chatloglenend == IntPtr.Zero)
                {
                    ptr_chatlogstart = IntPtr.Zero;
                    ptr_chatlogend = IntPtr.Zero;
                    ptr_chatloglenstart = IntPtr.Zero;
                    ptr_chatloglenend = IntPtr.Zero;
                }
            }
            catch
            {
                ptr_chatlogstart = IntPtr.Zero;
                ptr_chatlogend = IntPtr.Zero;
                ptr_chatloglenstart = IntPtr.Zero;
                ptr_chatloglenend = IntPtr.Zero;
            }
             
        }
    }
}
