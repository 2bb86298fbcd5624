/*
 * Lazily created single list of buff names, read from buffs.tsv by NameList.Initialize, with
 * lookups empty until that runs. An unknown id gives "" instead of null, so
 * LogParseIncomingAbility can lower-case a buff name without a null check.
 */
namespace FFXIV_ACT_Plugin.Resources
{
    public class BuffList : NameList
    {
        private static object _instanceLock = new object();
        private static BuffList _instance;

        private BuffList()
        {
        }

        public static BuffList Instance
        {
            get
            {
                // The second check inside the lock means two threads arriving first still create
                // only one instance.
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new BuffList();
                        }
                    }
                }
                return _instance;
            }
        }

        protected override string FileName
        {
            get { return "buffs.tsv"; }
        }

        /// <summary>The buff name in the loaded language, "" for an unknown id.</summary>
        public string GetBuffNameByID(int id)
        {
            return GetName(id) ?? "";
        }
    }
}
