using System;

namespace CalvoTia.PD
{
	public class CMisc : COp
	{
		internal CMisc(Pdn e) : base(e)
		{
		}

		internal bool OurPrintf(params object[] msg) { throw new NotImplementedException(); }
		internal bool LogPrintf(params object[] msg) { throw new NotImplementedException(); }
		internal static bool StcPrintf(params object[] msg) { throw new NotImplementedException(); }
		internal int strcmp(string s1, string s2) { throw new NotImplementedException(); }
	}
}
