/*
 * Polls the game process's memory on a background loop, about every 100 ms, and turns differences
 * between successive reads into log events sent to the configured LogOutput. Each pass reads the
 * server time, the combatant pointer array, the zone, the player's stats, the party list and each
 * combatant's status effects, and optionally each combatant's flying-text entries. It compares
 * each of these with the copy kept from the previous pass. A character or zone change empties all
 * kept state and skips the rest of that pass, so the next pass logs everything it finds as new.
 * The current combatant and effect lists are published under CombatantsLock for other readers, and
 * every Get method picks 32-bit or 64-bit offsets from the configured client mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace FFXIV_ACT_Plugin.Memory
{
    /// <summary>
    /// Run is the scanning loop and needs Initialize to have been given a MemoryScanSettings first;
    /// the public Get methods are single reads that also use that settings object for the client
    /// mode, and they return empty or default results when a base pointer is zero.
    /// </summary>
    public class ScanCombatants:SubsystemBase
    {
        /// <summary>
        /// This is the number of 12-byte effect slots per combatant, which GetEffectList reads in
        /// one call.
        /// </summary>
        const int c_MaxEffectCount = 30;

        public ScanCombatants()
        {
        }

        /// <summary>
        /// Guards the swaps of _Combatants and _Effects in Run, so a reader that takes it sees a
        /// whole list from one pass; Run replaces these lists rather than editing them in place.
        /// </summary>
        internal object CombatantsLock
        {
            get { return this._CombatantsLock; }
        }
        
        /// <summary>
        /// Combatants kept from the previous pass; they are the baseline for add, remove and
        /// job-change detection and are emptied on a character or zone change.
        /// </summary>
        List<Combatant> _Combatants = new List<Combatant>();
        internal List<Combatant> Combatants
        {
            get { return this._Combatants; }
        }

        /// <summary>
        /// Effects kept from the previous pass; when diffing, entries are matched by actor ID,
        /// target ID and skill ID.
        /// </summary>
        List<Effect> _Effects = new List<Effect>();
        internal List<Effect> Effects
        {
            get { return this._Effects; }
        }

        object _CombatantsLock = new object();

        /// <summary>
        /// ID of the combatant with Order 1 at the last character change, and 0 until the first one
        /// is seen; GetCurrentPartyList falls back to it when it reads no party members.
        /// </summary>
        internal uint _CurrentPlayerID;

        ThreadHelper _thread;
        /// <summary>
        /// Null when the config passed to Initialize is not a MemoryScanSettings, and Run then
        /// throws.
        /// </summary>
        MemoryScanSettings _config;

        #region Subsystem Implementation

        /// <summary>
        /// Calling this again first uninitializes, which stops the previous ThreadHelper before a
        /// new one is created.
        /// </summary>
        internal override void Initialize(FFXIV_ACT_Plugin plugin, object config)
        {
            if (this.Initialized)
            {
                this.Uninitialize();
            }

            base.Initialize(plugin, config);
            this._config = config as MemoryScanSettings;
            this._thread = new ThreadHelper();
            // Created after _config is set, so the settings are in place before the helper is
            // given this subsystem.
            this._thread.Initialize(this, null);
        }

        /// <summary>
        /// The helper thread is stopped only if initialization had happened; base state is cleared
        /// either way.
        /// </summary>
        internal override void Uninitialize()
        {
            if (this.Initialized)
            {
                this._thread.Uninitialize();
            }

            base.Uninitialize();
        }

        internal override void Run()
        {
            // Every pass reads the client mode and logs through the settings, so the loop refuses
            // to start without them.
            if (!this.Initialized || this._config == null)
            {
                throw new ApplicationException("ScanCombatants is not initialized.");
            }

            // Waits in 100 ms steps until the host's main form is visible; Abort is not checked
            // while waiting.
            while (!ACTWrapper.IsMainFormVisible())
            {
                Thread.Sleep(100);
            }

            // State carried from one pass to the next. party_list starts null so the first party
            // read is always logged, and prev_player starts null so the first stats read is always
            // logged.
            string character_name = null;
            int zone_id = 0;
            string zone_name = null;
            List<uint> party_list = null;
            int party_count = 0;
            List<FlyingText> flying_text = new List<FlyingText>();
            Player prev_player = null;
            while (!Abort)
            {
                // Each pass begins with a 100 ms pause; reset branches add another 100 ms before
                // the next pass.
                Thread.Sleep(100);
                try
                {
                    // When the process check fails, the loop waits and retries without touching
                    // any kept state.
                    if (!ReadMemory.Instance.ValidateProcessMember())
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    // Read once per pass, so every event logged in the pass carries the same
                    // timestamp, which is DateTime.MinValue when the read fails.
                    DateTime server_time = this.GetServerTime();

                    // Read combatants from memory
                    List<Combatant> combatants = this.GetCombatantList();
                    if (combatants.Count > 0)
                    {
                        // Order 1 is the combatant from slot 0 of the pointer array (see
                        // GetCombatantList), and it is taken here as the current character.
                        var primary_player = combatants.FirstOrDefault(x => (x.Order == 1));
                        // A new ID in slot 0 resets all kept state, including zone_id, and skips
                        // the rest of the pass. Because zone_id is now 0, the next pass that reads
                        // a positive zone ID goes through the zone-change branch, which logs the
                        // zone and then this character's ID and name.
                        if (primary_player != null && primary_player.ID != this._CurrentPlayerID)
                        {
                            // New character
                            this._CurrentPlayerID = primary_player.ID;
                            character_name = primary_player.Name ?? "unknown";
                            zone_id = 0;
                            zone_name = null;
                            this._Combatants = new List<Combatant>();
                            this._Effects = new List<Effect>();
                            party_count = 0;
                            party_list = new List<uint>();
                            prev_player = null;
                            flying_text = new List<FlyingText>();
                            Thread.Sleep(100);
                            continue;
                        }
                    }

                    // Read current zone
                    int newzone = this.GetCurrentZoneId();
                    // A zone ID of 0 or less never counts as a change (GetCurrentZoneId returns 0
                    // on failure), so a failed read keeps the current zone.
                    if (zone_id != newzone && newzone > 0)
                    {
                        zone_id = newzone;
                        // An unknown zone ID is logged with an empty name instead of null.
                        zone_name = StringHelper.ToProperCase(Resources.ZoneList.Instance.GetZoneNameById(zone_id) ?? "");
                        this._config.LogOutput.LogChangeZone(server_time, zone_id, zone_name);
                        this._config.LogOutput.LogChangePrimaryPlayerEvent(server_time, this._CurrentPlayerID, character_name);

                        // Empty all lists
                        this._Combatants = new List<Combatant>();
                        this._Effects = new List<Effect>();
                        party_count = 0;
                        party_list = new List<uint>();
                        prev_player = null;
                        flying_text = new List<FlyingText>();
                        // Skipping after the reset means the next pass diffs against empty lists.
                        // Every combatant present then is logged as added, and, with memory
                        // logging on, every effect as a new buff.
                        Thread.Sleep(100);
                        continue;
                    }

                    // Read and log player stats
                    Player current_player = this.GetPlayerData();
                    // Stats are logged on the first pass after each reset, and after that only
                    // when one of the compared fields differs.
                    if (HasPlayerStatsChanged(prev_player, current_player))
                    {
                        this._config.LogOutput.LogPlayerStats(server_time, current_player);
                        prev_player = current_player;
                    }

                    // Compare combatants with previous combatants list, log added combatants
                    for (int i = 0; i < combatants.Count; i++)
                    {
                        // Linear search by ID: an entry from this pass that is missing from the
                        // previous list is logged as an AddCombatant. With up to 344 combatants on
                        // each side, this means up to 344 × 344 comparisons.
                        int found_index = -1;
                        Combatant combatant = combatants[i];
                        for (int j = 0; j < this._Combatants.Count; j++)
                        {
                            if (this._Combatants[j].ID == combatant.ID)
                            {
                                // already exists
                                found_index = j;
                                break;
                            }
                        }
                        if (found_index < 0) this._config.LogOutput.LogCombatantEvent(MessageType.AddCombatant, server_time, combatant.ID, combatant.OwnerID, combatant.Name, combatant.Job, combatant.Level, combatant.MaxHP, combatant.MaxMP);
                    }

                    // Compare combatants with previous combatants list, log removed combatants
                    for (int i = 0; i < this._Combatants.Count; i++)
                    {
                        // Reverse search: previous entries absent from this pass are logged as
                        // removed with their last known values, and entries present in both go on
                        // to the job and level check.
                        int found_index = -1;
                        Combatant combatant = this._Combatants[i];
                        for (int j = 0; j < combatants.Count; j++)
                        {
                            if (combatant.ID == combatants[j].ID)
                            {
                                // already exists
                                found_index = j;
                                break;
                            }
                        }
                        if (found_index < 0) this._config.LogOutput.LogCombatantEvent(MessageType.RemoveCombatant, server_time, combatant.ID, combatant.OwnerID, combatant.Name, combatant.Job, combatant.Level, combatant.MaxHP, combatant.MaxMP);
                        else
                        {
                            // CHECK JOB CHANGED
                            var newcombatant = combatants[found_index];
                            // Here combatant is the entry from the previous poll and newcombatant
                            // is the entry from this read. A job or level change is logged as a
                            // remove carrying the previous values, then an add carrying the
                            // current ones.
                            if (newcombatant.Job != combatant.Job || newcombatant.Level != combatant.Level)
                            {
                                // JOB CHANGED
                                this._config.LogOutput.LogCombatantEvent(MessageType.RemoveCombatant, server_time, combatant.ID, combatant.OwnerID, combatant.Name, combatant.Job, combatant.Level, combatant.MaxHP, combatant.MaxMP);
                                this._config.LogOutput.LogCombatantEvent(MessageType.AddCombatant, server_time, newcombatant.ID, newcombatant.OwnerID, newcombatant.Name, newcombatant.Job, newcombatant.Level, newcombatant.MaxHP, newcombatant.MaxMP);
                            }
                        }
                    }

                    // Replace combatants list
                    lock (this.CombatantsLock)
                    {
                        // Publishing only after both diff loops keeps the previous list as the
                        // baseline while comparing. From here on this._Combatants is this pass's
                        // list, and the effect and flying-text reads below use it.
                        this._Combatants = combatants;
                    }

                    // Party List
                    int new_party_count = 0;
                    List<uint> new_party_list = this.GetCurrentPartyList(out new_party_count);
                    // The party is logged when there was no previous list or either count changed,
                    // and, in the next branch, when the same number of members differ in ID.
                    // Example: previous {10, 20} and new {10, 30} have equal counts, but Except
                    // yields 30 and 20, so the list is logged; a reorder such as {20, 10} is not.
                    if (party_list == null || new_party_list.Count != party_list.Count || new_party_count != party_count)
                    {
                        this._config.LogOutput.LogPartyList(server_time, new_party_count, new_party_list);
                    }
                    else if(
                        new_party_list.Except(party_list).Any() ||
                        party_list.Except(new_party_list).Any()
                     )
                    {
                        this._config.LogOutput.LogPartyList(server_time, new_party_count, new_party_list);
                    }
                    party_list = new_party_list;
                    party_count = new_party_count;

                    // Combatents Effects
                    List<Effect> effects = this.GetEffectList(this._Combatants);
                    // Effects are read on every pass but diffed only when memory logging is on or
                    // network scanning is off. The kept list is replaced either way, so turning
                    // logging on later diffs against the last pass rather than an empty list.
                    if (this._config.LogAllMemoryData ||
                        this._config.DisableNetworkScan)
                    {
                        // log buff event
                        for (int i = 0; i < effects.Count; i++)
                        {
                            var effect = effects[i];
                            int found_index = -1;
                            // There is no break here, so when several previous entries share the
                            // actor, target and skill key, the last one found is used.
                            for (int j = 0; j < this._Effects.Count; j++)
                            {
                                if (this._Effects[j].ActorID == effect.ActorID &&
                                    this._Effects[j].TargetID == effect.TargetID &&
                                    this._Effects[j].SkillID == effect.SkillID)
                                {
                                    // already exists
                                    found_index = j;
                                }
                            }
                            // A key not seen in the last pass is logged as AddBuff. A known key is
                            // logged again, as RemoveBuff then AddBuff, only when its timer rose
                            // by more than 1.9 over the previous value. Example: 5.0 then 7.0 (6.9
                            // < 7.0) counts as reapplied, while 5.0 then 6.8 logs nothing.
                            if (found_index == -1)
                            {
                                // NEW
                                this._config.LogOutput.LogMemoryBuffEvent(MessageType.AddBuff, server_time, effect.SkillID, effect.ActorName, effect.ActorID, effect.TargetName, effect.TargetID, effect.Timer, effect.Unknown1, effect.Target.MaxHP);
                            }
                            else if (this._Effects[found_index].Timer + 1.9 < effect.Timer)
                            {
                                // EXPIRED AND ASSIGNED
                                this._config.LogOutput.LogMemoryBuffEvent(MessageType.RemoveBuff, server_time, this._Effects[found_index].SkillID, this._Effects[found_index].ActorName, this._Effects[found_index].ActorID, this._Effects[found_index].TargetName, this._Effects[found_index].TargetID, this._Effects[found_index].Timer, this._Effects[found_index].Unknown1, this._Effects[found_index].Target.MaxHP);
                                this._config.LogOutput.LogMemoryBuffEvent(MessageType.AddBuff, server_time, effect.SkillID, effect.ActorName, effect.ActorID, effect.TargetName, effect.TargetID, effect.Timer, effect.Unknown1, effect.Target.MaxHP);
                            }
                        }

                        // log remove
                        for (int i = 0; i < this._Effects.Count; i++)
                        {
                            // A previous effect whose key is gone now is logged as RemoveBuff with
                            // its last values, including MaxHP from the Target object kept from
                            // that pass.
                            var effect = this._Effects[i];
                            int found_index = -1;
                            for (int j = 0; j < effects.Count; j++)
                            {
                                if (effects[j].ActorID == effect.ActorID &&
                                    effects[j].TargetID == effect.TargetID &&
                                    effects[j].SkillID == effect.SkillID)
                                {
                                    // already exists
                                    found_index = j;
                                }
                            }
                            if (found_index == -1) this._config.LogOutput.LogMemoryBuffEvent(MessageType.RemoveBuff, server_time, effect.SkillID, effect.ActorName, effect.ActorID, effect.TargetName, effect.TargetID, effect.Timer, effect.Unknown1, effect.Target.MaxHP);
                        }
                    }

                    // replace effects list
                    lock (this._CombatantsLock)
                    {
                        this._Effects = effects;
                    }

                    // Combatent flying text
                    if (this._config.LogAllMemoryData ||
                        this._config.DisableNetworkScan)
                    {
                        List<FlyingText> newflying;
                        // The two readers differ only in base offset, pointer width and field
                        // spacing, so the configured mode selects the layout that is walked.
                        if (this._config.ClientMode == FFXIVClientMode.FFXIV_64)
                            newflying = GetFlyingText64(this._Combatants);
                        else
                            newflying = GetFlyingText32(this._Combatants);

                        for (int i = 0; i < newflying.Count; i++)
                        {
                            int found_index = -1;
                            var flyingtext = newflying[i];
                            for (int j = 0; j < flying_text.Count; j++)
                            {
                                // An entry is identified by its target ID plus the low 32 bits of
                                // its entry address, so the same entry seen again on a later pass
                                // is not logged twice.
                                if (flyingtext.TargetID == flying_text[j].TargetID &&
                                    flyingtext.ID == flying_text[j].ID)
                                {
                                    // already exists
                                    found_index = j;
                                    break;
                                }
                            }
                            if (found_index == -1)
                            {
                                // Find target
                                Combatant target = null;
                                // The target is looked up in this pass's combatants to supply
                                // current and max HP; when it is not found, both are logged as 0.
                                for (int j = 0; j < combatants.Count; j++)
                                {
                                    if (combatants[j].ID == newflying[i].TargetID)
                                    {
                                        target = combatants[j];
                                        break;
                                    }
                                }

                                // new flyingtext
                                this._config.LogOutput.LogIncomingEvent(
                                    server_time,
                                    flyingtext.Type1, flyingtext.Type2,
                                    flyingtext.SkillID, "", flyingtext.TargetID, flyingtext.Amount, flyingtext.ComboAmount,
                                    flyingtext.unknown1, flyingtext.unknown2, flyingtext.unknown3, flyingtext.unknown4,
                                    target == null ? 0 : target.CurrentHP, target == null ? 0 : target.MaxHP);
                            }
                        }
                        // The kept list changes only while flying-text logging is on; when logging
                        // is turned back on, new entries are compared with the list from the last
                        // logged pass.
                        flying_text = newflying;
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends only the current pass; it is logged, any kept state
                    // changed earlier in that pass stays, and the loop goes on.
                    this._config.LogOutput.LogError("", ex);
                }
            }
        }

        /// <summary>
        /// Reads the whole pointer array in one call and builds a Combatant for each non-zero slot.
        /// Returns an empty list when the scanner is not initialized, when the MobArray pointer is
        /// zero, or when the read returns nothing.
        /// </summary>
        public List<Combatant> GetCombatantList()
        {
            List<Combatant> result = new List<Combatant>();
            if (!this.Initialized) return result;

            IntPtr BasePtr = FFXIVPointers.Instance.GetPointer(FFXIVPointers.PointerType.MobArray);
            if (BasePtr == IntPtr.Zero) return result;

            int PointerCount = 344;
            // 344 slots of pointer width: 2752 bytes in 64-bit mode and 1376 in 32-bit mode.
            int ExpectedLength = PointerCount * (this._config.ClientMode == FFXIVClientMode.FFXIV_64 ? 8 : 4);
            byte[] buffer = ReadMemory.Instance.ReadBytes(BasePtr, ExpectedLength);
            if (buffer == null || buffer.Length == 0) return result;

            for (int i = 0; i < PointerCount; i++)
            {
                IntPtr CombatantPtr;
                if (this._config.ClientMode == FFXIVClientMode.FFXIV_64)
                    CombatantPtr = new IntPtr(BitConverter.ToInt64(buffer, i * 8));
                else
                    CombatantPtr = new IntPtr(BitConverter.ToInt32(buffer, i * 4));

                // Empty slots are skipped without renumbering, so Order is the slot index plus
                // one; a combatant in slot 5 gets Order 6 even if slots 1 to 4 were empty.
                if (CombatantPtr == IntPtr.Zero) continue;
                Combatant newCombatant = this.GetCombatantByPtr(CombatantPtr);
                // When an ID appears twice, only the first (lowest) slot is kept; the check scans
                // the list built so far.
                if (newCombatant != null && !result.Any(x => x.ID == newCombatant.ID))
                {
                    newCombatant.Order = i + 1;
                    result.Add(newCombatant);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads one combatant's fields at fixed offsets from its base address. Returns null for a
        /// type byte other than 1 or 2, for an ID of 0 or 0xE0000000, and for an empty name, so
        /// GetCombatantList drops those entries.
        /// </summary>
        public Combatant GetCombatantByPtr(IntPtr CombatantPtr)
        {
            // Type
            byte type = ReadMemory.Instance.ReadByte(IntPtr.Add(CombatantPtr, 140));
            if (type != 1 && type != 2) //1=player; 2=monster(ignore other types)
                return null;

            Combatant newCharacter = new Combatant();
            newCharacter.Pointer = CombatantPtr;
            newCharacter.type = type;
            // ID
            newCharacter.ID = ReadMemory.Instance.ReadUInt32(IntPtr.Add(CombatantPtr, 116));
            if (newCharacter.ID == 0 || newCharacter.ID == 0xE0000000) return null; //pass NPCs for now

            // Name
            byte[] buffer = ReadMemory.Instance.ReadBytes(IntPtr.Add(CombatantPtr, 48), 64);
            if (buffer == null || buffer.Length == 0) return null;
            newCharacter.Name = Encoding.UTF8.GetString(buffer) ?? "";
            // The 64-byte buffer is decoded as UTF-8 and cut at the first NUL; a buffer that
            // starts with NUL gives null.
            if (newCharacter.Name.IndexOf('\0') > 0) newCharacter.Name = newCharacter.Name.Substring(0, newCharacter.Name.IndexOf('\0'));
            if (newCharacter.Name.IndexOf('\0') == 0) return null;
            if (newCharacter.Name.Length == 0) return null;

            // OwnerID
            newCharacter.OwnerID = ReadMemory.Instance.ReadUInt32(IntPtr.Add(CombatantPtr, 132));
            // This value is stored as 0, so both values log the same way.
            if (newCharacter.OwnerID == 0xE0000000) newCharacter.OwnerID = 0;

            // Position
            int offset = (this._config.ClientMode == FFXIVClientMode.FFXIV_64) ? 176 : 160;
            byte[] PositionBytes = ReadMemory.Instance.ReadBytes(IntPtr.Add(CombatantPtr, offset), 20);
            // Three floats from the start of a 20-byte block; the second is stored as PosZ and the
            // third as PosY.
            newCharacter.PosX = BitConverter.ToSingle(PositionBytes, 0);
            newCharacter.PosZ = BitConverter.ToSingle(PositionBytes, 4);
            newCharacter.PosY = BitConverter.ToSingle(PositionBytes, 8);

            // Job
            offset = (this._config.ClientMode == FFXIVClientMode.FFXIV_64) ? 5184 : 4504;
            byte[] JobBytes = ReadMemory.Instance.ReadBytes(IntPtr.Add(CombatantPtr, offset), 78);
            // Fields are filled only when all 78 bytes come back; otherwise job, level and the HP,
            // MP, TP, GP and CP values keep their defaults. Layout: byte 0 holds the job and byte
            // 1 the level, int32 pairs at 8, 12 and 16, 20, then int16 values from 24 to 32.
            if (JobBytes != null && JobBytes.Length == 78)
            {
                newCharacter.Job = JobBytes[0];
                newCharacter.Level = JobBytes[1];
                newCharacter.CurrentHP = BitConverter.ToInt32(JobBytes, 8);
                newCharacter.MaxHP = BitConverter.ToInt32(JobBytes, 12);
                newCharacter.CurrentMP = BitConverter.ToInt32(JobBytes, 16);
                newCharacter.MaxMP = BitConverter.ToInt32(JobBytes, 20);
                newCharacter.CurrentTP = BitConverter.ToInt16(JobBytes, 24);
                newCharacter.MaxTP = 1000;
                // TP is clamped to 0 through 1000: a read of 1200 becomes 1000, and -5 becomes 0.
                if (newCharacter.CurrentTP < 0) newCharacter.CurrentTP = 0;
                else if (newCharacter.CurrentTP > newCharacter.MaxTP) newCharacter.CurrentTP = newCharacter.MaxTP;
                newCharacter.CurrentGP = BitConverter.ToInt16(JobBytes, 26);
                newCharacter.MaxGP = BitConverter.ToInt16(JobBytes, 28);
                newCharacter.CurrentCP = BitConverter.ToInt16(JobBytes, 30);
                newCharacter.MaxCP = BitConverter.ToInt16(JobBytes, 32);
            }

            // Casting
            offset = (this._config.ClientMode == FFXIVClientMode.FFXIV_64) ? 6608 : 5632;
            // 64 bytes are read, so the floats at offsets 52 and 56 fall inside the buffer.
            byte[] castingBytes = ReadMemory.Instance.ReadBytes(IntPtr.Add(CombatantPtr, offset), 32 * 2);
            if (castingBytes != null && castingBytes.Length == 32 * 2)
            {
                // Casting only when both of the first two bytes equal 1.
                newCharacter.IsCasting = (castingBytes[0] == 1 && castingBytes[1] == 1);
                newCharacter.CastBuffID = BitConverter.ToInt32(castingBytes, 4);
                newCharacter.CastTargetID = BitConverter.ToUInt32(castingBytes, 16);
                newCharacter.CastDurationCurrent = BitConverter.ToSingle(castingBytes, 52);
                newCharacter.CastDurationMax = BitConverter.ToSingle(castingBytes, 56);
            }

            return newCharacter;
        }

        /// <summary>
        /// Reads each combatant's block of 30 slots in one 360-byte call and keeps slots with a
        /// non-zero SkillID. Slot i holds a uint16 at i*12, another uint16 at +2, a float timer at
        /// +4 and a uint32 source ID at +8; for slot 3 these start at bytes 36, 38, 40 and 44.
        /// </summary>
        public List<Effect> GetEffectList(List<Combatant> Combatants)
        {
            List<Effect> result = new List<Effect>(Combatants.Count);

            int offset = (this._config.ClientMode == FFXIVClientMode.FFXIV_64) ? 6224 : 5256;
            foreach (Combatant combatant in Combatants)
            {
                byte[] pBytes = ReadMemory.Instance.ReadBytes(IntPtr.Add(combatant.Pointer, offset), c_MaxEffectCount * 12);
                // A failed read skips only that combatant.
                if (pBytes == null || pBytes.Length == 0) continue;

                for (int i = 0; i < c_MaxEffectCount; i++)
                {
                    var effect = new Effect();
                    effect.Target = combatant;
                    effect.TargetID = effect.Target.ID;
                    effect.TargetName = effect.Target.Name;
                    // Format = [ID][Param][Duration][Source]
                    effect.SkillID = BitConverter.ToUInt16(pBytes, i * 12);
                    effect.Unknown1 = BitConverter.ToUInt16(pBytes, (i * 12) + 2);
                    effect.Timer = BitConverter.ToSingle(pBytes, (i * 12) + 4);
                    effect.ActorID = BitConverter.ToUInt32(pBytes, (i * 12) + 8);
                    if (effect.ActorID == 0xE0000000) effect.ActorID = 0;
                    // A non-zero source is named by searching the same combatant list, so a source
                    // outside it gets a null ActorName.
                    if (effect.ActorID > 0)
                    {
                        effect.ActorName = (from x in Combatants where x.ID == effect.ActorID select x.Name).FirstOrDefault();
                    }
                    // Slots with SkillID 0 are dropped, so the result holds at most 30 entries per
                    // combatant.
                    if (effect.SkillID > 0) result.Add(effect);
                }
            }
            return result;
        }

        /// <summary>
        /// For each combatant, walks a list of entry pointers whose base pointer is at offset 5220
        /// and whose count is the int32 right after it. From each entry it follows a fixed chain of
        /// three more pointers to a block of pointers, each of which points to one int32 value. A
        /// list with 256 or more entries, and any entry with a zero link, is skipped.
        /// </summary>
        public List<FlyingText> GetFlyingText32(List<Combatant> Combatants)
        {
            List<FlyingText> result = new List<FlyingText>();
            for( int i = 0; i < Combatants.Count; i++)
            {
                IntPtr BasePtr = ReadMemory.Instance.ReadPointer(IntPtr.Add(Combatants[i].Pointer, 5220));
                if (BasePtr == IntPtr.Zero) continue;

                // Count
                int entryCount = ReadMemory.Instance.ReadInt32(IntPtr.Add(Combatants[i].Pointer, 5220+4));
                // A negative count passes this check but makes the loop below run zero times.
                if (entryCount >= 256) continue;

                for (int k = 0; k < entryCount; k++)
                {
                    // Pointer
                    IntPtr Ptr = ReadMemory.Instance.ReadPointer(IntPtr.Add(BasePtr, k * 4));
                    if (Ptr == IntPtr.Zero) continue;

                    // Pointer2
                    IntPtr Ptr2 = ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr, 4));
                    if (Ptr2 == IntPtr.Zero) continue;

                    // Pointer3
                    IntPtr Ptr3 = ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr2, 0));
                    if (Ptr3 == IntPtr.Zero) continue;

                    // Value4
                    IntPtr Ptr4 = ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr3, 4));
                    if (Ptr4 == IntPtr.Zero) continue;

                    // Value
                    int unknown1 = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 0)));
                    int type1 = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 4)));
                    int type2 = ReadMemory.Instance.ReadInt32(IntPtr.Add(Ptr, 0));
                    int unknown2 = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 8)));
                    int skillId = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 12)));
                    int amount = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 16)));
                    int amount2 = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 20)));
                    int unknown3 = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 24)));
                    int unknown4 = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 28)));

                    // Only entries with both type values 0, or with type2 12, type1 5 and skill ID
                    // 0, are returned.
                    if((type1 == 0 && type2 == 0) || (type2 == 12 && type1== 5 && skillId == 0))
                    {
                        FlyingText flyingtext = new FlyingText();
                        flyingtext.TargetID = Combatants[i].ID;
                        flyingtext.Target = Combatants[i];
                        // The entry's address, cut to its low 32 bits, serves as the ID that Run
                        // uses to match entries across passes.
                        flyingtext.ID = (UInt32)Ptr.ToInt64();
                        flyingtext.Amount = amount;
                        flyingtext.ComboAmount = amount2;
                        flyingtext.Type1 = type1;
                        flyingtext.Type2 = type2;
                        flyingtext.SkillID = skillId;
                        flyingtext.unknown1 = unknown1;
                        flyingtext.unknown2 = unknown2;
                        flyingtext.unknown3 = unknown3;
                        flyingtext.unknown4 = unknown4;
                        result.Add(flyingtext);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same walk as GetFlyingText32 with the 64-bit layout: the base pointer is at 6152 and the
        /// count 8 bytes later, and every pointer slot and value pointer is 8 bytes apart instead
        /// of 4. For example, the skill ID pointer is at Ptr4+24 rather than +12.
        /// </summary>
        public List<FlyingText> GetFlyingText64(List<Combatant> Combatants)
        {
            List<FlyingText> result = new List<FlyingText>();
            for( int i = 0; i < Combatants.Count; i++)
            {
                IntPtr BasePtr = ReadMemory.Instance.ReadPointer(IntPtr.Add(Combatants[i].Pointer, 6152));
                if (BasePtr == IntPtr.Zero) continue;

                // Count
                int entryCount = ReadMemory.Instance.ReadInt32(IntPtr.Add(Combatants[i].Pointer, 6152+8));
                if (entryCount >= 256) continue;

                for (int k = 0; k < entryCount; k++)
                {
                    // Pointer
                    IntPtr Ptr = ReadMemory.Instance.ReadPointer(IntPtr.Add(BasePtr, k * 8));
                    if (Ptr == IntPtr.Zero) continue;

                    // Pointer2
                    IntPtr Ptr2 = ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr, 8));
                    if (Ptr2 == IntPtr.Zero) continue;

                    // Pointer3
                    IntPtr Ptr3 = ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr2, 0));
                    if (Ptr3 == IntPtr.Zero) continue;

                    // Value4
                    IntPtr Ptr4 = ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr3, 8));
                    if (Ptr4 == IntPtr.Zero) continue;

                    int unknown1 = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 0)));
                    int type1 = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 8)));
                    int type2 = ReadMemory.Instance.ReadInt32(IntPtr.Add(Ptr, 0));
                    int unknown2 = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 16)));
                    int skillId = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 24)));
                    int amount = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 32)));
                    int amount2 = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 40)));
                    int unknown3 = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 48)));
                    int unknown4 = ReadMemory.Instance.ReadInt32(ReadMemory.Instance.ReadPointer(IntPtr.Add(Ptr4, 56)));

                    if ((type1 == 0 && type2 == 0) || (type2 == 12 && type1 == 5 && skillId == 0))
                    {
                        FlyingText flyingtext = new FlyingText();
                        flyingtext.TargetID = Combatants[i].ID;
                        flyingtext.Target = Combatants[i];
                        flyingtext.ID = (UInt32)Ptr.ToInt64();
                        flyingtext.Amount = amount;
                        flyingtext.ComboAmount = amount2;
                        flyingtext.Type1 = type1;
                        flyingtext.Type2 = type2;
                        flyingtext.SkillID = skillId;
                        flyingtext.unknown1 = unknown1;
                        flyingtext.unknown2 = unknown2;
                        flyingtext.unknown3 = unknown3;
                        flyingtext.unknown4 = unknown4;
                        result.Add(flyingtext);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Current server time
        /// </summary>
        /// <returns>Local time, or DateTime.MinValue when unavailable</returns>
        public DateTime GetServerTime()
        {
            DateTime fallback = DateTime.MinValue;

            IntPtr BaseAddress = FFXIVPointers.Instance.GetPointer(FFXIVPointers.PointerType.ServerTime);
            if (BaseAddress == IntPtr.Zero)
            {
                return fallback;
            }

            // The seconds value is 1676 bytes past the ServerTime pointer in 64-bit mode and 1332
            // in 32-bit mode; the milliseconds value is the int32 four bytes after it.
            int offset = (this._config.ClientMode == FFXIVClientMode.FFXIV_64) ? (376 + 1300) : (376 + 956);

            int unixTimestamp = ReadMemory.Instance.ReadInt32(IntPtr.Add(BaseAddress, offset));
            // A zero timestamp, or one at or above Memory.MaxDate, yields DateTime.MinValue, and
            // callers log that value as the event time.
            if (unixTimestamp >= Memory.MaxDate || unixTimestamp == 0)
            {
                return fallback;
            }

            int StampCount = ReadMemory.Instance.ReadInt32(IntPtr.Add(BaseAddress, offset+4));
            // Example: a timestamp of 100 and a count of 250 give Memory.Date1970 plus 100.25
            // seconds, which is then converted with ToLocalTime.
            DateTime result = Memory.Date1970.AddSeconds(unixTimestamp);
            result = result.AddMilliseconds(StampCount);

            return result.ToLocalTime();
        }

        /// <summary>
        /// Returns 0 when the pointer is zero or the value is above 4095; negative values are
        /// passed through, and Run ignores them along with 0.
        /// </summary>
        public int GetCurrentZoneId()
        {
            int ZoneId = 0;
            IntPtr ZoneIdPtr = FFXIVPointers.Instance.GetPointer(FFXIVPointers.PointerType.ZoneID);
            if (ZoneIdPtr == IntPtr.Zero) return 0;
            ZoneId = ReadMemory.Instance.ReadInt32(ZoneIdPtr);
            if (ZoneId > 4095) return 0;
            return ZoneId;
        }

        /// <summary>
        /// Returns the member IDs and, through partyCount, the count byte read from memory. The
        /// list is never empty: when nothing is read, it holds _CurrentPlayerID and the count is 1.
        /// </summary>
        public List<uint> GetCurrentPartyList(out int partyCount)
        {

            List<uint> result = new List<uint>();
            partyCount = 0;
            IntPtr Ptr = FFXIVPointers.Instance.GetPointer(FFXIVPointers.PointerType.PartyList);
            if (Ptr == IntPtr.Zero) return result;

            int prefixLength;

            if (this._config.ClientMode == FFXIVClientMode.FFXIV_64)
            {
                prefixLength = 544;
            }
            else
            {
                prefixLength = 528;
            }

            // 24 records plus a 32-byte tail: 544*24+32 = 13088 bytes in 64-bit mode and 528*24+32
            // = 12704 in 32-bit mode.
            byte[] PartyList = ReadMemory.Instance.ReadBytes(Ptr, prefixLength * 24 + 32);

            // The count byte is at prefixLength*24+28 (13084 in 64-bit mode); a zero byte at
            // prefixLength*24+20 forces the count to 0.
            partyCount = PartyList[prefixLength * 24 + 28];

            if (PartyList[prefixLength * 24 + 20] == 0)
            {
                partyCount = 0;
            }

            if (partyCount > 24) partyCount = 24;

            // All 24 slots are scanned whatever the count. Slot i's ID is at i*prefixLength+32, so
            // slot 2 in 64-bit mode is at 1120; zero, 0xE0000000 and repeated IDs are skipped.
            for (int i = 0; i < 24; i++)
            {
                uint CombatantID = BitConverter.ToUInt32(PartyList, i * prefixLength + 32);
                if (CombatantID > 0 && CombatantID != 0xE0000000 && !result.Contains(CombatantID))
                    result.Add(CombatantID);
            }
            // A count of 0 discards any IDs found, and the fallback below then supplies the
            // current player.
            if (partyCount == 0) result.Clear();
            if (result.Count == 0)
            {
                result.Add(this._CurrentPlayerID);
                partyCount = 1;
            }

            return result;
        }

        /// <summary>
        /// Reads a 512-byte block at the Player pointer: the job byte at 102, six int32 values from
        /// 288 to 308, and further int32 values from 364 to 468. A zero pointer returns a Player
        /// with default fields, which is compared like any other.
        /// </summary>
        public Player GetPlayerData()
        {
            Player Player = new Player();
            IntPtr PlayerPtr = FFXIVPointers.Instance.GetPointer(FFXIVPointers.PointerType.Player);
            if (PlayerPtr == IntPtr.Zero) return Player;
            byte[] PlayerBytes = ReadMemory.Instance.ReadBytes(PlayerPtr, 512);
            Player.JobID = PlayerBytes[102];
            Player.Str = BitConverter.ToInt32(PlayerBytes, 288);
            Player.Dex = BitConverter.ToInt32(PlayerBytes, 288 + 4);
            Player.Vit = BitConverter.ToInt32(PlayerBytes, 288 + 8);
            Player.Intel = BitConverter.ToInt32(PlayerBytes, 288 + 12);
            Player.Mnd = BitConverter.ToInt32(PlayerBytes, 288 + 16);
            Player.Pie = BitConverter.ToInt32(PlayerBytes, 288 + 20);
            Player.Attack = BitConverter.ToInt32(PlayerBytes, 364);
            Player.Accuracy = BitConverter.ToInt32(PlayerBytes, 372);
            Player.Crit = BitConverter.ToInt32(PlayerBytes, 392);
            Player.AttackMagicPotency = BitConverter.ToInt32(PlayerBytes, 416);
            Player.HealMagicPotency = BitConverter.ToInt32(PlayerBytes, 416 + 4);
            Player.Det = BitConverter.ToInt32(PlayerBytes, 460);
            Player.SkillSpeed = BitConverter.ToInt32(PlayerBytes, 464);
            Player.SpellSpeed = BitConverter.ToInt32(PlayerBytes, 468);
            return Player;
        }

        /// <summary>
        /// A null previous value counts as changed, so the first read after a reset is always
        /// logged; a null new value never is.
        /// </summary>
        public bool HasPlayerStatsChanged(Player oldPlayer, Player newPlayer)
        {
            if (oldPlayer == null) return true;
            if (newPlayer == null) return false;
            return oldPlayer.JobID != newPlayer.JobID ||
                oldPlayer.Str != newPlayer.Str ||
                oldPlayer.Dex != newPlayer.Dex ||
                oldPlayer.Vit != newPlayer.Vit ||
                oldPlayer.Intel != newPlayer.Intel ||
                oldPlayer.Mnd != newPlayer.Mnd ||
                oldPlayer.Pie != newPlayer.Pie ||
                oldPlayer.Attack != newPlayer.Attack ||
                oldPlayer.Accuracy != newPlayer.Accuracy ||
                oldPlayer.Crit != newPlayer.Crit ||
                oldPlayer.AttackMagicPotency != newPlayer.AttackMagicPotency ||
                oldPlayer.HealMagicPotency != newPlayer.HealMagicPotency ||
                oldPlayer.Det != newPlayer.Det ||
                oldPlayer.SkillSpeed != newPlayer.SkillSpeed ||
                oldPlayer.SpellSpeed != newPlayer.SpellSpeed ||
                oldPlayer.WeaponDmg != newPlayer.WeaponDmg;
        }

        #endregion
    }
}
