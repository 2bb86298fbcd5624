/*
 * Connects the plug-in to the host. InitPlugin builds the settings tabs, then creates and starts
 * LogParse, Memory and Overlay, in that order, from settings read off the pages, and hooks the
 * host's log events and each page's change event. DeInitPlugin unhooks them and shuts the parts
 * down. While running, ProcessLogEntry turns each parsed entry that passes the filter into a host
 * swing, ChangeZone records zone changes, and LogProblematicCombatLog writes to the problem tab
 * from any thread. Memory and Overlay receive the same MemoryScanSettings instance, which is
 * completed here with the log folder.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Advanced_Combat_Tracker;
using FFXIV_ACT_Plugin.Overlays;
using FFXIV_ACT_Plugin.Parse;
using FFXIV_ACT_Plugin.Resources;

namespace FFXIV_ACT_Plugin
{
	/// <summary>
	/// The plug-in the host loads: builds the settings pages on its tab, starts the parser, the
	/// memory and network scanners and the overlays, and turns parsed entries into the host's swings.
	/// </summary>
	public class FFXIV_ACT_Plugin : IActPluginV1
	{
		/// <summary>
		/// Created in InitPlugin and left null until then, so every member below that uses them
		/// assumes InitPlugin has run.
		/// </summary>
		private LogParse _logParse;
		private Memory.Memory _memory;
		private Overlay _overlay;

		private TabPage _screenSpace;
		private Label _statusText;
		private TabControl _tabs;
		private ParseSettingsPage _parsePage;
		private MemoryScanSettingsPage _memoryPage;
		private OverlaySettings _overlayPage;
		/// <summary>
		/// Filled from several threads through LogProblematicCombatLog, which marshals each add
		/// onto the UI thread.
		/// </summary>
		private ListBox _problemList;
		private string _logFileFolder;

		public void InitPlugin(TabPage pluginScreenSpace, Label pluginStatusText)
		{
			_screenSpace = pluginScreenSpace;
			_statusText = pluginStatusText;

			_memoryPage = new MemoryScanSettingsPage();
			// The parse page gets the memory page's network-scan box, so that one box sets
			// DisableNetworkScan in both settings objects.
			_parsePage = new ParseSettingsPage(_memoryPage.DisableNetworkScanBox);
			_overlayPage = new OverlaySettings();
			_problemList = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
			_tabs = new TabControl { Dock = DockStyle.Fill };
			AddTab("Parse Settings", _parsePage);
			AddTab("Memory Settings", _memoryPage);
			AddTab("Overlays", _overlayPage);
			AddTab("Bad Logs and Errors", _problemList);
			pluginScreenSpace.Text = "FFXIV Settings";
			pluginScreenSpace.Controls.Add(_tabs);

			_logParse = new LogParse();
			// LogParse gets its settings before the host events below are hooked, so the first
			// line it receives already has settings to use.
			_logParse.Initialize(this, _parsePage.BuildSettings());
			ActGlobals.oFormActMain.BeforeLogLineRead += _logParse.BeforeLogLineRead;
			// Replaces the host's date parser with LogParse's. The example host's import thread
			// calls GetDateTimeFromLog for each line.
			ActGlobals.oFormActMain.GetDateTimeFromLog = _logParse.ParseLogDateTime;

			// The folder is not on the memory page, so BuildSettings leaves it unset. It is added
			// here and again in OnMemoryScanSettingsChanged.
			_logFileFolder = Path.Combine(ACTWrapper.AppDataFolder.FullName, "FFXIVLogs");
			MemoryScanSettings memorySettings = _memoryPage.BuildSettings();
			memorySettings.LogFileFolder = _logFileFolder;
			_memory = new Memory.Memory();
			_memory.Initialize(this, memorySettings);

			OverlayConfig overlayConfig = _overlayPage.BuildConfig();
			// Overlay receives the same MemoryScanSettings instance that Memory received, not a
			// copy.
			overlayConfig.MemorySettings = memorySettings;
			_overlay = new Overlay();
			_overlay.Initialize(this, overlayConfig);

			// Change events are hooked only after all three parts exist, because each handler
			// calls into one of them.
			_parsePage.ParseSettingsChanged += _logParse.OnParseSettingsChanged;
			_memoryPage.MemoryScanSettingsChanged += OnMemoryScanSettingsChanged;
			_overlayPage.OverlaySettingsChanged += _overlay.OnOverlaySettingsChanged;

			_statusText.Text = "FFXIV Plugin Started.";
		}

		public void DeInitPlugin()
		{
			// Unhooks in the opposite direction to InitPlugin, so no setting change or host line
			// reaches a part that is shutting down.
			_parsePage.ParseSettingsChanged -= _logParse.OnParseSettingsChanged;
			_memoryPage.MemoryScanSettingsChanged -= OnMemoryScanSettingsChanged;
			_overlayPage.OverlaySettingsChanged -= _overlay.OnOverlaySettingsChanged;

			ActGlobals.oFormActMain.BeforeLogLineRead -= _logParse.BeforeLogLineRead;
			ActGlobals.oFormActMain.GetDateTimeFromLog = null;

			_overlay.Uninitialize();
			_memory.Uninitialize();
			// The FFXIVPointers singleton is cleared here as well as by ReadMemory when the game
			// exits, so a later InitPlugin starts from empty pointers.
			Memory.FFXIVPointers.Instance.Deinitialize();
			_logParse.Uninitialize();

			_screenSpace.Controls.Remove(_tabs);
			_statusText.Text = "FFXIV Plugin Exited.";
		}

		private void AddTab(string title, Control page)
		{
			var tab = new TabPage(title);
			page.Dock = DockStyle.Fill;
			tab.Controls.Add(page);
			_tabs.TabPages.Add(tab);
		}

		/// <summary>
		/// Each change event brings a freshly built settings object without the log folder, so the
		/// folder is added again before Memory and then Overlay see it.
		/// </summary>
		private void OnMemoryScanSettingsChanged(object sender, MemoryScanSettings settings)
		{
			settings.LogFileFolder = _logFileFolder;
			_memory.OnMemoryScanSettingsChanged(sender, settings);
			_overlay.OnMemoryScanSettingsChanged(sender, settings);
		}

		/// <summary>The overlay settings page; the overlay thread reaches the UI thread through it.</summary>
		public OverlaySettings OverlaySettings
		{
			get { return _overlayPage; }
		}

		internal LogParse LogParse
		{
			get { return _logParse; }
		}

		internal ListBox ProblemList
		{
			get { return _problemList; }
		}

		/// <summary>Adds a line, with its time, to the bad logs and errors tab. Never throws.</summary>
		public void LogProblematicCombatLog(string message)
		{
			// Runs on any thread. A line reads like "14:03:07.250 message". UIThread uses Invoke,
			// so the caller waits until the UI thread has added the line.
			try
			{
				string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + message;
				ListBox list = _problemList;
				if (list == null || list.IsDisposed)
				{
					return;
				}
				list.UIThread(() => list.Items.Add(line));
			}
			catch (Exception)
			{
				// the list is closing with the host; nothing to report to
			}
		}

		/// <summary>Names the zone, tells the host, and forgets the combatants known only by name.</summary>
		public string ChangeZone(int zoneId, bool isImport)
		{
			// An unknown zone id gives an empty name, which is then passed on to the host and
			// returned.
			string zoneName = ZoneList.Instance.GetZoneNameById(zoneId) ?? "";
			CombatantHistory history = _logParse.Settings.CombatantHistory;
			// Imported and live zone ids are kept in separate fields, so replaying a log does not
			// overwrite the live zone.
			if (isImport)
			{
				history.ImportZoneID = zoneId;
			}
			else
			{
				history.CurrentZoneID = zoneId;
			}
			ACTWrapper.ChangeZone(zoneName.ToProperCase());
			history.ResetPotencyData(false);
			return zoneName;
		}

		/// <summary>The one place a parsed entry becomes a swing in the host.</summary>
		public void ProcessLogEntry(LogEntry entry)
		{
			ParseSettings settings = _logParse.Settings;
			// Filtered entries return here, before buff, potency or swing handling sees them.
			if (!settings.CombatantHistory.CheckParseFilter(entry))
			{
				return;
			}
			if (entry is BuffEntry buffEntry)
			{
				settings.LogParseBuff.ProcessBuffDamageShieldAndDoT(buffEntry);
			}
			if (settings.ParsePotency)
			{
				settings.CombatantHistory.RecalculateCombatantPotency(entry);
			}

			string attacker = entry.actor ?? "";
			// With CombinePets on, an entry whose actor has a nonzero owner_id is credited to that
			// owner when the history knows the owner. Otherwise the entry keeps its own actor
			// name.
			if (settings.CombinePets && entry.Actor != null && entry.Actor.owner_id > 0)
			{
				Combatant owner = settings.CombatantHistory.GetCombatant(entry.Actor.owner_id);
				if (owner != null)
				{
					attacker = owner.name;
				}
			}
			attacker = attacker.ToProperCase();
			string victim = (entry.target ?? "").ToProperCase();

			// A swing is added only when SetEncounter returns true. Otherwise the entry leaves
			// nothing in the host.
			if (ACTWrapper.SetEncounter(entry.Timestamp, attacker, victim))
			{
				// Null skill names and damage types become empty strings. Names are put in proper
				// case, so they match the attacker and victim passed to SetEncounter.
				ACTWrapper.AddCombatAction(new MasterSwing((int)entry.swingtype, entry.IsCritical, entry.amount, entry.Timestamp, entry.TimeInterval, (entry.skillname ?? "").ToProperCase(), attacker, entry.DamageType ?? "", victim));
			}
		}
	}
}
