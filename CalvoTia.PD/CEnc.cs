using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CalvoTia.PD
{
	/// <summary>
	/// The standard security handler of the PDF specification: revision 2 (RC4, 5-byte key),
	/// revision 3 (RC4, 16-byte key) and revision 4 (AESV2), and the signature of signed fields.
	/// </summary>
	public class CEnc : COp
	{
		// the 32-byte padding string of the standard security handler
		static readonly byte[] PadStr = {
			0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
			0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A };

		internal CEnc(Pdn e) : base(e)
		{
		}

		/// <summary>
		/// The file identifier: an MD5 of the time, the output name and random bytes.
		/// </summary>
		internal bool SetFileId()
		{
			byte[] rnd = new byte[16];
			byte[] s;
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(rnd);
			s = Encoding.UTF8.GetBytes(DateTime.Now.Ticks.ToString() + e.OutFile);
			using (MD5 md5 = MD5.Create())
			{
				md5.TransformBlock(s, 0, s.Length, null, 0);
				md5.TransformFinalBlock(rnd, 0, rnd.Length);
				Array.Copy(md5.Hash, e.FileId, 16);
			}
			return true;
		}

		/// <summary>
		/// Sets OwnerString (/O), UserString (/U) and EncKey for the revision that EncKeyLen and DoAes
		/// select. FileId and PermFlagsOrg must be set.
		/// </summary>
		internal bool SetPasswordStrings(string owner, string user)
		{
			int i, j, n = e.EncKeyLen;
			int rev = e.DoAes ? 4 : (n >= 16 ? 3 : 2);
			byte[] h, key = new byte[n], s = new byte[32];
			byte[] up = PadPassword(user);
			using (MD5 md5 = MD5.Create())
			{
				// algorithm 3: the owner value
				h = md5.ComputeHash(PadPassword(owner.Length > 0 ? owner : user));
				if (rev >= 3)
					for (i = 0; i < 50; i++)
						h = md5.ComputeHash(h);
				Array.Copy(h, key, n);
				Array.Copy(up, s, 32);
				Rc4(key, s, 0, 32);
				for (i = 1; rev >= 3 && i <= 19; i++)
					Rc4(XorKey(key, i), s, 0, 32);
				Array.Copy(s, e.OwnerString, 32);

				// algorithm 2: the file key, from the user password
				md5.Initialize();
				md5.TransformBlock(up, 0, 32, null, 0);
				md5.TransformBlock(e.OwnerString, 0, 32, null, 0);
				md5.TransformBlock(BitConverter.GetBytes(e.PermFlagsOrg), 0, 4, null, 0);	// low byte first
				md5.TransformFinalBlock(e.FileId, 0, 16);
				h = md5.Hash;
				md5.Initialize();
				if (rev >= 3)
					for (i = 0; i < 50; i++)
						h = md5.ComputeHash(h, 0, n);
				Array.Copy(h, e.EncKey, n);
				Array.Copy(h, key, n);

				// algorithm 4 (revision 2) or 5 (revision 3 and 4): the user value
				if (rev == 2)
				{
					Array.Copy(PadStr, s, 32);
					Rc4(key, s, 0, 32);
				}
				else
				{
					md5.Initialize();
					md5.TransformBlock(PadStr, 0, 32, null, 0);
					md5.TransformFinalBlock(e.FileId, 0, 16);
					Array.Copy(md5.Hash, s, 16);
					for (i = 0; i <= 19; i++)
						Rc4(XorKey(key, i), s, 0, 16);
					for (j = 16; j < 32; j++)
						s[j] = 0;	// the 16 bytes of padding are arbitrary
				}
				Array.Copy(s, e.UserString, 32);
			}
			return true;
		}

		/// <summary>
		/// Encrypts len bytes (one a char) of data in place with the key of object obj, generation
		/// gen. AES puts a random IV before the data and pads it, so len grows to AesLen(len): data
		/// must have room for len + 32.
		/// </summary>
		internal bool EncryptString(char[] data, ref int len, int obj, int gen)
		{
			int i;
			byte[] key, buf, iv, enc;
			if (!e.encrypt)
				return false;
			key = ObjectKey(obj, gen);
			buf = new byte[len];
			for (i = 0; i < len; i++)
				buf[i] = (byte)data[i];
			if (e.DoAes)
			{
				using (Aes aes = Aes.Create())
				{
					aes.Mode = CipherMode.CBC;
					aes.Padding = PaddingMode.PKCS7;
					aes.Key = key;
					aes.GenerateIV();
					iv = aes.IV;
					using (ICryptoTransform t = aes.CreateEncryptor())
						enc = t.TransformFinalBlock(buf, 0, len);
				}
				buf = new byte[iv.Length + enc.Length];
				Array.Copy(iv, buf, iv.Length);
				Array.Copy(enc, 0, buf, iv.Length, enc.Length);
			}
			else
				Rc4(key, buf, 0, len);
			len = buf.Length;
			for (i = 0; i < len; i++)
				data[i] = (char)buf[i];
			return true;
		}

		/// <summary>
		/// The length of len bytes after EncryptString: the IV and the padded data for AES, else len.
		/// </summary>
		internal int AesLen(int len)
		{
			if (!e.encrypt || !e.DoAes)
				return len;
			return 16 + (len / 16 + 1) * 16;
		}

		/// <summary>
		/// The detached PKCS#7 signature (adbe.pkcs7.detached: a SHA-256 digest of the two ranges)
		/// with the certificate whose subject holds CertName in the user's store.
		/// Returns null and SigLen 0 when there is no such certificate or signing fails.
		/// </summary>
		internal byte[] HashAndSign(byte[] buf1, int off1, int len1, byte[] buf2, int off2, int len2, out int SigLen, string CertName)
		{
			byte[] data, sig = null;
			X509Store store;
			X509Certificate2Collection certs;
			SigLen = 0;
			store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			try
			{
				store.Open(OpenFlags.ReadOnly);
				certs = store.Certificates.Find(X509FindType.FindBySubjectName, CertName, false);
				foreach (X509Certificate2 cert in certs)
				{
					if (!cert.HasPrivateKey)
						continue;
					data = new byte[len1 + (buf2 != null ? len2 : 0)];
					Array.Copy(buf1, off1, data, 0, len1);
					if (buf2 != null)
						Array.Copy(buf2, off2, data, len1, len2);
					SignedCms cms = new SignedCms(new ContentInfo(data), true);
					CmsSigner signer = new CmsSigner(cert);
					signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");	// SHA-256
					cms.ComputeSignature(signer);
					sig = cms.Encode();
					SigLen = sig.Length;
					break;
				}
			}
			catch (Exception)
			{
				sig = null;
				SigLen = 0;
			}
			finally
			{
				store.Close();
			}
			return sig;
		}

		/// <summary>
		/// Algorithm 1: the key of one object, with "sAlT" added for AES.
		/// </summary>
		byte[] ObjectKey(int obj, int gen)
		{
			int n = e.EncKeyLen;
			byte[] s = new byte[n + 9], key;
			Array.Copy(e.EncKey, s, n);
			s[n] = (byte)obj;
			s[n + 1] = (byte)(obj >> 8);
			s[n + 2] = (byte)(obj >> 16);
			s[n + 3] = (byte)gen;
			s[n + 4] = (byte)(gen >> 8);
			Array.Copy(Encoding.ASCII.GetBytes("sAlT"), 0, s, n + 5, 4);
			using (MD5 md5 = MD5.Create())
				key = md5.ComputeHash(s, 0, e.DoAes ? n + 9 : n + 5);
			Array.Resize(ref key, Math.Min(n + 5, 16));
			return key;
		}

		/// <summary>
		/// The password's first 32 bytes, filled up with the padding string.
		/// </summary>
		static byte[] PadPassword(string pw)
		{
			byte[] s = new byte[32];
			int i, n = Math.Min(pw.Length, 32);
			for (i = 0; i < n; i++)
				s[i] = (byte)pw[i];	// PDFDocEncoding is Latin-1 for the usual characters
			Array.Copy(PadStr, 0, s, n, 32 - n);
			return s;
		}

		static byte[] XorKey(byte[] key, int x)
		{
			byte[] k = new byte[key.Length];
			for (int i = 0; i < key.Length; i++)
				k[i] = (byte)(key[i] ^ x);
			return k;
		}

		/// <summary>
		/// RC4 over len bytes of data at off, in place (the framework has no RC4).
		/// </summary>
		internal static void Rc4(byte[] key, byte[] data, int off, int len)
		{
			byte[] S = new byte[256];
			byte t;
			int i, j, k;
			for (i = 0; i < 256; i++)
				S[i] = (byte)i;
			for (i = j = 0; i < 256; i++)
			{
				j = (j + S[i] + key[i % key.Length]) & 0xff;
				t = S[i]; S[i] = S[j]; S[j] = t;
			}
			for (i = j = k = 0; k < len; k++)
			{
				i = (i + 1) & 0xff;
				j = (j + S[i]) & 0xff;
				t = S[i]; S[i] = S[j]; S[j] = t;
				data[off + k] ^= S[(S[i] + S[j]) & 0xff];
			}
		}
	}
}
