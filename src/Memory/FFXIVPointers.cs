/*
 * Locates game-client data in another process by scanning its main module for byte patterns and
 * following pointer chains from the matches. Initialize scans once for each SignatureType of the
 * configured client mode. It stores each first match as an offset from the module base in a
 * dictionary guarded by _sigLock, where zero marks a pattern that was not found. GetPointer maps a
 * PointerType to its signature through the value's high nibble, adds the stored offset to the
 * configured base address and follows that type's offset path with memory reads. ValidatePointers
 * reports whether every signature was found, Deinitialize drops the results so the next Initialize
 * scans again, and calls made while not initialized return zero or false.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace FFXIV_ACT_Plugin.Memory
{
  public class FFXIVPointers
  {
    /// <summary>
    /// Values are multiples of 0x10 so each signature owns one high nibble; GetPointer recovers a
    /// signature from a PointerType by masking with 0xF0.
    /// </summary>
    public enum SignatureType : int
    {
        Target       = 0x00,
        ChatLog      = 0x10,
        MobArray     = 0x20,
        ZoneID       = 0x30,
        ServerTime   = 0x40,
        PartyList    = 0x50,
        Player       = 0x60,
    }
    /// <summary>
    /// Each member is its signature's value plus an index below 0x10, so masking gives the
    /// signature back; e.g. ChatLogLenEnd is 0x10 + 4 = 0x14, and 0x14 &amp; 0xF0 = 0x10, ChatLog.
    /// An index of 0x10 or more would land on the next signature.
    /// </summary>
    public enum PointerType : int 
    {
        // needs signature
        Target          = SignatureType.Target + 2,
        FocusTarget     = SignatureType.Target + 3,
        HoverTarget     = SignatureType.Target + 4,

        ChatLogStart    = SignatureType.ChatLog + 1,
        ChatLogEnd      = SignatureType.ChatLog + 2,
        ChatLogLenStart = SignatureType.ChatLog + 3,
        ChatLogLenEnd   = SignatureType.ChatLog + 4,

        MobArray        = SignatureType.MobArray + 1,
        ZoneID          = SignatureType.ZoneID + 1,
        ServerTime      = SignatureType.ServerTime + 1,
        PartyList       = SignatureType.PartyList + 1,
        Player          = SignatureType.Player + 1,
    }

    private bool                       _initialized;
    /// <summary>
    /// Value is the match's offset from the main module base as Scan returns it, or IntPtr.Zero
    /// when the pattern was not found; a missing key means the signature was never scanned.
    /// </summary>
    private Dictionary<SignatureType, IntPtr>  _Pointers = new Dictionary<SignatureType, IntPtr>();
    private MemoryScanSettings                 _config = null;
    private FFXIV_ACT_Plugin           _plugin = null;
    /// <summary>
    /// Taken by every method that touches _Pointers or _initialized, so Deinitialize cannot swap
    /// the dictionary in the middle of a lookup or pointer chase.
    /// </summary>
    private object                     _sigLock = new object();

    /// <summary>
    /// Each pattern is hex text, two characters per byte, with "**" matching any byte; Scan reads
    /// the 4-byte operand that directly follows the last pattern byte.
    /// </summary>
    private static Dictionary<FFXIVClientMode, Dictionary<SignatureType, string>> _Signatures = new Dictionary<FFXIVClientMode, Dictionary<SignatureType, string>>()
    {
        {FFXIVClientMode.FFXIV_32,
            new Dictionary<SignatureType, string>
            {
                { SignatureType.Target, "750e85d2750ab9"},
                { SignatureType.ChatLog, "8b55fc83e2f983ca098b4d08a1********515250E8********a1"},
                { SignatureType.MobArray, "81feffff0000743581fe58010000732d8b3cb5"},
                { SignatureType.PartyList, "85c074178b407450b9"},
                { SignatureType.ServerTime, "8945ec8945f08945f4578d45c88bf18b0d"},
                { SignatureType.ZoneID, "8b0d********85c975068b0d"},
                { SignatureType.Player, "83f8ff740f8b04875056b9"},
            }
        },
        {FFXIVClientMode.FFXIV_64,
            new Dictionary<SignatureType, string>
            {
                { SignatureType.Target, "400fb6f684c0410f45f5488d0d"},
                { SignatureType.ChatLog, "e8********85c0740e488b0d********33D2E8********488b0d"},
                { SignatureType.MobArray, "48c1e8033dffff0000742b3da80100007324488d0d"},
                { SignatureType.PartyList, "85d27508b0014883c4205bc3488d0d"},
                { SignatureType.ServerTime, "4885d27410488b02488bcaff5010488b0d"},
                { SignatureType.ZoneID, "33ff488bd989b9b0000000c681bc000000008b0d"},
                { SignatureType.Player, "4833c44889442438488bf2488d0d"},
            }
        },
    };

    /// <summary>
    /// Offsets chased by GetPointer(IntPtr, long[]) after the signature offset is added to the
    /// base; an empty array returns that address itself without any memory read. Paths are keyed by
    /// the full PointerType, so one signature can serve several paths.
    /// </summary>
    private static Dictionary<FFXIVClientMode, Dictionary<PointerType, long[]>> _PointerPaths = new Dictionary<FFXIVClientMode, Dictionary<PointerType, long[]>>()
    {
        { FFXIVClientMode.FFXIV_32, new Dictionary<PointerType, long[]>
            {
                { PointerType.Target, new long[] { 0x58 } },
                { PointerType.HoverTarget, new long[] { 0x5c } },
                { PointerType.FocusTarget, new long[] { 0x9c } },

                { PointerType.ChatLogStart, new long[] { 0x0, 0x18, 0x2ec } },
                { PointerType.ChatLogEnd, new long[] { 0x0, 0x18, 0x2f0 } },
                { PointerType.ChatLogLenStart, new long[] { 0x0, 0x18, 0x2dc } },
                { PointerType.ChatLogLenEnd, new long[] { 0x0, 0x18, 0x2e0 } },

                { PointerType.MobArray, new long[] { } },
                { PointerType.PartyList, new long[] { } },
                { PointerType.ServerTime, new long[] { 0x0, 0x14d8, 0x4 } },
                { PointerType.ZoneID, new long[] { } },
                { PointerType.Player, new long[] { } },

            }
        },

        { FFXIVClientMode.FFXIV_64, new Dictionary<PointerType, long[]>
            {
                { PointerType.Target, new long[] { 0x90 } },
                { PointerType.HoverTarget, new long[] { 0x98 } },
                { PointerType.FocusTarget, new long[] { 0x108 } },

                { PointerType.ChatLogStart, new long[] { 0x0, 0x30, 0x438 } },
                { PointerType.ChatLogEnd, new long[] { 0x0, 0x30, 0x440 } },
                { PointerType.ChatLogLenStart, new long[] { 0x0, 0x30, 0x418 } },
                { PointerType.ChatLogLenEnd, new long[] { 0x0, 0x30, 0x420 } },

                { PointerType.MobArray, new long[] { } },
                { PointerType.PartyList, new long[] { } },
                { PointerType.ServerTime, new long[] { 0x0, 0x1738, 0x8 } },
                { PointerType.ZoneID, new long[] { } },
                { PointerType.Player, new long[] { } },
            }
        },

    };


    private static object _instanceLock = new object();
    private static FFXIVPointers _instance = null;
    private FFXIVPointers()
    {
    }
    /// <summary>
    /// Double-checked locking: the outer test skips the lock once created, the inner test stops two
    /// first callers from each building an instance.
    /// </summary>
    public static FFXIVPointers Instance 
    {
        get 
        {
            if (_instance == null)
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new FFXIVPointers();
                    }
                }
            }
            return _instance;
        }
    }

    #region Initialize/Deinitialize

    /// <summary>
    /// Does nothing if already initialized. config is cast with as, so any other type leaves
    /// _config null and the first scan throws; the catch logs it and _initialized stays false.
    /// Entries added before an exception stay in _Pointers and are skipped by the ContainsKey test
    /// on the next call.
    /// </summary>
    internal void Initialize(FFXIV_ACT_Plugin plugin, object config)
    {
        // Set before the try so the catch can log through it.
        _plugin = plugin;
        try
        {
            lock (_sigLock)
            {
                if (_initialized)
                    return;
                    
                _config = config as MemoryScanSettings;

                foreach (SignatureType signature in Enum.GetValues(typeof(SignatureType)))
                {
                    if (!_Pointers.ContainsKey(signature))
                    {
                        IntPtr sig = GetNewSigOffsetByType(signature);
                        // The zero result is stored as well, letting ValidatePointers and
                        // GetPointer tell a pattern that was not found apart from one never
                        // scanned.
                        _Pointers.Add(signature, sig);

                        if (sig == IntPtr.Zero)
                        {
                            _plugin.LogProblematicCombatLog($"ERROR: Unable to find Signature for [{Enum.GetName(typeof(SignatureType), signature)}].");
                        }
                    }
                }
                // Reached only after every SignatureType has an entry; any exception in the loop
                // skips it.
                _initialized = true;
            }
        }
        catch (Exception e)
        {
            _plugin.LogProblematicCombatLog($"ERROR: Cannot update pointers.  {e.Message}{e.StackTrace}");
            return;
        }
    }

    internal void Deinitialize()
    {
        try
        {
            lock (_sigLock)
            {
                if (!_initialized)
                    return;
                // A fresh dictionary instead of a cleared one, so the next Initialize scans every
                // signature again; _plugin is kept.
                _Pointers = new Dictionary<SignatureType, IntPtr>();
                _config = null;
                _initialized = false;
            }
        }
        catch (Exception e)
        {
            _plugin.LogProblematicCombatLog($"ERROR: Cannot clear pointers.  {e.Message}");
        }

    }

    #endregion



    #region PUBLIC METHODS

    /// <returns>bool true good</returns>
    public bool ValidatePointers() 
    { try {
        // Loop needs a valid pointer created.  If none, invalid.
        foreach (SignatureType type in Enum.GetValues(typeof(SignatureType)))
        {
            // The lock is taken once per signature; the first missing or zero entry returns false,
            // and any exception also yields false.
            lock (_sigLock)
            {
                if (!_initialized)
                    return false;
                if (!_Pointers.ContainsKey(type) ||
                    _Pointers[type] == IntPtr.Zero)
                {
                    return false;
                }
            }
        }
        return true;
        } catch { return false;}
    }


    /// <param name="pointerType">The pointer we want to read</param>
    public IntPtr GetPointer(PointerType pointerType)
    {
        try
        {
            // E.g. ChatLogEnd is 0x12, and 0x12 & 0xF0 = 0x10 selects the ChatLog signature.
            SignatureType ptrType = (SignatureType)((int)pointerType & 0xF0);
            IntPtr sigPtr = IntPtr.Zero;
            // The lock covers only the dictionary read; the chase below takes it again in the
            // other overload.
            lock (_sigLock)
            {
                if (!_initialized)
                    return IntPtr.Zero;
                // use the signature returned to create the final pointer tree for this ptrType

                if (!_Pointers.ContainsKey(ptrType))
                {
                    _plugin.LogProblematicCombatLog($"Error: _Pointers does not contain signature [{ptrType.ToString()}]");
                    return IntPtr.Zero;    
                }
                sigPtr = _Pointers[ptrType];
            }
            if (sigPtr == IntPtr.Zero)
            {
                _plugin.LogProblematicCombatLog($"Error: Unable to read signature [{ptrType.ToString()}]");
                return IntPtr.Zero; 
            }

            // The path is chosen by client mode and by the full PointerType, not only by its
            // signature.
            if (!_PointerPaths.ContainsKey(_config.ClientMode) || 
                !_PointerPaths[_config.ClientMode].ContainsKey(pointerType))
            {
                _plugin.LogProblematicCombatLog($"Error: Missing pointer definition for [{pointerType.ToString()}]");
                return IntPtr.Zero; 
            }
            // Returns the end of the chase, or the signature address itself when the path is
            // empty.
            return GetPointer(sigPtr, _PointerPaths[_config.ClientMode][pointerType]);
        }
        catch (Exception e)
        {
            _plugin.LogProblematicCombatLog($"Error: Unable to read pointer. {e.Message}");
        }
        return IntPtr.Zero;
    }

    
    #endregion

    #region PRIVATE METHODS

    /// <summary>
    /// Returns the stored module-relative offset without adding the base address; zero when not
    /// initialized or when the signature has no entry.
    /// </summary>
    internal IntPtr GetSignatureOffset(SignatureType signatureType)
    {
        try
        {
            IntPtr sigPointer = IntPtr.Zero;
            lock (_sigLock)
            {
                if (!_initialized)
                    return IntPtr.Zero;
                if (!_Pointers.ContainsKey(signatureType))
                {
                    _plugin.LogProblematicCombatLog($"Error: _Pointers does not contain signature [{signatureType.ToString()}]");
                    return IntPtr.Zero;    
                }
                sigPointer = _Pointers[signatureType];
            }
            return sigPointer;
        }
        catch (Exception e)
        {
            _plugin.LogProblematicCombatLog($"Error: Unable to read signature offset. {e.Message}");
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// This method expects that a pointerTree array only has a length greater than 0 if we need to chase the pointer.
    /// </summary>
    internal IntPtr GetPointer(IntPtr sigPointer, long[] pointerTree)
    {
        // chase the pointers...
        IntPtr ptrValue  = IntPtr.Zero;

        // The whole chase runs under the lock, so _config and _initialized stay fixed until it
        // ends.
        lock (_sigLock)
        {
            if (!_initialized)
                return IntPtr.Zero;

            if (pointerTree == null)
                return IntPtr.Zero;

            // return just the signature address if there is nothing to chase.
            if (pointerTree.Length == 0)
            {
                // Base address from _config plus the module-relative offset Scan produced.
                return new IntPtr(_config.BaseAddress.ToInt64() + sigPointer.ToInt64());
            }

            ptrValue = new IntPtr(_config.BaseAddress.ToInt64() + sigPointer.ToInt64());

            for (int i = 0; i < pointerTree.Length; i++)
            {
                // Each step adds the next offset to the current address and reads a pointer there.
                // E.g. 64-bit ServerTime: from base + offset it reads at +0x0, then at that result
                // +0x1738, then at that result +0x8, and the last read is returned.
                ptrValue = ReadMemory.Instance.ReadPointer(new IntPtr(ptrValue.ToInt64() + pointerTree[i]));

                // If we are given a tree to travel and we cannot, we fail.
                // The tree will have guaranteed number of items to chase.
                if (ptrValue == IntPtr.Zero)
                    return IntPtr.Zero;
            }
        }
        return ptrValue;
    }


 
    /// <summary>
    /// Finds the pattern for the configured client mode and scans for it, resolving the 64-bit
    /// client's operands as RIP-relative; the result is a module-relative offset or zero.
    /// </summary>
    private IntPtr GetNewSigOffsetByType(SignatureType signatureType)
    {
        IList<IntPtr> sigPtrs = null;
        // Get sig
        string _signature = "";
        if (_Signatures.ContainsKey(_config.ClientMode) &&
            _Signatures[_config.ClientMode].ContainsKey(signatureType))
        {
            _signature = _Signatures[_config.ClientMode][signatureType];
        }
        // Stays empty when either the client mode or the signature type has no pattern.
        if (_signature == "")
        {
            _plugin.LogProblematicCombatLog($"Error: empty signature for [{Enum.GetName(typeof(SignatureType), signatureType)}].");
            return IntPtr.Zero;
        }

        if (_config.ClientMode == FFXIVClientMode.FFXIV_64)
        {
            sigPtrs = Scan(_signature, 0, true);
        }
        else
        {
            sigPtrs = Scan(_signature, 0);
        }

        if (sigPtrs == null || sigPtrs.Count == 0)
        {
            return IntPtr.Zero;
        }

        // Only the first match is used; later matches are discarded.
        return sigPtrs[0];
    }


    /// <summary>
    /// Returns every match in the main module as a module-relative offset; offset skips extra bytes
    /// between the pattern and its operand, and bRIP treats the operand as a displacement instead
    /// of an absolute address.
    /// </summary>
    private List<IntPtr> Scan(string pattern, int offset = 0, bool bRIP = false)
    {
        // Two hex characters per byte, so an odd length cannot be parsed and yields no matches.
        if (pattern == null || pattern.Length %2 != 0)
        { return new List<IntPtr>(); }

        byte?[] patternBytes = new byte?[pattern.Length/2];
        for (int i = 0; i < pattern.Length / 2; i++)
        {
            string b = pattern.Substring(i*2, 2);
            if (b == "**")
            {
                patternBytes[i] = null;
            } else {
                // Non-hex pairs make Convert.ToByte throw; this parsing is outside the try, so the
                // exception goes straight to the caller.
                patternBytes[i] = Convert.ToByte(b, 16);
            }
        }

        // The module is read in blocks of this size, from its base address to base plus
        // ModuleMemorySize.
        int bufferSize = 0x10000; // 64k block
        int moduleSize = _config.Process.MainModule.ModuleMemorySize;
        IntPtr baseAddress = _config.Process.MainModule.BaseAddress;

        IntPtr endAddress = IntPtr.Add(baseAddress, moduleSize);

        IntPtr currentAddress = baseAddress;

        byte[] memBuffer = new byte[bufferSize];
        List<IntPtr> ret = new List<IntPtr>();

        while (currentAddress.ToInt64() < endAddress.ToInt64())
        {
            try
            {
                IntPtr bytesRead = IntPtr.Zero;

                IntPtr bytesToRead = new IntPtr(bufferSize);
                // The final block is trimmed so no read passes the module's end.
                if (IntPtr.Add(currentAddress, bufferSize).ToInt64() > endAddress.ToInt64())
                {
                    bytesToRead = (IntPtr)(endAddress.ToInt64() - currentAddress.ToInt64());
                }


                // If the read fails the block is skipped and the scan continues with the next one.
                if (NativeMethods.ReadProcessMemory(
                    _config.Process.Handle,
                    currentAddress,
                    memBuffer,
                    bytesToRead,
                    ref bytesRead))
                {
                    // The bound keeps the pattern, offset and a 4-byte operand inside the bytes
                    // actually read.
                    for (int i = 0; i < bytesRead.ToInt64() - patternBytes.Length - offset - 4 + 1; i++)
                    {
                        int numEqual = 0;
                        for (int j = 0; j < patternBytes.Length; j++)
                        {
                            // A wildcard matches any byte, so it counts as equal without
                            // comparing.
                            if (patternBytes[j] == null)
                            {
                                numEqual++;
                                continue;
                            }
                            if (patternBytes[j] != memBuffer[i + j])
                            {
                                break;
                            }
                            else
                            {
                                numEqual++;
                            }
                        }

                        // Every pattern position, wildcard or not, matched at i.
                        if (numEqual == patternBytes.Length)
                        {
                            IntPtr target;
                            if (bRIP)
                            {
                                // The displacement is relative to the end of the 4-byte operand.
                                // E.g. block at base+0x1000, match at i=0x20, 13-byte pattern,
                                // displacement 0x100: base+0x1000+0x20+13+4+0x100 minus base gives
                                // 0x1131.
                                target = new IntPtr(BitConverter.ToInt32(memBuffer, i + patternBytes.Length + offset));
                                target = new IntPtr(currentAddress.ToInt64() + i + patternBytes.Length + 4 + target.ToInt64() - _config.Process.MainModule.BaseAddress.ToInt64());
                            }
                            else if (_config.ClientMode == FFXIVClientMode.FFXIV_64)
                            {
                                // An absolute 8-byte address turned into an offset from the module
                                // base.
                                target = new IntPtr(BitConverter.ToInt64(memBuffer, i + patternBytes.Length + offset));
                                target = new IntPtr(target.ToInt64() - _config.Process.MainModule.BaseAddress.ToInt64());
                            }
                            else
                            {
                                // An absolute 4-byte address turned into an offset from the module
                                // base.
                                target = new IntPtr(BitConverter.ToInt32(memBuffer, i + patternBytes.Length + offset));
                                target = new IntPtr(target.ToInt64() - _config.Process.MainModule.BaseAddress.ToInt64());
                            }
                            ret.Add(target);
                        }
                    }
                }
                // The next block starts just after the last start searched in this one, so a
                // match whose pattern or operand straddles two blocks is found whole in the next
                // block. The address advances even when the read failed.
                currentAddress = IntPtr.Add(currentAddress, bufferSize - patternBytes.Length - offset - 3);
            }
            catch (Exception e)
            {
                // Logs and rethrows, which ends the scan; Initialize's catch then logs the error a
                // second time.
                _plugin.LogProblematicCombatLog($"ERROR: Cannot scan pointers.  {e.Message}{e.StackTrace}");
                throw e;
            }
        } // while currentaddress !> endaddress
        // return array of addresses (rip resolved) 
        return ret;
    }
    #endregion

}

}
