/*
 * Exposes the Advanced_Combat_Tracker main form through static members, so plugin code reaches it
 * with one short call. Every member forwards straight to ActGlobals.oFormActMain, except the Dnum
 * properties, which return ACT's static Dnum values. Nothing is cached or checked: each read sees
 * the form's live value, and each write changes the form's state at once. Because oFormActMain is
 * dereferenced on every call, these members throw if it is not yet set.
 */
using System;
using System.IO;
using System.Windows.Forms;


namespace FFXIV_ACT_Plugin
{
	public static class ACTWrapper
	{
		/// <summary>
		/// The setter writes straight through to the form, with no validation or path normalisation
		/// added here.
		/// </summary>
		public static string LogFilePath
		{
			get
			{
				return Advanced_Combat_Tracker.ActGlobals.oFormActMain.LogFilePath;
			}
			set
			{
				Advanced_Combat_Tracker.ActGlobals.oFormActMain.LogFilePath = value;
			}
		}
		
		public static string CurrentZone
		{
			get
			{
				return Advanced_Combat_Tracker.ActGlobals.oFormActMain.CurrentZone;
			}
		}
		
		public static void ChangeZone(string ZoneName)
		{
			Advanced_Combat_Tracker.ActGlobals.oFormActMain.ChangeZone(ZoneName);
		}

		public static void OpenLog(bool GetCurrentZone, bool GetCharNameFromFile)
		{
			Advanced_Combat_Tracker.ActGlobals.oFormActMain.OpenLog(GetCurrentZone, GetCharNameFromFile);
		}
		
		public static bool IsMainFormVisible()
		{
			return Advanced_Combat_Tracker.ActGlobals.oFormActMain.Visible;
		}
		
		/// <summary>
		/// The timestamp and line are passed on unchanged, and so is isImport, so the caller
		/// decides how ACT treats the line.
		/// </summary>
		public static void ParseRawLogLine(bool isImport, DateTime ParsedDateTime, string LogLine)
		{
			Advanced_Combat_Tracker.ActGlobals.oFormActMain.ParseRawLogLine(isImport, ParsedDateTime, LogLine);
		}
		
		/// <summary>
		/// The getter and setter both act on the form's shared value, so a write here is seen by
		/// any other code that reads it through ACT.
		/// </summary>
		public static int GlobalTimeSorter
		{
			get
			{
				return Advanced_Combat_Tracker.ActGlobals.oFormActMain.GlobalTimeSorter;
			}
			set
			{
				Advanced_Combat_Tracker.ActGlobals.oFormActMain.GlobalTimeSorter = value;
			}
		}
		
		public static int TimeStampLen
		{
			get
			{
				return Advanced_Combat_Tracker.ActGlobals.oFormActMain.TimeStampLen;
			}
			set
			{
				Advanced_Combat_Tracker.ActGlobals.oFormActMain.TimeStampLen = value;
			}
		}
		
		public static bool InCombat
		{
			get
			{
				return Advanced_Combat_Tracker.ActGlobals.oFormActMain.InCombat;
			}
		}
		
		public static DirectoryInfo AppDataFolder
		{
			get
			{
				return Advanced_Combat_Tracker.ActGlobals.oFormActMain.AppDataFolder;
			}
		}
		
		public static void ActCommands(string commandText)
		{
			Advanced_Combat_Tracker.ActGlobals.oFormActMain.ActCommands(commandText);
		}

		/// <summary>
		/// Returns ACT's own result unchanged; the wrapper does not act on it.
		/// </summary>
		public static bool SetEncounter(DateTime Time, string Attacker, string Victim)
		{
			return Advanced_Combat_Tracker.ActGlobals.oFormActMain.SetEncounter(Time, Attacker, Victim);
		}
		
		public static void AddCombatAction(Advanced_Combat_Tracker.MasterSwing Action)
		{
			Advanced_Combat_Tracker.ActGlobals.oFormActMain.AddCombatAction(Action);
		}
		
		/// <summary>
		/// Assigning replaces whatever generator the form currently holds.
		/// </summary>
		public static Advanced_Combat_Tracker.FormActMain.AttackTypeGraphGenerator GenerateAttackTypeGraph
		{
			get
			{
				return Advanced_Combat_Tracker.ActGlobals.oFormActMain.GenerateAttackTypeGraph;
			}
			set
			{
				Advanced_Combat_Tracker.ActGlobals.oFormActMain.GenerateAttackTypeGraph = value;
			}
		}
		
		/// <summary>
		/// These five read-only properties return ACT's shared Dnum instances, so callers can use
		/// them without referring to Dnum directly.
		/// </summary>
		public static Advanced_Combat_Tracker.Dnum Dnum_NoDamage
		{
			get
			{
				return Advanced_Combat_Tracker.Dnum.NoDamage;
			}
		}
		
		public static Advanced_Combat_Tracker.Dnum Dnum_Miss
		{
			get
			{
				return Advanced_Combat_Tracker.Dnum.Miss;
			}
		}
		
		public static Advanced_Combat_Tracker.Dnum Dnum_Death
		{
			get
			{
				return Advanced_Combat_Tracker.Dnum.Death;
			}
		}
		
		public static Advanced_Combat_Tracker.Dnum Dnum_Unknown
		{
			get
			{
				return Advanced_Combat_Tracker.Dnum.Unknown;
			}
		}
		
		public static Advanced_Combat_Tracker.Dnum Dnum_ThreatPosition
		{
			get
			{
				return Advanced_Combat_Tracker.Dnum.ThreatPosition;
			}
		}
	}
}
