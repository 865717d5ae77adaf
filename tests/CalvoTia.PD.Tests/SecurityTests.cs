/*
 * Tests of Pdn's security side: owner and user values for three encryption setups, RC4 and AES
 * string encryption, zlib output from Deflate, signing with an absent certificate, licence key
 * rejection, and trial days counted from a FirstUse registry value. Secured builds the encryption
 * setup, and the trial test puts back any FirstUse value it found.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using Xunit;

namespace CalvoTia.PD.Tests
{
	public class SecurityTests
	{
		// owner "owner", user "user", file id 00..0F; expected values computed with python3 (hashlib,
		// RC4) and checked by opening such files with Ghostscript
		static Pdn Secured(int rev)
		{
			// rev itself never reaches Pdn; it only picks the key length in bytes, whether AES is
			// used, and the extra permission bit.
			Pdn pdn = new Pdn();
			for (int i = 0; i < 16; i++)
				pdn.FileId[i] = (byte)i;
			pdn.PermFlagsOrg = rev == 4 ? 0x3cu | 2048 : 0x3cu;
			pdn.EncKeyLen = rev == 2 ? 5 : 16;
			pdn.DoAes = rev == 4;
			pdn.enc.SetPasswordStrings("owner", "user");
			pdn.encrypt = true;
			return pdn;
		}

		static string Hex(byte[] b, int n = -1)
		{
			return BitConverter.ToString(b, 0, n < 0 ? b.Length : n).Replace("-", "");
		}

		static char[] Chars(string s, int room)
		{
			// The room past the copy lets encryption lengthen the string in place, as AES does
			// with its prefix and padding.
			char[] c = new char[s.Length + room];
			s.CopyTo(0, c, 0, s.Length);
			return c;
		}

		[Theory]
		[InlineData(2, "94E8094419662A774442FB072E3D9F19E9D130EC09A4D0061E78FE920F7AB62F", "4ED4AC686A7A5D0A8118B1E55A3A8D693282B8B1B58FF4C6462143AD5740812B")]
		[InlineData(3, "0BA3835F88F90388E74E54584125CE142BE0DE24C6B0D37746E075B891756671", "FDE7A166D649FBEF8825657BBF69662F")]
		[InlineData(4, "0BA3835F88F90388E74E54584125CE142BE0DE24C6B0D37746E075B891756671", "45D1547D8DF400237532471132B1D35E")]
		public void OwnerAndUserValuesOfEachRevision(int rev, string o, string u)
		{
			Pdn pdn = Secured(rev);
			Assert.Equal(o, Hex(pdn.OwnerString));
			// revisions 3 and 4 check only the first 16 bytes of /U
			Assert.Equal(u, Hex(pdn.UserString, u.Length / 2));
		}

		[Fact]
		public void Rc4StringUsesTheObjectKey()
		{
			Pdn pdn = Secured(2);
			char[] c = Chars("(Hello, PDF string)", 0);
			int len = c.Length;
			// RC4 leaves the length alone: all 19 chars, parentheses included, are encrypted.
			Assert.Equal(len, pdn.enc.AesLen(len));
			pdn.enc.EncryptString(c, ref len, 7, 0);
			Assert.Equal(19, len);
			Assert.Equal("3B1F4EB9BB646C17759A5F83E7313315B84663", Hex(Array.ConvertAll(c, x => (byte)x)));
		}

		[Fact]
		public void AesStreamDecryptsBack()
		{
			Pdn pdn = Secured(4);
			string s = "q 1 0 0 1 0 0 cm BT (AES-128) Tj ET Q";	// 37 bytes: 3 blocks padded
			char[] c = Chars(s, 33);
			int len = s.Length;
			pdn.enc.EncryptString(c, ref len, 7, 0);
			// 16 bytes of IV come first, then the 37 bytes padded up to 48, the next multiple of
			// the 16-byte block.
			Assert.Equal(16 + 48, len);
			Assert.Equal(len, pdn.enc.AesLen(s.Length));
			byte[] b = Array.ConvertAll(c, x => (byte)x), plain;
			using (Aes aes = Aes.Create())
			{
				aes.Key = new byte[] { 0xA3, 0xE5, 0xD4, 0xE4, 0x86, 0xA5, 0x51, 0xDF, 0x52, 0x37, 0x35, 0x7E, 0xC5, 0xA1, 0x06, 0xDA };
				// The output starts with its IV; Aes.Create defaults to CBC with PKCS7 padding, so
				// the rest must decrypt to s under this key.
				aes.IV = b.Take(16).ToArray();
				plain = aes.CreateDecryptor().TransformFinalBlock(b, 16, len - 16);
			}
			Assert.Equal(s, System.Text.Encoding.ASCII.GetString(plain));
			// a later document without a password keeps the lengths even though DoAes stays set
			pdn.encrypt = false;
			Assert.Equal(37, pdn.enc.AesLen(37));
		}

		[Fact]
		public void DeflatedDataInflatesBack()
		{
			string s = "";
			for (int i = 0; i < 20; i++)
				s += "BT /F1 12 Tf 72 720 Td (deflate me) Tj ET\n";
			Pdn pdn = new Pdn();
			char[] z = pdn.Deflate(s.ToCharArray(), s.Length, out int n, false);
			byte[] b = Array.ConvertAll(z, x => (byte)x);
			// More than 6 bytes means more than the 2-byte zlib header and the 4-byte Adler-32
			// trailer; the twenty repeated lines must shrink below a quarter of their length.
			Assert.True(n > 6 && n < s.Length / 4);
			Assert.Equal("789C", Hex(b, 2));
			Assert.Equal("A227D571", Hex(b.Skip(n - 4).ToArray()));	// Adler-32
			// DeflateStream reads raw deflate, so only bytes 2 to n - 4 are passed, with the
			// header and trailer cut off.
			using (StreamReader r = new StreamReader(new DeflateStream(new MemoryStream(b, 2, n - 6), CompressionMode.Decompress)))
				Assert.Equal(s, r.ReadToEnd());
		}

		[Fact]
		public void NoCertificateGivesNoSignature()
		{
			Pdn pdn = new Pdn();
			byte[] d = pdn.enc.HashAndSign(new byte[10], 0, 10, null, 0, 0, out int len, "CalvoTia.PD no such certificate");
			Assert.Null(d);
			Assert.Equal(0, len);
		}

		[Fact]
		public void EmptyOrMalformedKeysKeepEvaluationMode()
		{
			Pdn pdn = new Pdn();
			foreach (string key in new[] { "", null, "XXXXX-XXXXX-XXXXX", "ABCDE-2401A", "ABCDE-1313A-00000", "ABCDE-2401A-00000" })
			{
				pdn.LicenseKey = key;
				// The same Pdn takes every key, so each rejection must leave evaluation on and no
				// licence month.
				Assert.True(pdn.eval);
				Assert.Equal(0, pdn.LicenseYYMM);
			}
		}

		// the trial's own record: a day so many days ago, or none for null
		static void FirstUse(int? days)
		{
			// DeleteValue with false does not throw when the value is already absent.
			using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Pdn.EvalRegKey))
				if (days.HasValue)
					k.SetValue("FirstUse", DateTime.Today.AddDays(-days.Value).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
				else
					k.DeleteValue("FirstUse", false);
		}

		[Fact]
		public void TrialIsCountedFromTheFirstUse()
		{
			Pdn pdn = new Pdn();
			pdn.InWebServer = true;
			// GetValue gives null for a missing value, in which case the finally block leaves it
			// deleted.
			object saved = Registry.GetValue(@"HKEY_CURRENT_USER\" + Pdn.EvalRegKey, "FirstUse", null);
			try
			{
				FirstUse(null);
				Assert.True(pdn.DrawEval());	// first use: recorded today
				Assert.Equal(0, pdn.EvalDaysUsed);
				// 15 - 0 = 15 here and 15 - 4 = 11 below; at 15 days DrawEval returns false and
				// expired is set.
				Assert.Equal(15, pdn.EvalDaysRemaining);
				FirstUse(4);
				Assert.True(pdn.DrawEval());
				Assert.Equal(4, pdn.EvalDaysUsed);
				Assert.Equal(11, pdn.EvalDaysRemaining);
				Assert.False(pdn.expired);
				FirstUse(15);
				Assert.False(pdn.DrawEval());
				Assert.True(pdn.expired);
			}
			finally
			{
				FirstUse(null);
				if (saved != null)
					Registry.SetValue(@"HKEY_CURRENT_USER\" + Pdn.EvalRegKey, "FirstUse", saved);
			}
		}
	}
}
