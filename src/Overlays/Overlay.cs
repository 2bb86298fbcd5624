/*
 * Keeps at most one open overlay form per overlay type in a dictionary. Initialize registers this
 * object as the config's OverlayFactory and starts a fresh OverlayData, whose polling loop calls
 * back into the show, hide, update and visibility methods here. Settings changes swap in a new
 * config, carry over its live objects and reconcile every overlay type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace FFXIV_ACT_Plugin.Overlays
{
    public class Overlay
    {
        private Dictionary<OverlaySettings.OverlayType, Form> _Overlays = new Dictionary<OverlaySettings.OverlayType, Form>();
        private FFXIV_ACT_Plugin _plugin;
        private OverlayConfig _config;

        public void Initialize(FFXIV_ACT_Plugin plugin, OverlayConfig config)
        {
            // Tears down any previous setup first, so Initialize can be called again; Uninitialize
            // still sees the old _config at this point.
            Uninitialize();
            _plugin = plugin;
            _config = config;
            _config.OverlayFactory = this;
            _config.OverlayData = new OverlayData();
            _config.OverlayData.Initialize(plugin, config);
        }

        public void Uninitialize()
        {
            foreach (OverlaySettings.OverlayType type in Enum.GetValues(typeof(OverlaySettings.OverlayType)))
            {
                HideOverlay(type);
            }

            if (_config != null && _config.OverlayData != null)
            {
                _config.OverlayData.Uninitialize();
                _config.OverlayData = null;
            }
        }

        public void ShowOverlay(OverlaySettings.OverlayType type)
        {
            // An already open form is closed first, so each call yields a new form built from the
            // current config.
            if (_Overlays.ContainsKey(type))
            {
                HideOverlay(type);
            }

            // A form is created only when the type has a config entry, that entry is not hidden
            // and overlays are enabled globally.
            if (_config.configs.ContainsKey(type) && _config.configs[type].HideOverlay == false && _config.EnableOverlays)
            {
                OverlayUnit overlay = new OverlayUnit();
                overlay.Initialize(_plugin, _config, type);
                overlay.Show();
                overlay.LoadOverlay(_config);
                _Overlays[type] = overlay;
            }            
        }

        public void HideOverlay(OverlaySettings.OverlayType type)
        {
            if (_Overlays.ContainsKey(type))
            {
                OverlayUnit overlay = _Overlays[type] as OverlayUnit;
                // The entry is removed even when the stored form is not an OverlayUnit, in which
                // case it is dropped without being closed.
                _Overlays.Remove(type);
                if (overlay != null)
                {
                    overlay.Close();
                }
            }
        }

        public void UpdateOverlayData(OverlaySettings.OverlayType type, OverlayData.Combatant data)
        {
            // Data for a type with no open form is discarded, which also covers hidden or disabled
            // overlays.
            if (!_Overlays.TryGetValue(type, out Form form))
            {
                return;
            }

            OverlayUnit overlay = form as OverlayUnit;
            if (overlay != null)
            {
                overlay.UIThread(() => 
                {
                    overlay.UpdateData(data);
                });
            }
        }

        public void OnOverlaySettingsChanged(object sender, OverlayConfig config)
        {
            if (_config != null)
            {
                // The runtime objects live on the config, so they are copied from the outgoing
                // config into the new one before it replaces _config.
                config.OverlayData = _config.OverlayData;
                config.OverlayFactory = _config.OverlayFactory;
                config.MemorySettings = _config.MemorySettings;
            }
            config.OverlayData.UpdateConfig(config);
            _config = config;

            // Reconciles each type: closes it when unconfigured, hidden or globally disabled,
            // refreshes an open form in place, and opens a missing one.
            foreach (OverlaySettings.OverlayType type in Enum.GetValues(typeof(OverlaySettings.OverlayType)))
            {
                if (!_config.configs.ContainsKey(type) || _config.configs[type].HideOverlay || !_config.EnableOverlays)
                {
                    HideOverlay(type);
                }
                else if (_Overlays.ContainsKey(type))
                {
                    (_Overlays[type] as OverlayUnit).UpdateConfig(_config);
                }
                else
                {
                    ShowOverlay(type);
                }
            }
        }

        public void OnMemoryScanSettingsChanged(object sender, MemoryScanSettings settings)
        {
            if (_config != null)
            {
                _config.MemorySettings = settings;
                _config.OverlayData.UpdateConfig(_config);
            }
        }

        private string GetActiveWindowTitle()
        {
            const int nChars = 256;
            IntPtr hwnd = NativeMethods.GetForegroundWindow();
            StringBuilder title = new StringBuilder(nChars);

            // GetWindowText copies at most nChars - 1 characters, so longer titles are cut to 255;
            // a zero return, meaning no title or a failure, yields null.
            if (NativeMethods.GetWindowText(hwnd, title, nChars) > 0)
            {
                return title.ToString();
            }
            return null;
        }



        /// <summary>
        /// This method checks if a needed application is in the foreground (ACT, FFXIV, OverlayPlugin)
        /// </summary>
        public bool CheckOverlayVisibility()
        {
            // A null title becomes empty, which matches none of the prefixes, so the result is
            // false.
            string activeWindow = GetActiveWindowTitle() ?? "";
            if (activeWindow.StartsWith("Advanced Combat Tracker") ||
                activeWindow.StartsWith("*Combat* Advanced Combat Tracker") ||
                activeWindow.StartsWith(OverlayUnit.c_Title) ||
                activeWindow.StartsWith("FINAL FANTASY XIV: A Realm Reborn") ||
                activeWindow.StartsWith("FINAL FANTASY XIV") ||
                activeWindow.StartsWith("Spell Timers") ||
                activeWindow.StartsWith("Mini Parse"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
