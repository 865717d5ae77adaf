using System;
using System.Drawing;
using System.Drawing.Imaging;
using static CalvoTia.PD.pc;

namespace CalvoTia.PD
{
	public partial class Pdn : COp
	{
		internal bool DrawEval() { throw new NotImplementedException(); }
		internal void SetLicenseKey(string key) { throw new NotImplementedException(); }
		internal char[] SsDeflate(char[] data, int len, out int OutLen, bool raw) { throw new NotImplementedException(); }
		internal byte[] SsDeflate(byte[] data, int len, out int OutLen, bool raw) { throw new NotImplementedException(); }
	}
}
