/*
 * Each stats run type has a static Factory that builds it only when the type string matches its
 * label exactly, and returns null otherwise. The AppV4 runs also rewrite the name attribute of the
 * single Config item so that it becomes a relative path. AdjustPaths first tries the silo rewrite,
 * which also marks the item with fromSilo="1", and falls back to the general rewrite only when the
 * silo rewrite does not apply. When a configured base path is empty, the name is cut after a
 * \silos\ or \general\ segment found in the name itself. Otherwise the base path must be a
 * case-insensitive prefix of the name.
 */
using System.Xml;

namespace UEMResult.StatsRunTypes
{
    public abstract class AppV4StatsRun : StatsRun
    {
        protected AppV4StatsRun(XmlDocument statsXml) : base(statsXml)
        {
        }

        public override void AdjustPaths(string flexConfigPath, string siloConfigPath)
        {
            var items = statsXml.SelectNodes("/stats/stats[@type='Config']/item[@name]");
            // Exactly one named Config item is expected; zero or several logs an error and leaves
            // the document untouched.
            if (items.Count != 1) { // should not happen
                Logger.LogError(Logger.ErrorUnexpectedSourceXml, "Unexpected source XML");
                return;
            }
            var item = items[0];

            // The general rewrite runs only when the silo rewrite returned false, so an item is
            // rewritten at most once.
            if (!HandleSiloPath(item, siloConfigPath)) {
                HandleGeneralPath(item, flexConfigPath);
            }
        }

        static bool HandleSiloPath(XmlNode item, string siloConfigPath)
        {
            var name = item.Attributes["name"].Value;
            if (string.IsNullOrEmpty(siloConfigPath)) { // no siloConfigPath specified, use location of configs defined in the stats file
                var ndx = name.IndexOf(@"\silos\", System.StringComparison.InvariantCultureIgnoreCase);
                if (ndx == -1) { // not found
                    return false;
                }
                // Searching again from just past the first hit rejects names that contain the
                // segment twice, where the cut point would be ambiguous.
                if (name.IndexOf(@"\silos\", ndx + 1, System.StringComparison.InvariantCultureIgnoreCase) != -1) {
                    Logger.LogError(Logger.ErrorSiloPath, "Found '{0}' multiple times", @"\silos\");
                    return false;
                }

                // Example: C:\cfg\silos\S1\app\a.xml gives parts S1 and app\a.xml, so the silo
                // name is dropped and the name becomes app\a.xml.
                var parts = name.Substring(ndx + @"\silos\".Length).Split(new[] { '\\' }, 2); // parts[0] has the silo name, parts[1] the rest of the path
                // A name that ends right after the silo folder has no remainder, so it is not
                // treated as a silo path.
                if (parts.Length == 1) { // not found
                    return false;
                }
                name = parts[1];
            }
            else {
                if (!name.StartsWith(siloConfigPath, System.StringComparison.InvariantCultureIgnoreCase)) { // does not match
                    return false;
                }
                // Example: with prefix C:\cfg, C:\cfg\x.xml becomes \x.xml and then x.xml, whether
                // or not the prefix ends in a backslash.
                name = name.Substring(siloConfigPath.Length).TrimStart(new[] { '\\' });
            }
            item.Attributes["name"].Value = name;
            // The marker records that the name is now relative to a silo rather than to the
            // general folder.
            var fromSilo = item.OwnerDocument.CreateAttribute("fromSilo");
            fromSilo.Value = "1";
            item.Attributes.Append(fromSilo);
            return true;
        }

        private static bool HandleGeneralPath(XmlNode item, string flexConfigPath)
        {
            var name = item.Attributes["name"].Value;
            if (string.IsNullOrEmpty(flexConfigPath)) { // no flexConfigPath specified, use location of configs defined in the stats file
                var ndx = name.IndexOf(@"\general\", System.StringComparison.InvariantCultureIgnoreCase);
                if (ndx == -1) { // not found
                    return false;
                }
                if (name.IndexOf(@"\general\", ndx + 1, System.StringComparison.InvariantCultureIgnoreCase) != -1) {
                    Logger.LogError(Logger.ErrorGeneralPath, "Found '{0}' multiple times", @"\general\");
                    return false;
                }

                // Unlike the silo case, everything after \general\ is kept. Example:
                // D:\c\general\a\b.xml becomes a\b.xml.
                name = name.Substring(ndx + @"\general\".Length);
            }
            else {
                if (!name.StartsWith(flexConfigPath, System.StringComparison.InvariantCultureIgnoreCase)) { // does not match
                    return false;
                }
                name = name.Substring(flexConfigPath.Length).TrimStart(new[] { '\\' });
            }
            item.Attributes["name"].Value = name;
            return true;
        }
    }

    public class AppV4ExportStatsRun : AppV4StatsRun
    {
        public static StatsRun Factory(string type, string fileName, XmlDocument statsXml)
        {
            // The comparison is exact and case-sensitive; null means this factory does not handle
            // the type.
            if (type != "AppV4 Export") {
                return null;
            }

            return new AppV4ExportStatsRun(statsXml);
        }
        private AppV4ExportStatsRun(XmlDocument statsXml) : base(statsXml)
        {
        }
    }

    public class AppV4ImportStatsRun : AppV4StatsRun
    {
        public static StatsRun Factory(string type, string fileName, XmlDocument statsXml)
        {
            if (type != "AppV4 Import") {
                return null;
            }

            return new AppV4ImportStatsRun(statsXml);
        }
        private AppV4ImportStatsRun(XmlDocument statsXml) : base(statsXml)
        {
        }
    }

    /// <summary>
    /// The SWV runs do not override AdjustPaths.
    /// </summary>
    public class SwvExportStatsRun : StatsRun
    {
        public static StatsRun Factory(string type, string fileName, XmlDocument statsXml)
        {
            if (type != "SWV Export") {
                return null;
            }

            return new SwvExportStatsRun(statsXml);
        }
        private SwvExportStatsRun(XmlDocument statsXml) : base(statsXml)
        {
        }
    }

    public class SwvImportStatsRun : StatsRun
    {
        public static StatsRun Factory(string type, string fileName, XmlDocument statsXml)
        {
            if (type != "SWV Import") {
                return null;
            }

            return new SwvImportStatsRun(statsXml);
        }
        private SwvImportStatsRun(XmlDocument statsXml) : base(statsXml)
        {
        }
    }
}
