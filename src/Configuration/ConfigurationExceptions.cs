/*
 * An exception type for the configuration namespace with the usual constructors, a serialization
 * constructor, and an internal one that formats its message in the current culture.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace UEMResult.Configuration {
  [Serializable]
  public class DorbefenException : Exception {
    public DorbefenException() {
    }
    public DorbefenException(string message)
      : base(message) {
    }
    public DorbefenException(string message, Exception innerException)
      : base(message, innerException) {
    }

    protected DorbefenException(SerializationInfo info, StreamingContext context)
      : base(info, context) {
    }

    /// <summary>
    /// For example format "Bad {0}" with argument "x" gives the message "Bad x".
    /// </summary>
    internal DorbefenException(Exception innerException, string format, params object[] args) :
      base(string.Format(CultureInfo.CurrentCulture, format, args), innerException) { }
  }
}
