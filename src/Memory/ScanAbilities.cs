/*
 * Polls game process memory on a high-priority background loop, turns per-combatant memory slots
 * into incoming and outgoing ability records, and logs each record that was not already present in
 * the previous poll. Run waits for the main form, then loops until Abort: it pauses according to
 * the configured delay mode, checks the process, reads the server time, and builds both lists from
 * the shared combatant list while holding its lock. Each new list is compared against the list
 * kept from the previous iteration, and only unmatched entries go to LogOutput. Run throws unless
 * Initialize ran with a MemoryScanSettings config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace FFXIV_ACT_Plugin.Memory
{
    public class ScanAbilities : SubsystemBase
    {
        // numbers of slots in the "incoming damage" memory
        // should be 30 currently, but if the game is updatet the number could have changed
        private const Int32 c_MaxIncomingDamageCount = 30;


        /// <summary>
        /// Created in Initialize with a null parameter and torn down in Uninitialize.
        /// </summary>
        private ThreadHelper _thread;
        private MemoryScanSettings _config;
        
        #region Subsystem Implementation
        /// <summary>
        /// Calling it again on an initialized instance first tears everything down, so repeated
        /// calls replace the thread helper instead of adding a second one.
        /// </summary>
        internal override void Initialize(FFXIV_ACT_Plugin plugin, object config)
        {
            // allow multiple calls to Initialize() - passively fail
            if (this.Initialized)
            {
                this.Uninitialize();
            }

            base.Initialize(plugin, config);
            // The "as" cast leaves _config null for any other config type, which makes Run throw.
            this._config = config as MemoryScanSettings;

            this._thread = new ThreadHelper();
            this._thread.Initialize(this, null);
        }

        internal override void Uninitialize()
        {
            this._thread.Uninitialize();
            base.Uninitialize();
        }

        internal override void Run()
        {
            if (!this.Initialized || this._config == null)
            {
                throw new ApplicationException("ScanAbilities is not initialized.");
            }
            // Polls every 100 ms until the ACT main form is visible, so no scanning happens before
            // the UI exists.
            while (!ACTWrapper.IsMainFormVisible()) { Thread.Sleep(100); }

            // Previous-scan lists start empty, so every entry found on the first successful scan
            // counts as new and is logged.
            List<IncomingAbility> LastIncomingAbilities = new List<IncomingAbility>();
            List<OutgoingAbility> LastOutgoingAbilities = new List<OutgoingAbility>();

            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            int loopcount = 0;
            DateTime TimerCurrent = DateTime.Now;

            while (!this.Abort)
            {
                loopcount++;
                
                #region delay customization
                switch (this._config.DelayMode)
                {
            
                    #region delaymode: lowest
                    case DelayMode.SlowSleep:
                        Thread.Sleep(15);                
                        break;
                    #endregion
            
                    #region delaymode: low (using Thread.SpinWait())
                    case DelayMode.Spinlock:
                        // new TimeSpan(100) is 100 ticks, which is 10 microseconds. Because the
                        // condition is always false, SpinUntil simply spins for that whole
                        // timeout.
                        SpinWait.SpinUntil(() => false, new TimeSpan(100));
                        break;
                    #endregion
            
                    #region delaymode: high (using Stopwatch)
                    default:
                        MicroTimer.Instance.MicroSleepSimple(100);
                        break;
                    #endregion

                }
                #endregion


                try
                {
                    // With no valid process, the loop resets its counter and retries after 100 ms
                    // without touching the previous-scan lists.
                    if (!ReadMemory.Instance.ValidateProcessMember()) 
                    { loopcount = 0; Thread.Sleep(100); continue; }
                    
                    DateTime ffxivTime = this.GetServerTime();
                    
                    #region performancelog
                    // A timing line is written every 100,000 iterations in Spinlock mode and every
                    // 50,000 in the other modes. It carries the elapsed milliseconds since the
                    // last one and the current combatant count.
                    if (loopcount % (this._config.DelayMode == DelayMode.Spinlock ? 500 * 200 : 500 * 100) == 0)
                    {
                        TimeSpan ts = DateTime.Now.Subtract(TimerCurrent);

                        int combatantCount = 0;
                        // The combatant list is shared with ScanCombatants, so even the count is
                        // read under its lock.
                        lock (this._config.ScanCombatants.CombatantsLock) { combatantCount = this._config.ScanCombatants.Combatants.Count; }

                        this._config.LogOutput.LogTimer(ffxivTime, ts.TotalMilliseconds, combatantCount);

                        loopcount = 0;
                        TimerCurrent = DateTime.Now;
                    }
                    #endregion



                    List<IncomingAbility> CurrentIncomingAbilities = null;
                    List<OutgoingAbility> CurrentOutgoingAbilities = null;
                    int count = 0;
                    // Both lists are built under one lock hold so they see the same combatant set.
                    // The Combatant objects they reference are still used after the lock is
                    // released.
                    lock (this._config.ScanCombatants.CombatantsLock)
                    {
                        count = this._config.ScanCombatants.Combatants.Count;
                        CurrentIncomingAbilities = GetIncomingAbilities(this._config.ScanCombatants.Combatants);
                        CurrentOutgoingAbilities = GetOutgoingAbilities(this._config.ScanCombatants.Combatants);
                    }

                    // With no combatants, the previous-scan lists are kept. Entries that reappear
                    // later unchanged are then still treated as already logged.
                    if (count == 0)
                    {
                        loopcount = 1;                        
                        Thread.Sleep(100);
                        continue;
                    }

                    #region incoming damage events
                    for (int i = 0; i < CurrentIncomingAbilities.Count; i++)
                    {
                        int battleindex = -1;
                        IncomingAbility current = CurrentIncomingAbilities[i];

                        // An ability counts as new only if the previous scan had no entry with the
                        // same actor, skill, damage and sequence id. The same hit seen in
                        // consecutive scans is therefore logged once.
                        for (int n = 0; n < LastIncomingAbilities.Count; n++)
                        {
                            // A match anywhere in the previous list marks the entry as seen. Two
                            // identical entries within one scan are both logged if neither was in
                            // the previous scan.
                            if (current.actorid == LastIncomingAbilities[n].actorid &&
                                current.skillid == LastIncomingAbilities[n].skillid &&
                                current.damage == LastIncomingAbilities[n].damage &&
                                current.sequenceid == LastIncomingAbilities[n].sequenceid)
                            {
                                battleindex = n;
                                break;
                            }
                        }
                        if (battleindex == -1)
                        {
                            // For a new entry with a target, the target's HP is reread from memory
                            // just before logging, so the logged HP is taken at detection time.
                            // Without a target, -1 is logged for both HP values.
                            if (current.Target != null)
                            {
                                ReadCombatantHP(current.Target);
                                this._config.LogOutput.LogIncomingAbilityEvent(ffxivTime, current.actorname, current.targetname, current.data, 
                                    current.Target.CurrentHP, current.Target.MaxHP);
                            }
                            else
                            {
                                this._config.LogOutput.LogIncomingAbilityEvent(ffxivTime, current.actorname, current.targetname, current.data, 
                                    -1, -1);
                            }
                        }
                    }
                    #endregion

                    #region outgoing damage events 
                    for (int i = 0; i < CurrentOutgoingAbilities.Count; i++)
                    {
                        int battleindex = -1;
                        OutgoingAbility current = CurrentOutgoingAbilities[i];

                        for (int n = 0; n < LastOutgoingAbilities.Count; n++)
                        {
                            // Outgoing entries are matched on actor, target, skill and sequence id.
                            if (current.ActorID == LastOutgoingAbilities[n].ActorID &&
                                current.TargetID == LastOutgoingAbilities[n].TargetID &&
                                current.SkillID == LastOutgoingAbilities[n].SkillID &&
                                current.sequenceid == LastOutgoingAbilities[n].sequenceid)
                            {
                                battleindex = n;
                                break;
                            }
                        }
                        if (battleindex == -1)
                        {
                            // The final argument is always null here.
                            this._config.LogOutput.LogOutgoingEvent(ffxivTime, current.SkillID,
                                current.ActorID, current.TargetID, null);
                        }
                    }
                    #endregion

                    // These lines only run when the whole iteration succeeded. After an exception,
                    // the next scan compares against the older lists.
                    LastIncomingAbilities = CurrentIncomingAbilities;
                    LastOutgoingAbilities = CurrentOutgoingAbilities;
                }
                catch (Exception ex)
                {
                    // The exception is logged and the loop keeps running, so a failed read ends
                    // only the current iteration.
                    this._config.LogOutput.LogError("", ex);
                }

            }
        }
        #endregion
        /// <summary>
        /// For each combatant, reads 30 slots of 100 bytes starting at a client-mode-dependent
        /// offset. Each slot is rearranged into its own 100-byte array, its fields are parsed, and
        /// only slots with a nonzero actor id and skill id are kept.
        /// </summary>
        public List<IncomingAbility> GetIncomingAbilities(List<Combatant> Combatants)
        {

            List<IncomingAbility> results = new List<IncomingAbility>();

            int Offset = this._config.ClientMode == FFXIVClientMode.FFXIV_64 ? 6832 : 5856;

            for (int i = 0; i < Combatants.Count; i++)
            {

                IntPtr address = IntPtr.Add(Combatants[i].Pointer, Offset);
                // All slots are read in one call, 100 bytes each.
                byte[] buffer = ReadMemory.Instance.ReadBytes(address, c_MaxIncomingDamageCount * 100);

                // A failed or empty read skips that combatant only.
                if (buffer == null || buffer.Length == 0) { continue; }

                for (int z = 0; z < c_MaxIncomingDamageCount; z++)
                {
                    IncomingAbility incAction = new IncomingAbility();
                    incAction.data = new byte[100];
                    // Bytes 0–23 of the slot are copied unchanged.
                    Array.Copy(buffer, z * 100, incAction.data, 0, 24);
                    // Each 4-byte group has its two 16-bit halves exchanged, so [a,b,c,d] becomes
                    // [c,d,a,b]. Slot bytes 68–99 fill data 24–55, and slot bytes 36–67 fill data
                    // 64–95. For k=0, data[24..27] = slot[70], slot[71], slot[68], slot[69].
                    for (int k = 0; k < 8; k++) //swap big-endian?
                    {
                        incAction.data[24 + k * 4 + 0] = buffer[z * 100 + 68 + k * 4 + 2];
                        incAction.data[24 + k * 4 + 1] = buffer[z * 100 + 68 + k * 4 + 3];
                        incAction.data[24 + k * 4 + 2] = buffer[z * 100 + 68 + k * 4 + 0];
                        incAction.data[24 + k * 4 + 3] = buffer[z * 100 + 68 + k * 4 + 1];
                        incAction.data[64 + k * 4 + 0] = buffer[z * 100 + 36 + k * 4 + 2];
                        incAction.data[64 + k * 4 + 1] = buffer[z * 100 + 36 + k * 4 + 3];
                        incAction.data[64 + k * 4 + 2] = buffer[z * 100 + 36 + k * 4 + 0];
                        incAction.data[64 + k * 4 + 3] = buffer[z * 100 + 36 + k * 4 + 1];
                    }
                    // Together with the loop, these copies fill all 100 bytes: slot 24–31 goes to
                    // data 56–63, and slot 32–35 goes to data 96–99.
                    Array.Copy(buffer, z * 100 + 24, incAction.data, 56, 4);
                    Array.Copy(buffer, z * 100 + 28, incAction.data, 60, 4);
                    Array.Copy(buffer, z * 100 + 32, incAction.data, 96, 4);

                    incAction.Target = Combatants[i];
                    incAction.targetid = incAction.Target.ID;
                    incAction.targetname = incAction.Target.Name;
                    // Code, sequence id, skill id and actor id come from the unchanged first 24
                    // bytes. Damage at data offset 70 comes from slot bytes 40–41 after the
                    // half-swap (k=1).
                    incAction.code1 = BitConverter.ToInt32(incAction.data, 0);
                    incAction.sequenceid = BitConverter.ToInt32(incAction.data, 4);
                    incAction.skillid = BitConverter.ToInt32(incAction.data, 12);
                    incAction.actorid = BitConverter.ToUInt32(incAction.data, 20);
                    incAction.damage = BitConverter.ToInt16(incAction.data, 70);
                    // Zero actor or skill marks an unused slot, and such slots are dropped.
                    if (incAction.actorid != 0 && incAction.skillid != 0)
                    {
                        // The actor is looked up by id only within the same combatant list. If no
                        // combatant matches, Actor and actorname stay at their defaults.
                        incAction.Actor = Combatants.Where(x => (x.ID == incAction.actorid)).FirstOrDefault();
                        if (incAction.Actor != null) { incAction.actorname = incAction.Actor.Name; }
                        results.Add(incAction);
                    }

                }
            }
            return results;
        }


        /// <summary>
        /// Produces at most one record per combatant, read from a 264-byte block. The combatant
        /// itself is the actor, skill id is at offset 0, sequence id at 8, and the target id is at
        /// 12 or 16 depending on client mode.
        /// </summary>
        public List<OutgoingAbility> GetOutgoingAbilities(List<Combatant> Combatants)
        {

            List<OutgoingAbility> results = new List<OutgoingAbility>();

            int Offset = this._config.ClientMode == FFXIVClientMode.FFXIV_64 ? 6612 : 5684;

            for (int i = 0; i < Combatants.Count; i++)
            {

                IntPtr address = IntPtr.Add(Combatants[i].Pointer, Offset);
                byte[] buffer = ReadMemory.Instance.ReadBytes(address, 264);

                // A failed read, or one shorter than 12 bytes, skips the combatant.
                if (buffer == null || buffer.Length < 12) { continue; }

                OutgoingAbility outgoingEvent = new OutgoingAbility();
                outgoingEvent.ActorID = Combatants[i].ID;
                outgoingEvent.SkillID = BitConverter.ToInt32(buffer, 0);
                if (this._config.ClientMode == FFXIVClientMode.FFXIV_64)
                {
                    outgoingEvent.TargetID = BitConverter.ToUInt32(buffer, 12);
                }
                else
                {
                    outgoingEvent.TargetID = BitConverter.ToUInt32(buffer, 16);
                }
                outgoingEvent.sequenceid = BitConverter.ToInt32(buffer, 8);

                // Only records with a positive skill id and a target id that is neither 0 nor
                // 0xE0000000 are kept.
                if (outgoingEvent.SkillID > 0 && outgoingEvent.TargetID != 0 && outgoingEvent.TargetID != 0xE0000000)
                {
                    results.Add(outgoingEvent);
                }

            }
            return results;
        }



        /// <summary>
        /// Returns DateTime.MinValue when the pointer is missing, or when the seconds value is 0 or
        /// at least Memory.MaxDate. Run still logs with whatever value comes back.
        /// </summary>
        public DateTime GetServerTime()
        {
            DateTime result = DateTime.MinValue;

            IntPtr address = FFXIVPointers.Instance.GetPointer(FFXIVPointers.PointerType.ServerTime);
            if (address == IntPtr.Zero)
            {
                return result;
            }

            int offsetAdjust = this._config.ClientMode == FFXIVClientMode.FFXIV_64 ? 1676 : 1332;

            Int32 seconds = ReadMemory.Instance.ReadInt32(IntPtr.Add(address, offsetAdjust));
            if (seconds >= Memory.MaxDate || seconds == 0)
            {
                return result;
            }

            Int32 milliseconds = ReadMemory.Instance.ReadInt32(IntPtr.Add(address, offsetAdjust + 4));
            // Seconds and then milliseconds are added to Memory.Date1970, and the sum is converted
            // to local time. For example, seconds=3600 and milliseconds=250 give Date1970 plus 1 h
            // 0.25 s, before the local-time conversion.
            return Memory.Date1970.AddSeconds(seconds).AddMilliseconds(milliseconds).ToLocalTime();
        }


        /// <summary>
        /// Reads 8 bytes, 8 past the client-mode base offset: current HP is the first Int32 and max
        /// HP the second. On a null read the combatant's HP values are left unchanged.
        /// </summary>
        public void ReadCombatantHP(Combatant c)
        {
            int baseOffset = this._config.ClientMode == FFXIVClientMode.FFXIV_64 ? 5184 : 4504;
            byte[] data = ReadMemory.Instance.ReadBytes(IntPtr.Add(c.Pointer, baseOffset + 8), 8);
            if (data == null) { return; }
            c.CurrentHP = BitConverter.ToInt32(data, 0);
            c.MaxHP = BitConverter.ToInt32(data, 4);
        }
    }
}
