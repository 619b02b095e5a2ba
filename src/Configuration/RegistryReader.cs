/*
 * Reads typed values from one subkey under HKEY_CURRENT_USER, or under HKEY_LOCAL_MACHINE when
 * requested. Each Read overload gets the raw value and its kind from one helper. It returns true
 * and writes its ref argument only when the kind matches. Security, access and I/O failures
 * surface as the project's exception type, with a message naming the value.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.AccessControl;

namespace UEMResult.Configuration
{
   internal class RegistryReader
   {
      private readonly bool useLocalMachine;

      private readonly string baseKey;

      public RegistryReader(string baseKey)
      {
         this.baseKey = baseKey;
      }

      public RegistryReader(string baseKey, bool useLocalMachine)
      {
         this.baseKey = baseKey;
         this.useLocalMachine = useLocalMachine;
      }

      public bool Read(string valueName, ref string result)
      {
         var kind = RegistryValueKind.Unknown;
         var value = this.ReadValueFromPolicy(valueName, out kind);
         if (value != null)
         {
            if (kind == RegistryValueKind.String || kind == RegistryValueKind.ExpandString)
            {
               // When false is returned, result is left untouched, which lets callers keep a value
               // found under an earlier key.
               result = value as string;

               // GetValue expands ExpandString values by default, but an undefined variable
               // remains literal text. On Windows major version 5 the token prefix is therefore
               // swapped by hand. For example, %localappdata%\Logs becomes the local application
               // data folder followed by \Logs.
               if (Environment.OSVersion.Version.Major == 5 && result.StartsWith(LocalAppDataVar, StringComparison.InvariantCultureIgnoreCase))
               {
                  var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                  result = localAppData + result.Substring(LocalAppDataVar.Length);
               }

               return true;
            } 
         }
         return false;
      }

      public bool Read(string valueName, ref bool result)
      {
         var kind = RegistryValueKind.Unknown;
         var value = this.ReadValueFromPolicy(valueName, out kind);
         if (value != null && kind == RegistryValueKind.DWord)
         {
            // Only a DWORD of exactly 1 gives true. A DWORD of 0 or 2 gives false but still
            // returns true, while other kinds return false.
            result = (((int)value) == 1);
            return true;
         }
         return false;
      }

      public bool Read(string valueName, ref int result)
      {
         var kind = RegistryValueKind.Unknown;
         var value = this.ReadValueFromPolicy(valueName, out kind);
         if (value != null && kind == RegistryValueKind.DWord)
         {
            result = (int)value;
            return true;
         }
         return false;
      }

      /// <summary>
      /// An absent value and a disabled value both give false here. Wrapped read errors still
      /// propagate.
      /// </summary>
      public bool ReadBooleanFromPolicy(string valueName)
      {
         var result = false;
         this.Read(valueName, ref result);
         return result;
      }

      private object ReadValueFromPolicy(string valueName, out RegistryValueKind valueKind)
      {
         var ret = (object)null;
         var kind = RegistryValueKind.Unknown;
         var error = string.Format(CultureInfo.CurrentCulture, "Error reading configuration value '{0}'.", valueName);
         try
         {
            // Opens the key read-only with query rights only. A missing subkey gives null, so the
            // value reads as absent rather than throwing.
            using (var baseKeyKey = (this.useLocalMachine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(this.baseKey, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.QueryValues))
            {
               if (baseKeyKey != null)
               {
                  ret = baseKeyKey.GetValue(valueName);
                  if (ret != null)
                  {
                     kind = baseKeyKey.GetValueKind(valueName);
                  }
               }
               return ret;
            }
         }
         catch (SecurityException ex)
         {
            // Only these three exception types are wrapped; any other passes through unchanged.
            throw new DorbefenException(error, ex);
         }
         catch (UnauthorizedAccessException ex)
         {
            throw new DorbefenException(error, ex);
         }
         catch (IOException ex)
         {
            throw new DorbefenException(error, ex);
         }
         finally
         {
            // Assigns the out parameter on every path, including rethrows. It stays Unknown
            // whenever no value was found.
            valueKind = kind;
         }
      }

      private static string LocalAppDataVar = "%LOCALAPPDATA%";
   }
}
