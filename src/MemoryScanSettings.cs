using System;
using System.Diagnostics;
using FFXIV_ACT_Plugin.Memory;

namespace FFXIV_ACT_Plugin
{
	public enum FFXIVClientMode
	{
		Global,
		FFXIV_32,
		FFXIV_64,
	}

	public enum DelayMode
	{
		SlowSleep,
		Spinlock,
		MicroTimer,
	}

	public class MemoryScanSettings : EventArgs
	{
		public MemoryScanSettings()
		{
		}

		/* FIELDS */

		public bool DisableNetworkScan;

		public bool LogAllMemoryData;

		public bool LogAllNetworkData;

		public bool EnableScanHPPercent;

		public bool DisableCombatLog;

		public bool UseWinPCap;

		public bool IsInTestMode;

		public DelayMode DelayMode;

		/// <summary>Local IP address to capture on; empty for every address.</summary>
		public string NetworkIP = "";

		public string LogFileFolder;

		public string LogFileName;

		/* The game process, set by ReadMemory when it finds one. */

		public Process Process;

		public IntPtr BaseAddress;

		public FFXIVClientMode ClientMode;

		/* Runtime objects, created by Memory.Initialize. */

		public LogOutput LogOutput;

		public ScanCombatants ScanCombatants;

		public ScanAbilities ScanAbilities;

		internal ScanLogBuffer ScanLogBuffer;

		public ScanPackets ScanPackets;

		internal ScanHPPercent ScanHPPercent;
	}
}
