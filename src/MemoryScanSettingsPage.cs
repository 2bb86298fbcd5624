/*
 * Builds the memory-scan settings page from one check box per flag and combo boxes for delay mode
 * and network address. Every control change raises MemoryScanSettingsChanged with a newly built
 * MemoryScanSettings.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using FFXIV_ACT_Plugin.Memory;

namespace FFXIV_ACT_Plugin
{
	/// <summary>The page for MemoryScanSettings.</summary>
	public class MemoryScanSettingsPage : SettingsPage
	{
		/// <summary>
		/// Shown as the first address choice and turned into an empty NetworkIP, which the settings
		/// treat as every address.
		/// </summary>
		private const string c_AllAddresses = "(all)";

		private readonly CheckBox _disableNetworkScan;
		private readonly CheckBox _logAllMemoryData;
		private readonly CheckBox _logAllNetworkData;
		private readonly CheckBox _enableScanHPPercent;
		private readonly CheckBox _disableCombatLog;
		private readonly CheckBox _useWinPCap;
		private readonly ComboBox _delayMode;
		private readonly ComboBox _networkIP;

		public event EventHandler<MemoryScanSettings> MemoryScanSettingsChanged;

		public MemoryScanSettingsPage()
		{
			_disableNetworkScan = AddCheckBox("DisableNetworkScan", "Disable network scan (parse from memory)");
			_logAllMemoryData = AddCheckBox("LogAllMemoryData", "Log all memory data");
			_logAllNetworkData = AddCheckBox("LogAllNetworkData", "Log all network data");
			_enableScanHPPercent = AddCheckBox("EnableScanHPPercent", "Log HP percent changes");
			_disableCombatLog = AddCheckBox("DisableCombatLog", "Disable combat log (chat only)");
			_useWinPCap = AddCheckBox("UseWinPCap", "Capture with WinPcap");
			// The items are DelayMode's names in declaration order, so BuildSettings can cast
			// SelectedIndex straight back to the enum.
			_delayMode = AddComboBox("DelayMode", "Memory scan delay:", Array.ConvertAll(Enum.GetNames(typeof(DelayMode)), x => (object)x));
			// The interface list is read once, when the page is built. Addresses added later do
			// not appear.
			_networkIP = AddComboBox("NetworkIP", "Network address:", new object[] { c_AllAddresses }.Concat(ScanPackets.GetNetworkInterfaces()).ToArray());
		}

		/// <summary>The one box that sets DisableNetworkScan in both settings objects.</summary>
		public CheckBox DisableNetworkScanBox
		{
			get { return _disableNetworkScan; }
		}

		public MemoryScanSettings BuildSettings()
		{
			// If no address is selected, ip is null and NetworkIP becomes null rather than empty.
			string ip = (string)_networkIP.SelectedItem;
			return new MemoryScanSettings
			{
				DisableNetworkScan = _disableNetworkScan.Checked,
				LogAllMemoryData = _logAllMemoryData.Checked,
				LogAllNetworkData = _logAllNetworkData.Checked,
				EnableScanHPPercent = _enableScanHPPercent.Checked,
				DisableCombatLog = _disableCombatLog.Checked,
				UseWinPCap = _useWinPCap.Checked,
				DelayMode = (DelayMode)_delayMode.SelectedIndex,
				NetworkIP = ip == c_AllAddresses ? "" : ip,
			};
		}

		/// <summary>
		/// Each change sends a new object without LogFileFolder or any runtime fields. The plug-in
		/// adds the folder before passing it on.
		/// </summary>
		protected override void OnSettingsChanged()
		{
			MemoryScanSettingsChanged?.Invoke(this, BuildSettings());
		}
	}
}
