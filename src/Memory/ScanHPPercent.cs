/*
 * Runs a polling loop that compares each combatant's HP percentage with the previous poll and
 * feeds synthetic "HP at N%" lines into the combat tracker's raw log parser. Initialize creates a
 * ThreadHelper and passes it this subsystem and the config. ParameterizedRun holds the loop: it
 * waits for the main form, then reads the server time and combatant list from the supplied scan
 * settings every 100 ms. The previous poll's list lives only in a local, so the baseline starts
 * empty each time the loop starts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Advanced_Combat_Tracker;

namespace FFXIV_ACT_Plugin.Memory
{
    class ScanHPPercent : SubsystemBase
    {
        ThreadHelper _thread;

        internal override void Initialize(FFXIV_ACT_Plugin plugin, object config)
        {
            // Calling Initialize again first tears down the current worker before a new one
            // replaces it.
            if (Initialized)
            {
                this.Uninitialize();
            }

            base.Initialize(plugin, config);
            this._thread = new ThreadHelper();
            this._thread.Initialize(this, config);
        }

        internal override void Uninitialize()
        {
            // The guard avoids touching _thread before Initialize has created it.
            if (this.Initialized)
            {
                this._thread.Uninitialize();
            }

            base.Uninitialize();
        }

        internal override void ParameterizedRun(object parameter)
        {
            // The `as` cast turns a parameter of the wrong type into null, which the check below
            // rejects.
            MemoryScanSettings config = parameter as MemoryScanSettings;

            if (!this.Initialized)
            {
                throw new ApplicationException("ScanHPPercentFactory is not initialized.");
            }

            if (config == null)
            {
                throw new ApplicationException("ScanHPPercentFactory config is null.");
            }

            while (!ACTWrapper.IsMainFormVisible())
            {
                Thread.Sleep(100);
            }

            List<Combatant> previousList = new List<Combatant>();
 
            while (!Abort)
            {
                try
                {
                    // While the process is not valid, the loop retries without replacing the
                    // previous baseline.
                    if (!ReadMemory.Instance.ValidateProcessMember())
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    DateTime serverTime = config.ScanCombatants.GetServerTime();
                    List<Combatant> combatants = config.ScanCombatants.GetCombatantList();

                    // Create dummy HPP change messages.
                    for (var i = 0; i < combatants.Count; ++i)
                    {
                        Combatant combatant = combatants[i];
                        Combatant previousEntity = null;
                    
                        // Check if new id exists.
                        for (var j = 0; j < previousList.Count; ++j)
                        {
                            // Combatants are matched across polls by ID only, with a linear search
                            // through the previous list.
                            if (previousList[j].ID == combatant.ID)
                            {
                                previousEntity = previousList[j];
                                break;
                            }
                        }

                        // This skip avoids dividing by zero, but the combatant still enters the
                        // next baseline.
                        if (combatant.MaxHP <= 0)
                        {
                            continue;
                        }

                        // Convert.ToInt32 rounds to the nearest integer, with ties going to even;
                        // 4567 of 10000 HP gives 45.67, which becomes 46.
                        int newHPPercent = Convert.ToInt32((100.0 * combatant.CurrentHP) / combatant.MaxHP);

                        // A combatant absent from the previous poll has no baseline, so its first
                        // sighting emits nothing.
                        if (previousEntity != null && previousEntity.MaxHP > 0)
                        {
                            int oldHPPercent = Convert.ToInt32((100.0 * previousEntity.CurrentHP) / previousEntity.MaxHP);

                            // A fall emits one line per whole percent: from 50% to 47% it emits
                            // 49, 48 and 47. A fall to 0 or below stops at 0.
                            if (oldHPPercent > newHPPercent)
                            {
                                // Multiple messages may be required if new HP is far lower than the current HP.
                                for (; oldHPPercent - 1 >= (newHPPercent <= 0 ? 0 : newHPPercent); --oldHPPercent)
                                {
                                    // Each line is the two-digit message type code, a round-trip
                                    // ISO 8601 timestamp and the text, joined by "|".
                                    string line = ((int)MessageType.CombatantHP).ToString().PadLeft(2, '0')
                                        + "|" + serverTime.ToString("O") + "|" + combatant.Name + " HP at " + 
                                        (oldHPPercent - 1).ToString() + "%.";
                                    ACTWrapper.ParseRawLogLine(false, serverTime, line);
                                }
                            }
                            else if ((oldHPPercent != newHPPercent) && (newHPPercent > 0))
                            {
                                string line = ((int)MessageType.CombatantHP).ToString().PadLeft(2, '0')
                                    + "|" + serverTime.ToString("O") + "|" + combatant.Name + " HP at " + 
                                    (newHPPercent).ToString() + "%.";
                                ACTWrapper.ParseRawLogLine(false, serverTime, line);
                            }
                       }
                    }
                    
                    // The whole current list becomes the baseline, including combatants that were
                    // skipped above.
                    previousList = combatants;
                    Thread.Sleep(100);
                }
                catch (Exception exception)
                {
                    // Errors are logged and the loop retries after 100 ms, keeping the last
                    // successful baseline.
                    this._plugin.LogProblematicCombatLog("Error while scanning HP: " + exception.Message);
                    Thread.Sleep(100);
                }
            }
        }
    }
}
