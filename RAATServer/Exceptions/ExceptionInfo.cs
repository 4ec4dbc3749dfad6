/*
 * Captures an exception as plain strings, a version and optional screenshot bytes, without keeping
 * a reference to the Exception object itself. One constructor takes every field directly. The
 * other fills source, version and system info from Debug and ExceptionUtils, then renders the
 * exception's type name and text. If either rendering step throws, it stores placeholder text
 * instead. ToString joins the system info and the description with a newline.
 */
using System;
using System.Linq;
using System.Text;

namespace Eldelin.Exceptions
{
	/// <summary>
	/// Abstraction of an exception. Shuld not hold any
	/// references to exception, otherwise we can't serialize
	/// it :)
	/// </summary>
	public class ExceptionInfo
	{
		#region Properties

		public string Source { get; private set; }

        public Version Version { get; private set; }

		public string ExceptionType { get; private set; }

		public string Description { get; private set; }

		public string SystemInfo { get; private set; }

        public byte[] Screenshot { get; private set; }

        #endregion

		#region Constructors

		public ExceptionInfo(string source, Version vers, string extype, string desc, string sysinfo, byte[] screenshot)
		{
			ExceptionType = extype;
			Description = desc;
			Version = vers;
			Source = source;
			SystemInfo = sysinfo;
			Screenshot = screenshot;
		}

        /// <summary>
        /// Screenshot is left null here; only the six-argument constructor sets it.
        /// </summary>
        public ExceptionInfo(Exception objException, string prefix = null)
        {
            Source = Debug.Source;
            Version = Debug.Version;
            SystemInfo = ExceptionUtils.SysInfoToString();

            try { ExceptionType = objException.GetType().FullName; }
            catch { ExceptionType = "UNKNOWN EXCEPTION TYPE"; }

            // prefix is passed through to ExceptionUtils.ExceptionToString. If rendering throws,
            // the description records that secondary error instead of the original text.
            try { Description = ExceptionUtils.ExceptionToString("", objException, prefix); }
            catch (Exception e) { Description = "Error while generating exception string:\n" + e.ToString(); }
        }

		#endregion

		#region Public

		/// <summary>
		/// send me off
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.Append(SystemInfo +"\n" +Description);
			return sb.ToString();
		}

		#endregion
	}
}
