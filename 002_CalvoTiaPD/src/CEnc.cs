using System;

namespace CalvoTia.PD
{
	public class CEnc : COp
	{
		internal CEnc(Pdn e) : base(e)
		{
		}

		internal bool SetFileId() { throw new NotImplementedException(); }
		internal bool SetPasswordStrings(string owner, string user) { throw new NotImplementedException(); }
		internal bool EncryptString(char[] data, ref int len, int obj, int gen) { throw new NotImplementedException(); }
		internal int AesLen(int len) { throw new NotImplementedException(); }
		internal byte[] HashAndSign(byte[] buf1, int off1, int len1, byte[] buf2, int off2, int len2, out int SigLen, string CertName) { throw new NotImplementedException(); }
	}
}
