/*
 * Runs the built UEMResult.exe as a child mono process and checks its exit code, its console
 * output and the XML file it saves. Each test sets registry values with Set, writes input lines
 * with Input and Stats, then calls Run. Saved loads the single result file from the flag folder
 * beside the configured log file and deletes it, so a later Run in the same test can be checked
 * the same way. The constructor and Dispose clear the registry keys and the per-test folder, so no
 * test sees another test's settings or files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace UEMResult.Tests {
	/// <summary>
	/// Starts the built UEMResult.exe under mono, each run with its own input folder and exit code.
	/// The tests share the HKCU store, so they stay in this one class, which xunit runs one test at a time.
	/// </summary>
	public class ProgramTests : IDisposable {
		/// <summary>
		/// Keys the exe reads the log file name from; LaterSettingWinsAndNoADModeReadsItsOwnKey
		/// shows the LocalMachine policy key beating the CurrentUser policy key, which beats
		/// ArgumentsKey.
		/// </summary>
		const string ArgumentsKey = @"Software\Dorbefen\Flex Profiles\Arguments";
		const string PoliciesKey = @"Software\Policies\Dorbefen\Flex Profiles\Arguments";
		const string SyncKey = @"Software\Policies\Dorbefen\Flex Profiles\Sync";
		const string NoADKey = @"Software\EvteTo, Inc.\VMware UEM\Agent\Configuration";
		/// <summary>
		/// Ends in a backslash, so ConfigPath + "A.ini" gives a full share path for an item name.
		/// </summary>
		const string ConfigPath = @"\\srv\cfg\general\Apps\";
		/// <summary>
		/// The exe is expected next to the test assembly; Run uses it unless a copied exe is passed
		/// in.
		/// </summary>
		static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UEMResult.exe");
		/// <summary>
		/// Fixed name with no GUID, so every instance and every child run use the same registry
		/// folder.
		/// </summary>
		static readonly string Hklm = Path.Combine(Path.GetTempPath(), "UEMResultTests-hklm");

		/// <summary>
		/// xunit creates a new instance for each test, so each test gets its own fresh root.
		/// </summary>
		readonly string root = Path.Combine(Path.GetTempPath(), "UEMResultTests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Run points XDG_DATA_HOME at root/data, so this is where the exe finds its input; the
		/// relative part is passed as one string with its backslashes as written.
		/// </summary>
		readonly string input;
		/// <summary>
		/// Holds the stdout of the latest Run only; each Run overwrites it.
		/// </summary>
		string output;

		/// <summary>
		/// Child processes copy this process's environment into ProcessStartInfo, so every Run
		/// inherits this registry path.
		/// </summary>
		static ProgramTests() {
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Hklm);
		}

		public ProgramTests() {
			input = Path.Combine(root, "data", @"Temp\EvteTo DEM\UEMResult");
			Directory.CreateDirectory(input);
			// Clearing at start as well as in Dispose removes values left behind if an earlier run
			// stopped before Dispose.
			ClearRegistry();
		}

		public void Dispose() {
			ClearRegistry();
			// The recursive delete also removes logs, flag folders and any saved result files.
			Directory.Delete(root, true);
		}

		/// <summary>
		/// Passing false to DeleteSubKeyTree means a key that is already missing does not throw.
		/// </summary>
		static void ClearRegistry() {
			foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine }) {
				// These three roots cover every key constant above, including SyncKey and NoADKey.
				foreach (var key in new[] { @"Software\Dorbefen", @"Software\Policies\Dorbefen", @"Software\EvteTo, Inc." }) {
					hive.DeleteSubKeyTree(key, false);
				}
			}
		}

		/// <summary>
		/// An int value such as 1 is stored as a DWORD, which is how the Enabled, SyncTool and
		/// FlexSyncGPE flags are written.
		/// </summary>
		static void Set(RegistryKey hive, string key, string name, object value) {
			using (var subKey = hive.CreateSubKey(key)) {
				subKey.SetValue(name, value);
			}
		}

		/// <summary>Makes the folder of a log file and its UEMResult flag folder, and returns the log file path.</summary>
		string LogFile(string folder) {
			// The UEMResult folder must exist next to the log file; SettingErrorsSetExitCode shows
			// exit code 17 when it does not.
			Directory.CreateDirectory(Path.Combine(root, folder, "UEMResult"));
			return Path.Combine(root, folder, "FlexEngine.log");
		}

		/// <summary>
		/// Argument 5 is placed right after offset, so it must begin with a space, e.g. "
		/// refId=\"IFP#5-S1\"". Names are not escaped, but an apostrophe as in O'Neil is harmless
		/// inside double quotes.
		/// </summary>
		static string Stats(string type, string id, string time, string name, string result = "Success", string attributes = "") {
			return string.Format("<stats type=\"{0}\" id=\"{1}\" offset=\"60\"{5}><stats type=\"Config\"><item name=\"{3}\" time=\"{2}\" result=\"{4}\"/></stats></stats>",
				type, id, time, name, result, attributes);
		}

		/// <summary>
		/// Each string becomes one line of the file, one run per line; a line that is not XML is
		/// how bad input is tested.
		/// </summary>
		void Input(string fileName, params string[] lines) {
			File.WriteAllLines(Path.Combine(input, fileName), lines);
		}

		int Run(string arguments = "", string exe = null, string homeShare = null) {
			// The exe path is quoted so spaces in it survive; arguments are appended as given.
			var info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", exe ?? Exe, arguments)) {
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(root, "data");
			// Any HOMESHARE from the test host is removed, so only the homeShare argument can
			// reach the exe.
			info.EnvironmentVariables.Remove("HOMESHARE");
			if (homeShare != null) {
				info.EnvironmentVariables["HOMESHARE"] = homeShare;
			}
			using (var process = Process.Start(info)) {
				// Reading stdout to the end before WaitForExit keeps the child from blocking on a
				// full output pipe.
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		/// <summary>Loads the one UEMResult file saved in the flag folder of a log file, and removes it.</summary>
		static XmlDocument Saved(string logFile) {
			// The pattern needs a space before "UEMResult.xml". Assert.Single fails on zero files
			// or on more than one.
			var file = Assert.Single(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(logFile), "UEMResult"), "* UEMResult.xml"));
			var document = new XmlDocument();
			document.Load(file);
			File.Delete(file);
			return document;
		}

		/// <summary>
		/// Joins id attributes in document order, so string equality also checks order.
		/// </summary>
		static string Ids(XmlNodeList nodes) {
			var ids = new string[nodes.Count];
			for (var i = 0; i < nodes.Count; i++) {
				ids[i] = ((XmlElement)nodes[i]).GetAttribute("id");
			}
			return string.Join(" ", ids);
		}

		[Fact]
		public void CollectsRunsBySessionInTimeOrderAndDeletesInput() {
			var logFile = LogFile("logs");
			Set(Registry.CurrentUser, ArgumentsKey, "LogFileName", logFile);
			Input("UEMResult1.xml",
				Stats("Path-based Import", "IFP#1-S1", "2026-12-10T08:10:00", ConfigPath + "A.ini"),
				Stats("Path-based Import", "IFP#2-S2", "2026-12-10T08:05:00", ConfigPath + "B.ini"));
			Input("UEMResult2.xml",
				Stats("Path-based Export", "IFP#3-S1", "2026-12-10T08:00:00", ConfigPath + "C.ini"),
				Stats("Path-based Export", "IFP#4-S2", "2026-12-10T08:20:00", ConfigPath + "D.ini"));

			Assert.Equal(0, Run());

			Assert.Contains("Saved UEMResult file", output);
			var document = Saved(logFile);
			Assert.True(document.DocumentElement.HasAttribute("version"));
			// Runs are grouped by the part after "-" in their id and sorted by time: S1 gets IFP#3
			// (08:00) then IFP#1 (08:10), and S2 gets IFP#2 (08:05) then IFP#4 (08:20), across
			// both input files.
			Assert.Equal("S1 S2", Ids(document.SelectNodes("/UEMResult/logonSession")));
			Assert.Equal("IFP#3-S1 IFP#1-S1", Ids(document.SelectNodes("/UEMResult/logonSession[@id='S1']/stats")));
			Assert.Equal("IFP#2-S2 IFP#4-S2", Ids(document.SelectNodes("/UEMResult/logonSession[@id='S2']/stats")));
			// Without /keep the input files are deleted after saving.
			Assert.Empty(Directory.GetFiles(input));
		}

		[Fact]
		public void LaterSettingWinsAndNoADModeReadsItsOwnKey() {
			var arguments = LogFile("arguments");
			var userPolicy = LogFile("userPolicy");
			var machinePolicy = LogFile("machinePolicy");
			var noAD = LogFile("noAD");
			Set(Registry.CurrentUser, ArgumentsKey, "LogFileName", arguments);
			Set(Registry.CurrentUser, PoliciesKey, "LogFileName", userPolicy);
			Set(Registry.LocalMachine, PoliciesKey, "LogFileName", machinePolicy);
			Input("UEMResult.xml", Stats("Path-based Import", "IFP#1-S1", "2026-12-10T08:00:00", ConfigPath + "A.ini"));

			// /keep leaves the input in place, so the same file serves all four runs.
			Assert.Equal(0, Run("/keep"));
			Saved(machinePolicy);

			// Once the machine policy is gone, the user policy value is used next.
			Registry.LocalMachine.DeleteSubKeyTree(@"Software\Policies\Dorbefen");
			Assert.Equal(0, Run("/keep"));
			Saved(userPolicy);

			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Policies\Dorbefen");
			Assert.Equal(0, Run("/keep"));
			Saved(arguments);

			// With Enabled set, the NoAD key is read even though the arguments key still holds a
			// value.
			Set(Registry.LocalMachine, NoADKey, "LogFileName", noAD);
			Set(Registry.LocalMachine, NoADKey, "Enabled", 1);
			Assert.Equal(0, Run());
			Saved(noAD);
		}

		[Fact]
		public void SyncToolMovesLogFileToLocalSyncPath() {
			var logFile = LogFile("logs");
			var app = Path.Combine(root, "app");
			Directory.CreateDirectory(app);
			var syncExe = Path.Combine(app, "UEMResult.exe");
			// The copy sits beside empty FlexSyncTool.exe and FlexSyncGpo.dll files, which makes
			// the exe use LocalSyncPath.
			File.Copy(Exe, syncExe);
			File.WriteAllText(Path.Combine(app, "FlexSyncTool.exe"), "");
			File.WriteAllText(Path.Combine(app, "FlexSyncGpo.dll"), "");
			Set(Registry.CurrentUser, ArgumentsKey, "LogFileName", logFile);
			Set(Registry.CurrentUser, SyncKey, "FlexSyncGPE", 1);
			Set(Registry.CurrentUser, SyncKey, "LocalSyncPath", Path.Combine(root, "sync"));
			Input("UEMResult.xml", Stats("Path-based Import", "IFP#1-S1", "2026-12-10T08:00:00", ConfigPath + "A.ini"));

			// Here sync/FlexSync/UEMResult does not exist yet, so the run expects exit code 14 and
			// the sync tool question.
			Assert.Equal(14, Run("/keep", syncExe));
			Assert.Contains("Has sync tool run successfully?", output);

			// Not installed beside this exe: no redirect.
			Assert.Equal(0, Run("/keep"));
			Saved(logFile);

			// Creating the FlexSync flag folder under LocalSyncPath lets the redirected run save
			// there instead of under logs.
			var syncLogFile = LogFile(@"sync/FlexSync");
			Assert.Equal(0, Run("/keep", syncExe));
			Saved(syncLogFile);

			// In NoAD mode, SyncTool and LocalSyncPath come from the NoAD key, so the file lands
			// under noADSync.
			Set(Registry.LocalMachine, NoADKey, "Enabled", 1);
			Set(Registry.LocalMachine, NoADKey, "LogFileName", logFile);
			Set(Registry.LocalMachine, NoADKey, "SyncTool", 1);
			Set(Registry.LocalMachine, NoADKey, "LocalSyncPath", Path.Combine(root, "noADSync"));
			syncLogFile = LogFile(@"noADSync/FlexSync");
			Assert.Equal(0, Run("", syncExe));
			Saved(syncLogFile);
		}

		[Fact]
		public void HomeShareServerTokenIsReplacedByServerOfHomeShare() {
			var logFile = LogFile("server1");
			Set(Registry.CurrentUser, ArgumentsKey, "LogFileName", logFile.Replace("server1", "[HOMESHARESERVER]"));
			Input("UEMResult.xml", Stats("Path-based Import", "IFP#1-S1", "2026-12-10T08:00:00", ConfigPath + "A.ini"));

			// From HOMESHARE \\server1\share the server part "server1" replaces the token, so the
			// path resolves to root/server1.
			Assert.Equal(0, Run("", null, @"\\server1\share"));
			Saved(logFile);
		}

		[Fact]
		public void SettingErrorsSetExitCode() {
			Input("UEMResult.xml", Stats("Path-based Import", "IFP#1-S1", "2026-12-10T08:00:00", ConfigPath + "A.ini"));

			// No LogFileName is set anywhere, so the run expects 16 with "No log filename
			// configured".
			Assert.Equal(16, Run());
			Assert.Contains("No log filename configured", output);

			Set(Registry.CurrentUser, ArgumentsKey, "LogFileName", Path.Combine(root, "missing", "FlexEngine.log"));
			Assert.Equal(17, Run());
			Assert.Contains("Flag folder does not exist", output);

			// A log file name of "/" leads to the internal error message with exit code 21.
			Set(Registry.CurrentUser, ArgumentsKey, "LogFileName", "/");
			Assert.Equal(21, Run());
			Assert.Contains("An internal error occurred", output);
		}

		[Fact]
		public void KeepKeepsInputAndQuietPrintsNothing() {
			var logFile = LogFile("logs");
			Set(Registry.CurrentUser, ArgumentsKey, "LogFileName", logFile);
			Input("UEMResult.xml", Stats("Path-based Import", "IFP#1-S1", "2026-12-10T08:00:00", ConfigPath + "A.ini"));

			Assert.Equal(0, Run("/keep /quiet"));

			// /quiet suppresses all stdout, and /keep leaves the single input file in place.
			Assert.Equal("", output);
			Saved(logFile);
			Assert.Single(Directory.GetFiles(input));
		}

		[Fact]
		public void RelatedRunsMerge() {
			var logFile = LogFile("logs");
			Set(Registry.CurrentUser, ArgumentsKey, "LogFileName", logFile);
			Input("UEMResult.xml",
				Stats("Path-based Import", "IFP#1-S1", "2026-12-10T08:00:00", ConfigPath + "O'Neil.ini", "Scheduled"),
				"<stats type=\"Async\" id=\"IFP#2-S1\" refId=\"IFP#1-S1\" offset=\"60\"><stats type=\"Config\">" +
					"<item name=\"" + ConfigPath + "O'Neil.ini\" time=\"2026-12-10T08:01:00\" result=\"Success\"/>" +
					"<item name=\"" + ConfigPath + "B.ini\" time=\"2026-12-10T08:02:00\" result=\"Success\"/></stats></stats>",
				Stats("Path-based Import", "IFP#3-S1", "2026-12-10T08:03:00", ConfigPath + "Word.ini", "Success", " refId=\"IFP#4-S1\""),
				"<stats type=\"DirectFlex Import\" id=\"IFP#4-S1\" offset=\"60\"><stats type=\"Config\">" +
					"<item name=\"Apps\\Word.ini\" fromSilo=\"1\" time=\"2026-12-10T08:04:00\" result=\"Delegated-Import\"/></stats></stats>",
				Stats("Path-based Export", "IFP#5-S1", "2026-12-10T08:05:00", @"Apps\Excel.ini", "DirectFlexPendingExport"),
				Stats("File-based Export", "IFP#6-S1", "2026-12-10T08:06:00", @"Apps\Excel.ini", "Success", " refId=\"IFP#5-S1\""),
				"<stats type=\"Path-based Meta\" id=\"IFP#7-S1\" offset=\"60\"><stats type=\"Multi-session Import\">" +
					"<item name=\"Meta\" time=\"2026-12-10T08:07:00\" result=\"Success\"/></stats></stats>",
				Stats("Path-based Import", "IFP#8-S1", "2026-12-10T08:08:00", ConfigPath + "C.ini", "Success", " refId=\"IFP#7-S1\""));

			Assert.Equal(0, Run());

			var session = Saved(logFile).SelectSingleNode("/UEMResult/logonSession[@id='S1']");
			// IFP#4 (DirectFlex), IFP#6 (File-based Export) and IFP#7 (Meta) are merged into the
			// runs that refer to them and are no longer listed on their own.
			Assert.Equal("IFP#1-S1 IFP#2-S1 IFP#3-S1 IFP#5-S1 IFP#8-S1", Ids(session.SelectNodes("stats")));
			// The Async run IFP#2 refers to IFP#1, so the matching O'Neil item gets asyncTime and
			// asyncResult, and the run gets asyncStartTime 08:01.
			var synced = (XmlElement)session.SelectSingleNode("stats[@id='IFP#1-S1']");
			Assert.Equal("2026-12-10T08:01:00", synced.GetAttribute("asyncStartTime"));
			var item = (XmlElement)synced.SelectSingleNode("stats/item");
			Assert.Equal("2026-12-10T08:01:00", item.GetAttribute("asyncTime"));
			Assert.Equal("Success", item.GetAttribute("asyncResult"));
			// B.ini has no match in IFP#1, so it stays in IFP#2 marked Unmatched.
			item = (XmlElement)session.SelectSingleNode("stats[@id='IFP#2-S1']/stats/item");
			Assert.Equal(ConfigPath + "B.ini", item.GetAttribute("name"));
			Assert.Equal("Unmatched", item.GetAttribute("mergeResult"));
			// IFP#3 takes the name Apps\Word.ini and fromSilo from the DirectFlex run IFP#4 that
			// it refers to.
			item = (XmlElement)session.SelectSingleNode("stats[@id='IFP#3-S1']/stats/item");
			Assert.Equal(@"Apps\Word.ini", item.GetAttribute("name"));
			Assert.Equal("1", item.GetAttribute("fromSilo"));
			// The pending export IFP#5 and its file-based export IFP#6 become one item: launchTime
			// 08:05 comes from IFP#5 and time 08:06 from IFP#6.
			item = (XmlElement)Assert.Single(session.SelectNodes("stats[@id='IFP#5-S1']/stats/item"));
			Assert.Equal("DirectFlexPendingExport", item.GetAttribute("type"));
			Assert.Equal("2026-12-10T08:05:00", item.GetAttribute("launchTime"));
			Assert.Equal("2026-12-10T08:06:00", item.GetAttribute("time"));
			// IFP#8 takes its subType from the inner stats type of the Meta run IFP#7.
			Assert.Equal("Multi-session Import", ((XmlElement)session.SelectSingleNode("stats[@id='IFP#8-S1']")).GetAttribute("subType"));
		}

		[Fact]
		public void AppV4PathsAreCutAndSwvRunsKept() {
			var logFile = LogFile("logs");
			Set(Registry.CurrentUser, ArgumentsKey, "LogFileName", logFile);
			Input("UEMResult.xml",
				Stats("AppV4 Export", "IFP#1-S1", "2026-12-10T08:01:00", @"\\srv\cfg\silos\SiloA\Apps\Visio.ini"),
				Stats("AppV4 Import", "IFP#2-S1", "2026-12-10T08:02:00", @"\\srv\cfg\general\Apps\Word.ini"),
				Stats("SWV Import", "IFP#3-S1", "2026-12-10T08:03:00", @"\\srv\cfg\general\Apps\Paint.ini"));

			Assert.Equal(0, Run());

			var items = Saved(logFile).SelectNodes("/UEMResult/logonSession/stats/stats/item");
			Assert.Equal(3, items.Count);
			// The silo path is cut to its Apps part and marked fromSilo; the general path is cut
			// without that mark; the SWV name is kept whole.
			Assert.Equal(@"Apps\Visio.ini", ((XmlElement)items[0]).GetAttribute("name"));
			Assert.Equal("1", ((XmlElement)items[0]).GetAttribute("fromSilo"));
			Assert.Equal(@"Apps\Word.ini", ((XmlElement)items[1]).GetAttribute("name"));
			Assert.False(((XmlElement)items[1]).HasAttribute("fromSilo"));
			Assert.Equal(@"\\srv\cfg\general\Apps\Paint.ini", ((XmlElement)items[2]).GetAttribute("name"));
		}

		[Fact]
		public void BadInputIsReportedAndGoodRunsAreSaved() {
			var logFile = LogFile("logs");
			Set(Registry.CurrentUser, ArgumentsKey, "LogFileName", logFile);
			var good = Stats("Path-based Import", "IFP#1-S1", "2026-12-10T08:00:00", ConfigPath + "A.ini");

			Input("UEMResult.xml",
				"not XML",
				Stats("Bogus", "IFP#2-S1", "2026-12-10T08:01:00", ConfigPath + "B.ini"),
				"<stats type=\"Path-based Import\" id=\"IFP#3-S1\" offset=\"60\"><stats type=\"Config\"/></stats>",
				good);
			// The non-XML line, the unknown type and the run with an empty Config are reported,
			// the run expects exit code 23, and only the good run is saved.
			Assert.Equal(23, Run());
			Assert.Contains("Unknown type 'Bogus'", output);
			Assert.Contains("Empty run -- skipping", output);
			Assert.Equal("IFP#1-S1", Ids(Saved(logFile).SelectNodes("//logonSession/stats")));

			Input("UEMResult.xml", good, Stats("Path-based Export", "IFP#1-S1", "2026-12-10T08:01:00", ConfigPath + "B.ini"));
			// Two runs share the id IFP#1-S1; the exit code is 2, and only the first, the Import,
			// is kept.
			Assert.Equal(2, Run());
			Assert.Equal("Path-based Import", ((XmlElement)Assert.Single(Saved(logFile).SelectNodes("//logonSession/stats"))).GetAttribute("type"));

			Input("UEMResult.xml", Stats("Path-based Import", "IFP#4-S1", "2026-12-10T08:02:00", ConfigPath + "C.ini", "Success", " refId=\"IFP#5-S1\""));
			// A refId that points at no run gives exit code 3 and the message, but the referring
			// run is still saved.
			Assert.Equal(3, Run());
			Assert.Contains("Referred-to item IFP#5-S1 not found!", output);
			Assert.Equal("IFP#4-S1", Ids(Saved(logFile).SelectNodes("//logonSession/stats")));
		}
	}
}
