using System.Xml;

namespace UEMResult.StatsRunTypes {
  public class PathBasedMetaStatsRun : StatsRun {
    string type;
    string result;

    /// <summary>
    /// Instantiates an instance of the class (part of the class' public interface)
    /// </summary>
    /// <param name="type">Type of an XML run</param>
    /// <param name="fileName">Not used here</param>
    /// <param name="statsXml">Actual XML for the run</param>
    /// <returns>An instance of the class, or <code>null</code> if the file contents doesn't match the type</returns>
    public static StatsRun Factory(string type, string fileName, XmlDocument statsXml) {
      return type == "Path-based Meta" ? new PathBasedMetaStatsRun(statsXml) : null;
    }

    /// <summary>
    /// Any shape mismatch is logged, and type and result stay null. Construction still succeeds.
    /// </summary>
    PathBasedMetaStatsRun(XmlDocument statsXml) : base(statsXml) {
      XmlNodeList items = statsXml.SelectNodes(@"/stats/stats[@type]");
      if (items.Count != 1) {
        Logger.LogError(Logger.ErrorUnexpectedStatsXml, "Unexpected XML (<stats/>)");
        return;
      }

      XmlNode item = items[0];
      type = item.Attributes["type"].Value;

      items = item.SelectNodes(@"item[@result]");
      if (items.Count != 1) {
        Logger.LogError(Logger.ErrorUnexpectedItemXml, "Unexpected XML (<item/>)");
        return;
      }

      // Only these three types are accepted. The result field is set only for them.
      switch (type) {
        case "Multi-session Import":
        case "Offline Import":
        case "Multi-session Export":
          break;
        default:
          Logger.LogError(Logger.ErrorUnexpectedType, "Unexpected type");
          return;
      }

      item = items[0];
      result = item.Attributes["result"].Value;
    }

    /// <summary>
    /// Reads the type attribute from the XML again instead of the validated field.
    /// </summary>
    public override bool IncorporateInfoInto(StatsRun otherRun) {
      var items = statsXml.SelectNodes(@"/stats/stats[@type]");
      if (items.Count != 1) {
        Logger.LogError(Logger.ErrorUnexpectedMetaXml, "Unexpected meta XML");
        return false;
      }
      XmlNode item = items[0];

      SetSubType(otherRun, item.Attributes["type"].Value);
      // Reports full success whenever exactly one typed section exists, so the caller drops the
      // run that was merged.
      return true;
    }
  }
}
