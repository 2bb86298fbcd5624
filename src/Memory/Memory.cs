/*
 * Starts and stops the memory-reading subsystems described by a MemoryScanSettings object.
 * Initialize readies ReadMemory, then, outside test mode, creates each subsystem, stores it on the
 * settings object and initializes it, with the flags deciding which ones exist. Uninitialize tears
 * down whatever is present and clears those references. A settings change reruns Initialize, which
 * first tears down the previous set.
 */
using System;

namespace FFXIV_ACT_Plugin.Memory {
	public class Memory
	{
		internal void Initialize(FFXIV_ACT_Plugin plugin, MemoryScanSettings config)
		{
			// Re-entry tears down the subsystems held by the previous _config, because _config is
			// replaced only after this call.
			if (this._Initialized)
			{
				this.Uninitialize();
			}

			this._config = config;
			this._plugin = plugin;
			ReadMemory.Instance.Initialize(this._plugin, config);
			if (!config.IsInTestMode)
			{
				this._config.LogOutput = new LogOutput();
				this._config.LogOutput.Initialize(this._plugin, this._config);

				this._config.ScanCombatants = new ScanCombatants();
				this._config.ScanCombatants.Initialize(this._plugin, config);

				// ScanAbilities is made when all memory data is logged or network scanning is off,
				// and ScanPackets only when network scanning is on, so with DisableNetworkScan
				// set, ScanAbilities exists and ScanPackets does not.
				if (this._config.LogAllMemoryData || this._config.DisableNetworkScan)
				{
					this._config.ScanAbilities = new ScanAbilities();
					this._config.ScanAbilities.Initialize(this._plugin, config);
				}

				this._config.ScanLogBuffer = new ScanLogBuffer();
				this._config.ScanLogBuffer.Initialize(this._plugin, config);

				if (!this._config.DisableNetworkScan)
				{
					this._config.ScanPackets = new ScanPackets();
					this._config.ScanPackets.Initialize(this._plugin, config);
				}

				if (this._config.EnableScanHPPercent)
				{
					this._config.ScanHPPercent = new ScanHPPercent();
					this._config.ScanHPPercent.Initialize(this._plugin, config);
				}

			}

			this._Initialized = true;
		}

		internal void Uninitialize()
		{
			if (!this._Initialized)
			{
				return;
			}

			// The null checks are needed because the optional subsystems may never have been
			// created; LogOutput, made first, is stopped last.
			if (this._config.ScanHPPercent != null)
			{
				this._config.ScanHPPercent.Uninitialize();
			}

			if (this._config.ScanAbilities != null)
			{
				this._config.ScanAbilities.Uninitialize();
			}

			if (this._config.ScanLogBuffer != null)
			{
				this._config.ScanLogBuffer.Uninitialize();
			}

			if (this._config.ScanPackets != null)
			{
				this._config.ScanPackets.Uninitialize();
			}

			if (this._config.ScanCombatants != null)
			{
				this._config.ScanCombatants.Uninitialize();
			}

			if (this._config.LogOutput != null)
			{
				this._config.LogOutput.Uninitialize();
			}

			this._config.ScanHPPercent = null;
			this._config.ScanAbilities = null;
			this._config.ScanLogBuffer = null;
			this._config.ScanPackets = null;
			this._config.ScanCombatants = null;
			this._config.LogOutput = null;

			this._plugin = null;
			this._Initialized = false;
		}

		/// <summary>
		/// The current _plugin is passed as an argument before Uninitialize clears the field, so
		/// the plugin reference survives the restart.
		/// </summary>
		public void OnMemoryScanSettingsChanged(object sender, MemoryScanSettings settings)
		{
			Initialize(this._plugin, settings);
		}

		/* FIELDS */

		public static DateTime Date1970 = DateTime.MinValue.AddYears(1969);
		/// <summary>
		/// Seconds from 1970 to ten years after today, capped at Int32.MaxValue (about 68 years of
		/// seconds) so that Convert.ToInt32 cannot overflow.
		/// </summary>
		public static int MaxDate = Convert.ToInt32(Math.Min(Int32.MaxValue, (DateTime.Today.AddYears(10) - Memory.Date1970).TotalSeconds));

		internal MemoryScanSettings _config;

		private bool _Initialized;
		private FFXIV_ACT_Plugin _plugin;
	}
}
