using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace FFXIV_ACT_Plugin.Resources
{
    /// <summary>
    /// Names by id in one language, from an embedded tab-separated file: the decimal id, then the
    /// English, French, German and Japanese names (LanguageID 1 to 4). An empty cell falls back to
    /// the English name. Names are kept lower-cased, as the parser compares them.
    /// </summary>
    public abstract class NameList
    {
        private Dictionary<int, string> _names = new Dictionary<int, string>();

        protected abstract string FileName { get; }

        public void Initialize(FFXIV_ACT_Plugin plugin, int LanguageID)
        {
            var names = new Dictionary<int, string>();
            Assembly asm = typeof(FFXIV_ACT_Plugin).Module.Assembly;
            string resource = asm.GetName().Name + ".Resources." + FileName;
            try
            {
                using (Stream stream = asm.GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        plugin.LogProblematicCombatLog("WARNING: Cannot load [" + resource + "].  Combat Log Parsing quality will be poor.");
                    }
                    else
                    {
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                if (line.Length == 0 || line[0] == '#')
                                {
                                    continue;
                                }
                                string[] fields = line.Split('\t');
                                string name = LanguageID >= 1 && LanguageID < fields.Length && fields[LanguageID].Length > 0 ? fields[LanguageID] : fields[1];
                                names[Convert.ToInt32(fields[0])] = name.ToLower();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                plugin.LogProblematicCombatLog("ERROR: Cannot read [" + resource + "].  " + ex.Message);
                names.Clear();
            }
            _names = names;
        }

        /// <summary>The name, or null for an unknown id.</summary>
        protected string GetName(int id)
        {
            string name;
            return _names.TryGetValue(id, out name) ? name : null;
        }
    }
}
