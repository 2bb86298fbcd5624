/*
 * Lazily created single list of skill names, read from skills.tsv by NameList.Initialize, with
 * lookups empty until that runs. Unlike BuffList, an unknown id gives null.
 */
namespace FFXIV_ACT_Plugin.Resources
{
    public class SkillList : NameList
    {
        private static object _instanceLock = new object();
        private static SkillList _instance;

        private SkillList()
        {
        }

        public static SkillList Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new SkillList();
                        }
                    }
                }
                return _instance;
            }
        }

        protected override string FileName
        {
            get { return "skills.tsv"; }
        }

        /// <summary>The skill name in the loaded language, null for an unknown id.</summary>
        public string GetSkillNameByID(int id)
        {
            // Null for an unknown id lets LogParseIncomingAbility supply its "skill_" plus hex
            // name.
            return GetName(id);
        }
    }
}
