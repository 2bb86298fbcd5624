/*
 * Bundles the overlay setup as event data. It holds toggles for enabling overlays and for the
 * alternate hide mode, per-type overlay properties, and references to the overlay factory, the
 * overlay data and the memory scan settings.
 */
using System;
using System.Collections.Generic;
using Advanced_Combat_Tracker;
using FFXIV_ACT_Plugin.Overlays;
using static FFXIV_ACT_Plugin.Overlays.OverlaySettings; //dirty trick to avoid prefixing all the constants :)

namespace FFXIV_ACT_Plugin
{
    public class OverlayConfig : EventArgs
    {
        public bool UseAlternateOverlayHide;
        public bool EnableOverlays;
        public Dictionary<OverlayType, OverlayProperties> configs = new Dictionary<OverlayType, OverlayProperties>();
        public Overlay OverlayFactory;
        public OverlayData OverlayData;
        public MemoryScanSettings MemorySettings;
    }
}
