using System.Linq;
using System.Xml;

namespace UEMResult.StatsRunTypes {
	public class AsyncStatsRun : StatsRun {
		/// <summary>
		/// Instantiates an instance of the class (part of the class' public interface)
		/// </summary>
		/// <param name="type">Type of an XML run</param>
		/// <param name="fileName">Not used here</param>
		/// <param name="statsXml">Actual XML for the run</param>
		/// <returns>An instance of the class, or <code>null</code> if the file contents doesn't match the type</returns>
		public static StatsRun Factory(string type, string fileName, XmlDocument statsXml) {
			return type == "Async" ? new AsyncStatsRun(statsXml) : null;
		}

		AsyncStatsRun(XmlDocument statsXml) : base(statsXml) {
		}

		/// <summary>
		/// Copies each async item's time and result onto the matching Scheduled item of the sync
		/// run.
		/// </summary>
		public override bool IncorporateInfoInto(StatsRun otherRun) {
			CorrelateRuns(otherRun);

			var targetXml = GetXml(otherRun);
			// Each source section is paired with the first target section that has the same type
			// attribute.
			foreach (XmlNode statsNode in statsXml.SelectNodes(@"/stats/stats[@type]")) {
				var type = statsNode.Attributes["type"].Value;
				var matchingStatsNode = targetXml.SelectNodes(@"/stats/stats[@type]").Cast<XmlNode>()
					.FirstOrDefault(node => node.Attributes["type"].Value == type);
				if (matchingStatsNode == null) {
					Logger.LogError(Logger.ErrorNoCorrespondingElement,
						"No corresponding <stats type='{0}' /> element in target...", type);
					continue;
				}

				// The items are copied into a list first, because matched items are removed from
				// the document during the loop.
				foreach (XmlNode item in statsNode.SelectNodes(@"item[@name][@time][@result]").Cast<XmlNode>().ToList()) {
					var name = item.Attributes["name"].Value;
					var matchingItem = matchingStatsNode.SelectNodes(@"item[@name][@result='Scheduled']").Cast<XmlNode>()
							.FirstOrDefault(node => node.Attributes["name"].Value == name);
					// An unmatched item is marked and stays in this run, which keeps this run
					// alive.
					if (matchingItem == null) {
						var xmlAttribute = statsXml.CreateAttribute(@"mergeResult");
						xmlAttribute.Value = @"Unmatched";
						item.Attributes.Append(xmlAttribute);
					} else {
						var xmlAttribute = targetXml.CreateAttribute(@"asyncTime");
						xmlAttribute.Value = item.Attributes["time"].Value;
						matchingItem.Attributes.Append(xmlAttribute);

						xmlAttribute = targetXml.CreateAttribute(@"asyncResult");
						xmlAttribute.Value = item.Attributes["result"].Value;
						matchingItem.Attributes.Append(xmlAttribute);

						item.ParentNode.RemoveChild(item);
					}
				}
			}
			// True only when every item was moved, which lets the caller drop this run.
			return statsXml.SelectNodes(@"/stats/stats/item").Count == 0;
		}
	}
}
