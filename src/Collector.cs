/*
 * Merges the per-run XML records from UEMResult*.xml files in a temp folder under local
 * application data into one timestamped XML file, grouped by logon session. Collect fixes the
 * order: ProcessFiles fills runs and runsWithReference, ProcessReferences folds linked runs
 * together and drops absorbed ones from runs, GroupRunsBySession buckets what is left, and
 * SortByTime orders each bucket and sets idsByTime, which the writing loop reads. The source files
 * are deleted only after a successful save and only when no "keep" switch is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using UEMResult.StatsRunTypes;

namespace UEMResult {
	/// <summary>
	/// Main processing class
	/// </summary>
	public class Collector {
		/// <summary>
		/// Accepted runs keyed by Id; the first run seen with an Id wins, and ProcessReferences
		/// removes any run whose content was merged into another.
		/// </summary>
		Dictionary<string, StatsRun> runs = new Dictionary<string, StatsRun>();
		/// <summary>
		/// Runs with a non-null RefId, in file and line order; ProcessReferences walks this list
		/// even if a run was already removed from runs by an earlier merge.
		/// </summary>
		List<StatsRun> runsWithReference = new List<StatsRun>();
		/// <summary>
		/// Session key (LogonId, or the run's own Id when LogonId is null) to its runs; a key is
		/// created only when a run is added, so no list is empty.
		/// </summary>
		Dictionary<string, List<StatsRun>> runsGroupedByLogonSession = new Dictionary<string, List<StatsRun>>();
		/// <summary>
		/// Stays null until SortByTime runs, so the writing loop in Collect depends on that call
		/// coming first.
		/// </summary>
		List<string> idsByTime;

		/// <summary>
		/// Collects all the UEMResult*.xml files in the local temporary folder into a single UEMResult xml file,
		/// placed in the specified folder.
		/// </summary>
		/// <param name="outputFolder">Folder the collected output file is saved in</param>
		public void Collect(string outputFolder) {
			var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				@"Temp\EvteTo DEM\UEMResult");

			// Each step reads the state the previous one leaves: references need every run loaded,
			// grouping must see runs after merges have removed some, and sorting needs the groups.
			ProcessFiles(folder);
			ProcessReferences();
			GroupRunsBySession();
			SortByTime();

			var xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(@"<UEMResult/>");
			XmlElement documentElement = xmlDocument.DocumentElement;
			documentElement.SetAttribute("version", ProductVersion);
			// One logonSession element per session, in order of its earliest run; each run adds
			// its own content through Integrate in start-time order.
			foreach (string id in idsByTime) {
				XmlElement logonSessionElem = xmlDocument.CreateElement("logonSession");
				logonSessionElem.SetAttribute("id", id);
				foreach (StatsRun run in runsGroupedByLogonSession[id]) {
					run.Integrate(logonSessionElem);
				}
				documentElement.AppendChild(logonSessionElem);
			}

			// Uses local time; for example 14:05:09 becomes "140509" after the dashed
			// year-month-day part.
			var outputFilePath = Path.Combine(outputFolder, String.Format(@"{0:yyyy\-MM\-dd HHmmss} UEMResult.xml", DateTime.Now));
			try {
				xmlDocument.Save(outputFilePath);
				Logger.Log("Saved UEMResult file '{0}'.", outputFilePath);
			} catch (Exception e) {
				Logger.LogError(Logger.ErrorSaving, "Error saving UEMResult file '{0}': {1}", outputFilePath, e.Message);
				// Returning here skips the deletion below, so the source files remain after a
				// failed save and the error code stays set.
				return;
			}
			try {
				// Passing /keep or -keep leaves the source files in place for a later run.
				if (!Utilities.ArgumentSpecified("keep")) {
					DeleteFiles(folder);
				}
			} catch {
				// Ignore
			}
		}

		/// <summary>
		/// An empty string on failure still lets the version attribute be written.
		/// </summary>
		static string ProductVersion {
			get {
				try {
					return Assembly.GetExecutingAssembly().GetName().Version.ToString();
				} catch {
					return string.Empty;
				}
			}
		}

		void ProcessFiles(string folder) {
			try {
				foreach (string filePath in Directory.GetFiles(folder, @"UEMResult*.xml")) {
					try {
						// Each line is parsed as a separate run; a parse exception skips only that
						// line, while a read failure abandons the rest of that file.
						foreach (string entry in File.ReadAllLines(filePath)) {
							StatsRun statsRun;
							try {
								statsRun = StatsRun.Create(entry, filePath);
							} catch (Exception ex) {
								Logger.LogError(Logger.ErrorInvalidXml, "Error parsing XML from file '{0}': {1}", filePath, ex.Message);
								continue;
							}

							if (statsRun == null) {
								// Logs at most the first 70 characters of the rejected line.
								Logger.LogError(Logger.ErrorInvalidLine, "Invalid data '{0}'", entry.Substring(0, Math.Min(entry.Length, 70)));
							} else if (string.IsNullOrEmpty(statsRun.StartTime)) {
								Logger.Log("Empty run -- skipping");
							} else if (runs.ContainsKey(statsRun.Id)) {
								Logger.LogError(Logger.ErrorDuplicateId, "Duplicate ID '{0}', '{1}'", statsRun.Id,
									entry.Substring(0, 60));
							} else {
								statsRun.AdjustPaths(null, null);

								runs[statsRun.Id] = statsRun;
								if (statsRun.RefId != null) {
									runsWithReference.Add(statsRun);
								}
							}
						}
					} catch (Exception ex) {
						Logger.LogError(Logger.ErrorReadingFile, "Error reading file '{0}': {1}", filePath, ex.Message);
					}
				}
			} catch (Exception e) {
				Logger.LogError(Logger.ErrorReadingFolder, "Error reading folder '{0}': {1}", folder, e.Message);
			}
		}

		static void DeleteFiles(string folder) {
			try {
				foreach (string filePath in Directory.GetFiles(folder, @"UEMResult*.xml")) {
					File.Delete(filePath);
				}
			} catch {
				// Ignore
			}
		}

		/// <summary>
		/// By default the referred-to run is folded into the referring run and removed; async runs,
		/// and file-based exports pointing at path-based exports, go the other way and the
		/// referring run is removed. Removal happens only when IncorporateInfoInto returns true.
		/// </summary>
		void ProcessReferences() {
			foreach (StatsRun run in runsWithReference) {
				if (!runs.ContainsKey(run.RefId)) {
					Logger.LogError(Logger.ErrorReferredItemNotFound, "Referred-to item {0} not found!", run.RefId);
				} else {
					StatsRun otherRun = runs[run.RefId];
					if (run is AsyncStatsRun) {
						// Special case: Async runs with references are to corresponding sync runs, no the other way around
						if (run.IncorporateInfoInto(otherRun)) {
							runs.Remove(run.Id);
						}
					} else if (run is FileBasedExportStatsRun && otherRun is PathBasedExportStatsRun) {
						// Special case: File-based Export runs with "refId" are to corresponding Path-based Export runs,
						// and not the other way around.
						if (run.IncorporateInfoInto(otherRun)) {
							runs.Remove(run.Id);
						}
					} else {
						if (otherRun.IncorporateInfoInto(run)) {
							runs.Remove(otherRun.Id);
						}
					}
				}
			}
		}

		void GroupRunsBySession() {
			foreach (StatsRun run in runs.Values) {
				var logonId = run.LogonId ?? run.Id;
				if (!runsGroupedByLogonSession.ContainsKey(logonId)) {
					runsGroupedByLogonSession[logonId] = new List<StatsRun>();
				}
				runsGroupedByLogonSession[logonId].Add(run);
			}
		}

		void SortByTime() {
			foreach (string logonSessionId in runsGroupedByLogonSession.Keys) {
				// Orders by the StartTime text with a string comparison, not by a parsed time.
				runsGroupedByLogonSession[logonSessionId].Sort((x, y) => x.StartTime.CompareTo(y.StartTime));
			}
			idsByTime = new List<string>(runsGroupedByLogonSession.Keys);
			// Index 0 is safe because every list holds at least one run, and after the sort above
			// it is the earliest.
			idsByTime.Sort((x, y) => runsGroupedByLogonSession[x][0].StartTime.CompareTo(runsGroupedByLogonSession[y][0].StartTime));
		}
	}
}
