/*
 * Carries parse options in public fields and the shared parse helpers and histories in internal
 * fields; deriving from EventArgs lets it be passed as event data.
 */
using System;
using FFXIV_ACT_Plugin.Parse;

namespace FFXIV_ACT_Plugin
{
	
	public class ParseSettings : EventArgs
	{
		public ParseSettings()
		{
		}
		
		/* FIELDS */
		
		public bool DisableDamageShield;
		
		public bool CombinePets;
		
		public bool GraphPotency;
		
		public int LanguageID;
		
		public ParseFilterMode ParseFilter;

		public bool DisableNetworkScan;

		public bool SimulateIndividualDoTCrits;
		public bool ShowRealDoTTicks;
		public bool ParsePotency;

		/// <summary>
		/// The constructor sets nothing, so every field starts at its default: false, zero or null.
		/// </summary>
		internal BuffHistory BuffHistory;

		internal SkillHistory SkillHistory;

		internal CombatantHistory CombatantHistory;

		internal LogParseBuff LogParseBuff;

		internal LogParseFlyingText LogParseFlyingText;

		internal LogParseChatBufferLine LogParseChatBufferLine;

		internal LogParseData LogParseData;

		internal LogParseIncomingAbility LogParseIncomingAbility;

		internal Parse.DoTSimulator DoTSimulator;
	}
}
