using System;
using System.Diagnostics;
using System.IO;

namespace CalvoTia.PD
{
	public class CMisc : COp
	{
		internal CMisc(Pdn e) : base(e)
		{
		}

		/// <summary>
		/// Writes the arguments, joined, to the debug output (trace listeners).
		/// </summary>
		internal bool OurPrintf(params object[] msg)
		{
			return StcPrintf(msg);
		}

		/// <summary>
		/// Appends the arguments, joined, as a line of CalvoTia.PD.log in the temp folder, only when
		/// Debug is set.
		/// </summary>
		internal bool LogPrintf(params object[] msg)
		{
			if (!e.PropDebug)
				return false;
			try
			{
				File.AppendAllText(Path.Combine(Path.GetTempPath(), "CalvoTia.PD.log"), Join(msg) + "\r\n");
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		internal static bool StcPrintf(params object[] msg)
		{
			Trace.WriteLine(Join(msg));
			return true;
		}

		/// <summary>
		/// Compares as C's strcmp: by character codes, negative, 0 or positive.
		/// </summary>
		internal int strcmp(string s1, string s2)
		{
			return string.CompareOrdinal(s1, s2);
		}

		static string Join(object[] msg)
		{
			string line = "";
			foreach (object o in msg)
				line += (o != null) ? o.ToString() : "null object";
			return line;
		}
	}
}
