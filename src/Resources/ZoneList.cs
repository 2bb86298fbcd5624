/*
 * Lazily created single list of zone names, read from zones.tsv by NameList.Initialize, with
 * lookups empty until that runs. The double-checked lock in Instance creates one list even on a
 * first use from two threads.
 */
namespace FFXIV_ACT_Plugin.Resources
{
    public class ZoneList : NameList
    {
        private static object _instanceLock = new object();
        private static ZoneList _instance;

        private ZoneList()
        {
        }

        public static ZoneList Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ZoneList();
                        }
                    }
                }
                return _instance;
            }
        }

        protected override string FileName
        {
            get { return "zones.tsv"; }
        }

        /// <summary>The zone name in the loaded language, null for an unknown id.</summary>
        public string GetZoneNameById(int id)
        {
            // Gives null, not "", for an unknown id, so callers must check before using the name.
            return GetName(id);
        }
    }
}
