/*
 * Works out, once at construction, the agent's log file location and sync tool state from registry
 * values and the HOMESHARE environment variable. The constructor picks a registry source: either a
 * standalone machine key, or a chain of user and machine policy keys. It reads the log file name
 * from that source, with later keys overriding earlier ones. If the sync tool is enabled and
 * installed, the log file moves into a FlexSync folder under the local sync path. A server token
 * in the path is then replaced, and flags record whether either rewrite failed. Registry read
 * errors are not caught here and escape the constructor.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace UEMResult.Configuration
{
   internal class PolicyConfiguration
   {
      /// <summary>
      /// Set by whichever sync check runs. The install check requires it to be non-empty, so the
      /// sync rewrite only sees it when it is set.
      /// </summary>
      private string localSyncPath;
      /// <summary>
      /// Caches the server name parsed from HOMESHARE after its first successful parse. It stays
      /// null if parsing throws, so the next access parses again.
      /// </summary>
      private string homeShareServer;
      private const string KeyNameNoAD = @"Software\EvteTo, Inc.\VMware UEM\Agent\Configuration";
      private const string ValueNameNoADEnabled = @"Enabled";
      private const string ValueNameSyncEnabledNoAD = @"SyncTool";
      private const string ValueNameLogFileName = @"LogFileName";
      private const string ValueNameLocalSyncPath = @"LocalSyncPath";
      private const string ValueNameSyncEnabled = @"FlexSyncGPE";

      private const string HomeShareServerToken = "[HOMESHARESERVER]";
      public bool SyncRewriteFailed { get; private set; }
      public bool HomeShareServerRewriteFailed { get; private set; }
      public bool IsValid { get; private set; }

      public string LogFileName { get; private set; }

      internal PolicyConfiguration()
      {
         // The standalone key is used only when its Enabled value is a DWORD of 1; otherwise the
         // three policy keys are read.
         if (NoAD())
         {
            ReadLogFileSetting(new RegistryReader(KeyNameNoAD, true));
            // Because && short-circuits, the rewrite runs only for a configured and installed
            // tool. A failed rewrite sets the flag and leaves LogFileName unchanged.
            SyncRewriteFailed = SyncToolIsConfiguredViaNoAD() && !RewriteConfigForSyncTool();
         }
         else
         {
            // Each read overwrites LogFileName only when its value exists. The last present value
            // wins, in this order: user arguments, user policy, machine policy.
            ReadLogFileSetting(new RegistryReader(@"Software\Dorbefen\Flex Profiles\Arguments"));
            ReadLogFileSetting(new RegistryReader(@"Software\Policies\Dorbefen\Flex Profiles\Arguments"));
            ReadLogFileSetting(new RegistryReader(@"Software\Policies\Dorbefen\Flex Profiles\Arguments", true));

            SyncRewriteFailed = SyncToolIsConfigured() && !RewriteConfigForSyncTool();
         }

         // Runs on both branches and works on whatever path the sync rewrite left.
         RewriteConfigForHomeShareServer();
         // Reached only if no registry read threw. Rewrite problems are reported through the two
         // flags instead.
         IsValid = true;
      }

      private static bool NoAD()
      {
         var isEnabled = false;
         var reader = new RegistryReader(KeyNameNoAD, true);
         return reader.Read(ValueNameNoADEnabled, ref isEnabled) && isEnabled;
      }

      private void ReadLogFileSetting(RegistryReader reader)
      {
         var logFileName = (string)null;
         if (reader.Read(ValueNameLogFileName, ref logFileName))
         {
            LogFileName = logFileName;
         }
      }

      private bool SyncToolIsConfigured()
      {
         var isConfigured = false;

         var isSyncToolConfigured = false;
         var localSyncDirFromReg = (string)null;
         var reader = new RegistryReader(@"Software\Policies\Dorbefen\Flex Profiles\Sync");
         if (reader.Read(ValueNameSyncEnabled, ref isSyncToolConfigured))
         {
            isConfigured = isSyncToolConfigured;
         }
         if (reader.Read(ValueNameLocalSyncPath, ref localSyncDirFromReg))
         {
            localSyncPath = localSyncDirFromReg;
         }

         // Read after the user policy key, so a value present under the local machine overrides
         // the user one, for both the flag and the path.
         reader = new RegistryReader(@"Software\Policies\Dorbefen\Flex Profiles\Sync", true);
         if (reader.Read(ValueNameSyncEnabled, ref isSyncToolConfigured))
         {
            isConfigured = isSyncToolConfigured;
         }
         if (reader.Read(ValueNameLocalSyncPath, ref localSyncDirFromReg))
         {
            localSyncPath = localSyncDirFromReg;
         }

         return SyncToolIsConfiguredAndInstalled(isConfigured);
      }

      private bool SyncToolIsConfiguredViaNoAD()
      {
         var isSyncToolConfigured = false;
         var isConfigured = false;
         var localSyncDirFromReg = (string)null;
         var reader = new RegistryReader(KeyNameNoAD, true);
         if (reader.Read(ValueNameSyncEnabledNoAD, ref isSyncToolConfigured))
         {
            isConfigured = isSyncToolConfigured;
         }
         if (reader.Read(ValueNameLocalSyncPath, ref localSyncDirFromReg))
         {
            localSyncPath = localSyncDirFromReg;
         }
         return SyncToolIsConfiguredAndInstalled(isConfigured);
      }

      /// <summary>
      /// Returns true only when the tool is configured, a local sync path is set, and both the tool
      /// executable and its DLL sit in the running assembly's folder. Any exception while locating
      /// them yields false.
      /// </summary>
      private bool SyncToolIsConfiguredAndInstalled(bool isConfigured)
      {
         if (isConfigured && !string.IsNullOrEmpty(localSyncPath))
         {
            try
            {
               // Sync tool has been configured at least once, should exist.
               var installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
               var toolPath = Path.Combine(installDir, @"FlexSyncTool.exe");
               var gpoPath = Path.Combine(installDir, @"FlexSyncGpo.dll");
               if (File.Exists(toolPath) && File.Exists(gpoPath))
               {
                  return true;
               }
            }
            catch (Exception)
            {
               // Ignore and fall through.
            }
         }
         return false;
      }

      private bool RewriteConfigForSyncTool()
      {
         // Keeps only the file name of the log. For example, with localSyncPath D:\Sync and
         // LogFileName C:\logs\agent.log, the result is D:\Sync\FlexSync\agent.log, provided that
         // folder exists.
         var localSyncDir = Path.Combine(localSyncPath, "FlexSync");
         if (!CheckPath(localSyncDir))
         {
            return false;
         }
         if (!string.IsNullOrEmpty(LogFileName))
         {
            LogFileName = Path.Combine(localSyncDir, Path.GetFileName(LogFileName));
         }
         return true;
      }

      private static bool CheckPath(string path)
      {
         if (!Directory.Exists(path))
         {
            Logger.LogError(Logger.ErrorSyncToolPath, "Folder '{0}' does not exist. Has sync tool run successfully?", path);
            return false;
         }
         return true;
      }

      private void RewriteConfigForHomeShareServer()
      {
         // Starts as failed, so an exception from the HomeShareServer getter leaves the flag set
         // and LogFileName unchanged.
         this.HomeShareServerRewriteFailed = true;
         try
         {
            this.LogFileName = this.RewritePathForHomeShareServer(this.LogFileName);
            this.HomeShareServerRewriteFailed = false;
         }
         catch (DorbefenException)
         {
            // Something went wrong, don't do rewrite.
         }
      }

      private string RewritePathForHomeShareServer(string path)
      {
         // The getter runs only when the token is present, so a missing HOMESHARE matters only for
         // paths that use it.
         if (!String.IsNullOrEmpty(path) && path.Contains (HomeShareServerToken))
         {
            path = path.Replace(HomeShareServerToken, this.HomeShareServer);
         }
         return path;
      }

      private string HomeShareServer
      {
         get
         {
            if (this.homeShareServer == null)
            {
               var homeShare = Environment.GetEnvironmentVariable("HOMESHARE");
               if (homeShare == null)
               {
                  throw new DorbefenException("Environment variable '%HOMESHARE%' is missing.");
               }
               // Requires a leading \\ and at least one character after it, so \\ alone is
               // rejected.
               if (!homeShare.StartsWith(@"\\") || homeShare.Length < 3)
               {
                  throw new DorbefenException(String.Format(CultureInfo.CurrentCulture, "Environment variable '%HOMESHARE%' is invalid ('{0}').", homeShare));
               }
               // Remove leading \\
               this.homeShareServer = homeShare.Substring(2);
               int pos = this.homeShareServer.IndexOf('\\');
               // Remove rest of path, should normally be the case
               if (pos != -1)
               {
                  this.homeShareServer = this.homeShareServer.Substring(0, pos);
               }
            }
            return this.homeShareServer;
         }
      }
   }
}
