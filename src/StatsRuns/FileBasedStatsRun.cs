/*
 * Base for file-based import and export runs. It records whether the file name marks the run as
 * DirectFlex. IncorporateInfoInto merges this run's single Config item into another run's XML and
 * returns true once this run's XML has no items left, which tells Collector to drop this run. An
 * export merging into a path-based export takes a separate path that pairs it with a pending
 * DirectFlex item.
 */
using System;
using System.Xml;

namespace UEMResult.StatsRunTypes {
  public abstract class FileBasedStatsRun : StatsRun {
    public bool IsDirectFlex { get; private set; }

    protected FileBasedStatsRun(XmlDocument statsXml, string fileName)
      : base(statsXml) {
      // Case-insensitive; for example "UEMResult-directflex-1.xml" sets this to true.
      IsDirectFlex = fileName.IndexOf("-DirectFlex", StringComparison.InvariantCultureIgnoreCase) != -1;
    }

    public override bool IncorporateInfoInto(StatsRun otherRun) {
      if ((this is FileBasedExportStatsRun) && (otherRun is PathBasedExportStatsRun)) {
        return IncorporateFileBasedExportIntoPathBasedExport(otherRun);
      }
      XmlNodeList items = statsXml.SelectNodes(@"/stats/stats[@type='Config']/item[@name][@result]");
      // Exactly one Config item with both name and result is required; otherwise nothing is
      // changed and false is returned.
      if (items.Count != 1) {
        Logger.LogError(Logger.ErrorUnexpectedSourceXml, "Unexpected source XML");
        return false;
      }

      XmlNode item = items[0];

      // Only results starting with "Delegated-", in any case, are merged.
      if (!item.Attributes["result"].Value.StartsWith(@"Delegated-",
          StringComparison.InvariantCultureIgnoreCase))
      {
        Logger.LogError(Logger.ErrorUnexpectedSourceXmlResult,
                        "Unexpected result in source XML");
        return false;
      }

      XmlDocument targetXmlDocument = GetXml(otherRun);
      XmlNodeList targetItems = targetXmlDocument.SelectNodes(@"/stats/stats[@type='Config']/item[@name]");
      if (targetItems.Count != 1) {
        Logger.LogError(Logger.ErrorUnexpectedTargetXml, "Unexpected target XML");
        return false;
      }

      XmlNode targetItem = targetItems[0];

      var sourceName = item.Attributes["name"].Value;
      // For example a target named "X\app.cfg" matches a source named "app.cfg", and the target is
      // then renamed to "app.cfg".
      if (!targetItem.Attributes["name"].Value.EndsWith(sourceName, StringComparison.InvariantCultureIgnoreCase))
      {
        Logger.LogError(Logger.ErrorTargetSourceNameMismatch,
                        "Target name does not end with source name");
        return false;
      }
      targetItem.Attributes["name"].Value = sourceName;

      if (item.Attributes["fromSilo"] != null) {
        var xmlAttribute = targetXmlDocument.CreateAttribute("fromSilo");
        xmlAttribute.Value = item.Attributes["fromSilo"].Value;
        targetItem.Attributes.Append(xmlAttribute);
      }

      // Removing the merged item makes the check below return true when it was this run's only
      // item.
      item.ParentNode.RemoveChild(item);
      return statsXml.SelectNodes(@"/stats/stats/item").Count == 0;
    }

    /// <summary>
    /// Moves the source Config item into the path-based run as a DirectFlexPendingExport item,
    /// after removing a matching pending target item and keeping its time as launchTime.
    /// </summary>
    bool IncorporateFileBasedExportIntoPathBasedExport(StatsRun pathBasedExportRun)
    {
      XmlNodeList items = statsXml.SelectNodes(@"/stats/stats[@type='Config']/item[@name][@result]");
      if (items.Count != 1)
      {
        Logger.LogError(Logger.ErrorUnexpectedSourceXml, "Unexpected source XML");
        return false;
      }

      XmlNode item = items[0];
      var sourceName = item.Attributes["name"].Value;

      XmlDocument targetXmlDocument = GetXml(pathBasedExportRun);
      XmlNodeList targetItems = targetXmlDocument.SelectNodes(
        @"/stats/stats[@type='Config']/item[@name][@result='DirectFlexPendingExport']");
      // At least one pending item must exist; a run with none is left untouched.
      if (targetItems.Count == 0)
      {
        Logger.LogError(Logger.ErrorPendingDirectFlexExports, "Unexpected target XML");
        return false;
      }

      string launchTime = null;
      // Only the first pending item whose name exactly equals the source name (case-sensitive) is
      // used; if none matches, launchTime stays null and no attribute is added.
      foreach (XmlNode node in targetItems)
      {
        if (node.Attributes["name"].Value == sourceName)
        {
          launchTime = node.Attributes["time"].Value;
          node.ParentNode.RemoveChild(node);
          break;
        }
      }      
      item.ParentNode.RemoveChild(item);

      // ImportNode makes a deep copy owned by the target document, since a node from one document
      // cannot be appended to another.
      item = targetXmlDocument.ImportNode(item, true);
      var typeAttribute = targetXmlDocument.CreateAttribute("type");
      typeAttribute.Value = "DirectFlexPendingExport";
      item.Attributes.Append(typeAttribute);

      if (launchTime != null)
      {
        var launchTimeAttribute = targetXmlDocument.CreateAttribute("launchTime");
        launchTimeAttribute.Value = launchTime;
        item.Attributes.Append(launchTimeAttribute);
      }      
      // A relative path evaluated from the document node, so it finds the first Config stats
      // element.
      targetXmlDocument.SelectSingleNode("stats/stats[@type='Config']").AppendChild(item);

      return statsXml.SelectNodes(@"/stats/stats/item").Count == 0;
    }
  }
}
