using System.Xml;

namespace UEMResult.StatsRunTypes {
	public class AppV5ImportStatsRun : StatsRun {
		/// <summary>
		/// Instantiates an instance of the class (part of the class' public interface)
		/// </summary>
		/// <param name="type">Type of an XML run</param>
		/// <param name="fileName">Not used here</param>
		/// <param name="statsXml">Actual XML for the run</param>
		/// <returns>An instance of the class, or <code>null</code> if the file contents doesn't match the type</returns>
		public static StatsRun Factory(string type, string fileName, XmlDocument statsXml) {
			// The match on the type is exact and case-sensitive. Any other type returns null, so
			// no run is built.
			return type == "AppV5 Import" ? new AppV5ImportStatsRun(statsXml) : null;
		}

		private AppV5ImportStatsRun(XmlDocument statsXml) : base(statsXml) {
		}
	}
}
