using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CalvoTia.PD
{
	public partial class Pdn : COp
	{
		// the HKCU key that keeps the first day of the trial
		internal const string EvalRegKey = @"Software\CalvoTia\PD";
		const int EvalDays = 15;

		/// <summary>
		/// The evaluation check of PdcStartDoc. Without a licence key, the trial runs EvalDays days
		/// from the first use kept in the registry; after it, or when that day cannot be read or lies
		/// ahead of today, the document is refused.
		/// </summary>
		internal bool DrawEval()
		{
			DateTime first, today = DateTime.Today;
			string s;
			bool ok;
			if (!eval)
				return true;
			InDrawEval = true;
			try
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(EvalRegKey))
				{
					s = key.GetValue("FirstUse") as string;
					if (s == null)
					{
						s = today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
						key.SetValue("FirstUse", s);
					}
				}
				ok = DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out first);
			}
			catch (Exception)
			{
				ok = false;
				first = today;
			}
			EvalDaysUsed = (today - first).Days;
			EvalDaysRemaining = EvalDays - EvalDaysUsed;
			expired = !ok || EvalDaysUsed < 0 || EvalDaysRemaining <= 0;
			InDrawEval = false;
			if (expired)
			{
				EvalDaysRemaining = 0;
				return PrintError(2, "The evaluation period of CalvoTia.PD has ended. Please set LicenseKey to your licence key.");
			}
			EvalCounter++;
			return true;
		}

		/// <summary>
		/// A key has the form SSSSS-YYMME-CCCCC: a serial, the licence month YYMM (not after this
		/// month) and an edition, and five base-36 check digits of the SHA-256 of the first eleven
		/// characters. Only a key that passes leaves evaluation mode.
		/// </summary>
		internal void SetLicenseKey(string key)
		{
			const string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
			int i, yymm;
			uint sum;
			string s;
			byte[] h;
			eval = true;
			LicenseYYMM = 0;
			if (key == null)
				return;
			s = key.Trim().ToUpperInvariant();
			if (!Regex.IsMatch(s, "^[0-9A-Z]{5}-[0-9]{4}[0-9A-Z]-[0-9A-Z]{5}$"))
				return;
			yymm = int.Parse(s.Substring(6, 4), CultureInfo.InvariantCulture);
			if (yymm % 100 < 1 || yymm % 100 > 12 || yymm > (DateTime.Today.Year % 100) * 100 + DateTime.Today.Month)
				return;
			using (SHA256 sha = SHA256.Create())
				h = sha.ComputeHash(Encoding.ASCII.GetBytes("CalvoTia.PD:" + s.Substring(0, 11)));
			sum = (uint)(h[0] << 24 | h[1] << 16 | h[2] << 8 | h[3]) % 60466176;	// 36^5
			for (i = 16; i >= 12; i--, sum /= 36)
				if (s[i] != digits[(int)(sum % 36)])
					return;
			LicKey = s;
			LicenseYYMM = yymm;
			eval = false;
			expired = false;
		}

		/// <summary>
		/// Deflates len bytes, one a char, for FlateDecode; OutLen 0 when it fails.
		/// </summary>
		internal char[] Deflate(char[] data, int len, out int OutLen, bool raw)
		{
			int i;
			byte[] b = new byte[len], d;
			char[] res;
			for (i = 0; i < len; i++)
				b[i] = (byte)data[i];
			if ((d = dfl.Deflate(b, len, out OutLen, raw)) == null)
				return null;
			res = new char[OutLen];
			for (i = 0; i < OutLen; i++)
				res[i] = (char)d[i];
			return res;
		}

		internal byte[] Deflate(byte[] data, int len, out int OutLen, bool raw)
		{
			return dfl.Deflate(data, len, out OutLen, raw);
		}
	}
}
