/*
 * Runs a background polling loop that reads target-related combatants from game memory and feeds
 * them to the overlay factory. After the ACT main window appears, each pass roughly every 100 ms
 * can hide or show all overlays as the foreground window changes, then reads a Combatant for each
 * configured, non-hidden overlay type and passes it on. ReadCombatant resolves a per-type pointer,
 * reads fields at fixed offsets chosen by client mode, and for Target of Target looks the target's
 * target up in the scanned combatant list. The config is shared with the settings handlers and
 * replaced through UpdateConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using FFXIV_ACT_Plugin.Memory;
using FFXIV_ACT_Plugin.Overlays;
namespace FFXIV_ACT_Plugin.Overlays
{
    public class OverlayData : SubsystemBase
    {
        public class Combatant
        {
            public string name;
            public UInt32 id;
            public Int32 current_hp;
            public Int32 max_hp;
            public int type;
            public UInt32 current_target;
            public int Aggro;
        }

        private ThreadHelper _thread;
        private OverlayConfig _config;

        internal override void Initialize(FFXIV_ACT_Plugin plugin, Object config)
        {
            // Calling Initialize again first stops the existing thread through Uninitialize.
            if (Initialized)
            {
                Uninitialize();
            }

            _config = config as OverlayConfig;

            base.Initialize(plugin, config);

            _thread = new ThreadHelper();
            _thread.Initialize(this, null);
        }

        internal override void Uninitialize()
        {
            _thread.Uninitialize();
            base.Uninitialize();
        }

        public void UpdateConfig(OverlayConfig config)
        {
            // Only swaps the reference; Run and ReadCombatant read _config afresh on each pass, so
            // new settings apply from the next one.
            _config = config;
        }

        // This is the main loop.
        internal override void Run()
        {

            while (!ACTWrapper.IsMainFormVisible())
            {
                Thread.Sleep(100);
            }

            // Starts false so the first pass with an accepted window in front shows every overlay.
            bool overlaysShown = false;
            while (!Abort)
            {
                try
                {
                    // this module polls the combatant data from memory and updates
                    // overlays with that data.
                    if(!_config.UseAlternateOverlayHide)
                    { 
                        // Unless UseAlternateOverlayHide is set, visibility follows the foreground
                        // window: overlays are hidden on the switch away and memory reads are
                        // skipped while away.
                        if (!_config.OverlayFactory.CheckOverlayVisibility())
                        {
                            if (overlaysShown)
                            {
                                foreach (OverlaySettings.OverlayType type in Enum.GetValues(typeof(OverlaySettings.OverlayType)))
                                {
                                    // Forms are closed and created through the settings form's
                                    // UIThread helper rather than on this polling thread.
                                    _plugin.OverlaySettings.UIThread(() =>
                                    {
                                        _config.OverlayFactory.HideOverlay(type);
                                    });
                                }
                                overlaysShown = false;
                            }

                            // continue skips the memory reads and the end-of-loop sleep, so the
                            // foreground window is rechecked every 100 ms.
                            Thread.Sleep(100);
                            continue;
                        }
                        else if (!overlaysShown)
                        {
                            Thread.Sleep(100);

                            foreach (OverlaySettings.OverlayType type in Enum.GetValues(typeof(OverlaySettings.OverlayType)))
                            {
                                _plugin.OverlaySettings.UIThread(() =>
                                {
                                    _config.OverlayFactory.ShowOverlay(type);
                                });
                            }

                            overlaysShown = true;
                            Thread.Sleep(100);
                        }
                    }

                    foreach (OverlaySettings.OverlayType type in Enum.GetValues(typeof(OverlaySettings.OverlayType)))
                    {
                        // Only configured, non-hidden types are read; EnableOverlays is not
                        // checked here, but UpdateOverlayData drops data for types without an open
                        // form. A null Combatant is forwarded as is.
                        if (_config.configs.ContainsKey(type) && _config.configs[type].HideOverlay == false)
                        { 
                            Combatant data = ReadCombatant(type);
                            _config.OverlayFactory.UpdateOverlayData(type, data);
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    // A thread abort ends the loop; any other error is logged with its stack and
                    // the loop continues after an extra 100 ms.
                    break;
                }
                catch (Exception e)
                {
                    _plugin.LogProblematicCombatLog("ERROR: " + e.Message + ", STACK=" + e.StackTrace);
                    Thread.Sleep(100);
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// This method reads data from process memory for the targeted overlay type and returns it.
        /// </summary>
        /// <param name="type">OverlayType</param>
        /// <returns> Combatant </returns>
        public Combatant ReadCombatant(OverlaySettings.OverlayType type)
        {
            Combatant ret = new Combatant();
            try
            {
                // Read before the process check, so a missing MemorySettings throws and falls into
                // the catch below.
                FFXIVClientMode mode = _config.MemorySettings.ClientMode;
                
                if (!ReadMemory.Instance.ValidateProcessMember())
                {
                    // Assume the game has exited/relaunched or otherwise crashed and restarted.
                    // Pause before doing anything else and restart to check if the game
                    // is running with a new scan module again instead.
                    Thread.Sleep(100);
                    return null;
                }
                
                IntPtr pointer = GetCombatantPointer(type);
                // Overlay types without a pointer mapping also land here, since
                // GetCombatantPointer leaves them at zero.
                if (pointer == IntPtr.Zero)
                {
                    return null;
                }

                // The name is the 32 bytes at offset 48, decoded as UTF-8 and cut at the first
                // NUL; for example bytes 'A','b','c',0,... give "Abc", and with no NUL all 32
                // bytes are kept.
                byte[] buffer = ReadMemory.Instance.ReadBytes(IntPtr.Add(pointer, 48), 32);

                ret.name = Encoding.UTF8.GetString(buffer);
                if (ret.name.IndexOf('\0') >= 0)
                {
                    ret.name = ret.name.Substring(0, ret.name.IndexOf('\0'));
                }
                
                ret.id = ReadMemory.Instance.ReadUInt32(IntPtr.Add(pointer, 116));
                ret.type = ReadMemory.Instance.ReadByte(IntPtr.Add(pointer, 140));

                // don't try to read 5,6,7 type character (MobType) data like HP, Aggro
                if(ret.type != 5 && ret.type != 6 && ret.type != 7)
                {
                    // For FFXIV_64 the HP block starts at 0x1440, so current HP is read at 0x1448
                    // and max HP at 0x144C; otherwise at 0x11A0 and 0x11A4.
                    int hpOffset = mode == FFXIVClientMode.FFXIV_64 ? 0x1440 : 0x1198;

                    ret.current_hp = ReadMemory.Instance.ReadInt32(IntPtr.Add(pointer, hpOffset + 8));
                    ret.max_hp = ReadMemory.Instance.ReadInt32(IntPtr.Add(pointer, hpOffset + 12));

                    // Current Target
                    int targetOffset = mode == FFXIVClientMode.FFXIV_64 ? 0x1C0 : 0x188;
                    ret.current_target = ReadMemory.Instance.ReadUInt32(IntPtr.Add(pointer, targetOffset));
                    if (ret.current_target == 0xE0000000)
                    {
                        // A value of 0xE0000000 is used to represent Target of Nothing.
                        int targetTargetOffset = mode == FFXIVClientMode.FFXIV_64 ? 0x990 : 0x9D8;
                        ret.current_target = ReadMemory.Instance.ReadUInt32(IntPtr.Add(pointer, targetTargetOffset));
                    }
                }
                
                // if we are working on the Target of Target Overlay, we can't read 
                // the current target from combatant memory, otherwise, we'll wind
                // up showing the player's target.
                //  - so: we need to scan the target and find the matching id in
                //    our combatant datam and copy the name, etc. from that.
                //

                if (type == OverlaySettings.OverlayType.TargetOfTarget)
                {
                    // A current_target of 0, including types 5 to 7 whose target is never read,
                    // means there is nothing to show.
                    if (ret.current_target != 0)
                    {
                        if (_config == null || _config.MemorySettings == null || _config.MemorySettings.ScanCombatants == null)
                        {
                            return null;
                        }

                        // The Target pointer was read above, so its current_target is the target's
                        // target, whose details come from the combatant scan.
                        List<global::FFXIV_ACT_Plugin.Memory.Combatant> combatantList = _config.MemorySettings.ScanCombatants.GetCombatantList();

                        // With several matching IDs the first is taken; HP comes from the scan and
                        // type is reset to 0.
                        if (combatantList.Any(x => x.ID == ret.current_target))
                        {
                            global::FFXIV_ACT_Plugin.Memory.Combatant match = combatantList.FirstOrDefault(x => x.ID == ret.current_target);
                            ret.name = match.Name;
                            ret.id = match.ID;
                            ret.type = 0;
                            ret.current_hp = match.CurrentHP;
                            ret.max_hp = match.MaxHP;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception returns the combatant filled so far, not null, after a 200 ms
                // pause; with the early MemorySettings failure this is an empty Combatant.
                Thread.Sleep(200);
                return ret;
            }
            return ret;
        }

        public IList<Combatant> ReadAggroList()
        {
            List<Combatant> enttable = new List<Combatant>();
            if (!ReadMemory.Instance.ValidateProcessMember())
            {
                // Assume the game has exited/relaunched or otherwise crashed and restarted.
                // Pause before doing anything else and restart to check if the game
                // is running with a new scan module again instead.
                Thread.Sleep(100);
                return null;
            }

            return enttable;
        }

        public IntPtr GetCombatantPointer(OverlaySettings.OverlayType overlayType)
        {
            IntPtr pointer = IntPtr.Zero;

            // Target and Target of Target share the Target pointer; ReadCombatant then follows the
            // target's own target for the latter. Any other type gets IntPtr.Zero.
            if (overlayType == OverlaySettings.OverlayType.Target || overlayType == OverlaySettings.OverlayType.TargetOfTarget)
            {
                pointer = FFXIVPointers.Instance.GetPointer(FFXIVPointers.PointerType.Target);

            }
            else if (overlayType == OverlaySettings.OverlayType.FocusTarget)
            {
                pointer = FFXIVPointers.Instance.GetPointer(FFXIVPointers.PointerType.FocusTarget);

            }
            else if (overlayType == OverlaySettings.OverlayType.HoverTarget)
            {
                pointer = FFXIVPointers.Instance.GetPointer(FFXIVPointers.PointerType.HoverTarget);
            }

            return pointer;
        }
    }
}
