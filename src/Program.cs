/*
 * Entry point: checks the policy configuration and runs Collector with a UEMResult folder next to
 * the configured log file as the output folder. It returns the last logged error code, or 0 if
 * none was set. When either rewrite flag is set, this method does nothing and logs no error.
 */
using System;
using System.IO;
using UEMResult.Configuration;

namespace UEMResult {
	class Program {
		static int Main() {
			try {
				var configuration = new PolicyConfiguration();
				if (!configuration.SyncRewriteFailed && !configuration.HomeShareServerRewriteFailed) {
					if (!configuration.IsValid) {
						Logger.LogError(Logger.ErrorInvalidConfiguration, "Invalid configuration");
					} else if (string.IsNullOrEmpty(configuration.LogFileName)) {
						Logger.LogError(Logger.ErrorNoLogFileConfigured, "No log filename configured");
					} else {
						// For example a log file "C:\Logs\app.log" gives the output folder
						// "C:\Logs\UEMResult".
						var flagFolder = Path.Combine(Path.GetDirectoryName(configuration.LogFileName), "UEMResult");
						if (!Directory.Exists(flagFolder)) {
							Logger.LogError(Logger.ErrorNoFlagFolder, "Flag folder does not exist");
						} else {
							var collector = new Collector();
							collector.Collect(flagFolder);
						}
					}
				}
			} catch (Exception ex) {
				// Any unexpected exception becomes error code 21 and is returned as the exit code.
				Logger.LogError(Logger.ErrorInternalError, "An internal error occurred: {0}", ex.Message);
			}
			return Logger.ErrorCode;
		}
	}
}
