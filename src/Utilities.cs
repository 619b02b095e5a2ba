/*
 * Reports whether a switch such as "keep" appears on the command line as /keep or -keep, ignoring
 * case; for example "/KEEP" matches.
 */
using System;

namespace UEMResult {
	static class Utilities {
		public static bool ArgumentSpecified(string argument) {
			var forwardSlashVersion = string.Format(@"/{0}", argument);
			var dashVersion         = string.Format(@"-{0}", argument);
			foreach (string arg in Environment.GetCommandLineArgs()) {
				if (string.Compare(arg, forwardSlashVersion, true) == 0 ||
					string.Compare(arg, dashVersion, true) == 0) {
					return true;
				}
			}
			return false;
		}
	}
}
