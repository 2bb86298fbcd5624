/*
 * Shows the ParseSettings options, one control each, and publishes a complete new ParseSettings on
 * every change. That includes changes to the network-scan box that the memory page owns and hands
 * in. BuildSettings reads every control's current state, so listeners always get a full set of
 * values.
 */
using System;
using System.Windows.Forms;
using FFXIV_ACT_Plugin.Parse;

namespace FFXIV_ACT_Plugin
{
	/// <summary>The page for ParseSettings. DisableNetworkScan is the memory page's box.</summary>
	public class ParseSettingsPage : SettingsPage
	{
		// LanguageID is the position in this list plus one.
		private static readonly object[] c_Languages = { "English", "French", "German", "Japanese" };

		private readonly ComboBox _language;
		private readonly ComboBox _parseFilter;
		private readonly CheckBox _disableDamageShield;
		private readonly CheckBox _combinePets;
		private readonly CheckBox _parsePotency;
		private readonly CheckBox _showRealDoTTicks;
		private readonly CheckBox _disableNetworkScan;

		public event EventHandler<ParseSettings> ParseSettingsChanged;

		public ParseSettingsPage(CheckBox disableNetworkScan)
		{
			// The language's position plus one is LanguageID, so English gives 1 and Japanese 4.
			_language = AddComboBox("LanguageID", "Game language:", c_Languages);
			// GetNames lists the names by value, and BuildSettings casts the index straight back,
			// which matches only while the enum values run 0, 1, 2 and so on.
			_parseFilter = AddComboBox("ParseFilter", "Parse filter:", Array.ConvertAll(Enum.GetNames(typeof(ParseFilterMode)), x => (object)x));
			_disableDamageShield = AddCheckBox("DisableDamageShield", "Disable damage shield estimates");
			_combinePets = AddCheckBox("CombinePets", "Combine pets with their owner");
			_parsePotency = AddCheckBox("ParsePotency", "Learn potency from hits");
			_showRealDoTTicks = AddCheckBox("ShowRealDoTTicks", "Also show DoT ticks as they came");
			_disableNetworkScan = disableNetworkScan;
			// This box is hooked directly rather than through the base page's Loading check, so it
			// raises the event even while the page is loading.
			_disableNetworkScan.CheckedChanged += (sender, e) => OnSettingsChanged();
		}

		public ParseSettings BuildSettings()
		{
			return new ParseSettings
			{
				LanguageID = _language.SelectedIndex + 1,
				ParseFilter = (ParseFilterMode)_parseFilter.SelectedIndex,
				DisableDamageShield = _disableDamageShield.Checked,
				CombinePets = _combinePets.Checked,
				ParsePotency = _parsePotency.Checked,
				ShowRealDoTTicks = _showRealDoTTicks.Checked,
				DisableNetworkScan = _disableNetworkScan.Checked,
			};
		}

		protected override void OnSettingsChanged()
		{
			// Each change builds a fresh object, so no listener shares an instance with another
			// change.
			ParseSettingsChanged?.Invoke(this, BuildSettings());
		}
	}
}
