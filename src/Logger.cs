/*
 * Writes messages to the console and records the most recent error code, which Program returns as
 * the exit code. A single instance is created on first use through the nested class, and the quiet
 * switch is read once at that point. LogError stores its code even when quiet suppresses output,
 * and ErrorCode stays 0 if no error was logged.
 */
using System;

namespace UEMResult {
	/// <summary>
	/// Handles logging of failures and events
	/// </summary>
	class Logger {
		internal const int ErrorInvalidLine = 1;
		internal const int ErrorDuplicateId = 2;
		internal const int ErrorReferredItemNotFound = 3;
		internal const int ErrorUnexpectedSourceXml = 4;
		internal const int ErrorUnexpectedSourceXmlResult = 5;
		internal const int ErrorUnexpectedTargetXml = 6;
		internal const int ErrorTargetSourceNameMismatch = 7;
		internal const int ErrorPendingDirectFlexExports = 8;
		internal const int ErrorGmtMismatch = 9;
		internal const int ErrorUnexpectedStatsXml = 10;
		internal const int ErrorUnexpectedItemXml = 11;
		internal const int ErrorUnexpectedType = 12;
		internal const int ErrorUnexpectedMetaXml = 13;
		internal const int ErrorSyncToolPath = 14;
		internal const int ErrorInvalidConfiguration = 15;
		internal const int ErrorNoLogFileConfigured = 16;
		internal const int ErrorNoFlagFolder = 17;
		internal const int ErrorNoCorrespondingElement = 18;
		internal const int ErrorSiloPath = 19;
		internal const int ErrorGeneralPath = 20;
		internal const int ErrorInternalError= 21;
		internal const int ErrorSaving = 22;
		internal const int ErrorInvalidXml = 23;
		internal const int ErrorReadingFile = 24;
		internal const int ErrorReadingFolder = 25;

		private readonly bool quiet;
		/// <summary>
		/// Holds only the most recent error code; later errors overwrite earlier ones.
		/// </summary>
		private int errorCode;

		Logger() {
			quiet = Utilities.ArgumentSpecified("quiet");
		}

		public static void Log(string message, params string[] args) {
			if (Nested.instance.quiet) {
				return;
			}
			// The message is a composite format string, so args fill its {0}, {1} placeholders.
			Console.WriteLine(message, args);
		}

		public static void LogError(int errorCode, string message, params string[] args) {
			Nested.instance.errorCode = errorCode;
			Log(message, args);
		}

		public static int ErrorCode {
			get { return Nested.instance.errorCode; }
		}

		/// <summary>
		/// The static field is initialised when Nested is first touched, so the Logger constructor
		/// runs on the first Log, LogError or ErrorCode call.
		/// </summary>
		class Nested {
			internal static readonly Logger instance = new Logger();
		}
	}
}
