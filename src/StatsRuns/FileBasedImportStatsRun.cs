using System.Xml;

namespace UEMResult.StatsRunTypes {
  public class FileBasedImportStatsRun : FileBasedStatsRun {
    /// <summary>
    /// Instantiates an instance of the class (part of the class' public interface)
    /// </summary>
    /// <param name="type">Type of an XML run</param>
    /// <param name="fileName">Name of the file the XML is from</param>
    /// <param name="statsXml">Actual XML for the run</param>
    /// <returns>An instance of the class, or <code>null</code> if the file contents doesn't match the type</returns>
    public static StatsRun Factory(string type, string fileName, XmlDocument statsXml) {
      // Both type names map to this class. The file name is passed on so the base class can set
      // IsDirectFlex, which depends on it.
      return (type == "File-based Import" || type == "DirectFlex Import") ? new FileBasedImportStatsRun(statsXml, fileName) : null;
    }

    FileBasedImportStatsRun(XmlDocument statsXml, string fileName)
      : base(statsXml, fileName) {
    }
  }
}
