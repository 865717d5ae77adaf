using System;
using System.IO;
using System.IO.Compression;

namespace CalvoTia.PD
{
	public class CDfl : COp
	{
		internal CDfl(Pdn e) : base(e)
		{
		}

		/// <summary>
		/// Deflates len bytes of data as zlib data (the FlateDecode filter): the 0x78 0x9C header,
		/// the deflate stream and the Adler-32 of the data; raw gives the bare deflate stream.
		/// Returns the data and OutLen, or null and OutLen 0 when it fails.
		/// </summary>
		internal byte[] Deflate(byte[] data, int len, out int OutLen, bool raw)
		{
			uint a = 1, b = 0;
			int i;
			byte[] res;
			OutLen = 0;
			try
			{
				using (MemoryStream ms = new MemoryStream())
				{
					if (!raw)
					{
						ms.WriteByte(0x78);
						ms.WriteByte(0x9C);
					}
					using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress, true))
						ds.Write(data, 0, len);
					if (!raw)
					{
						for (i = 0; i < len; i++)
						{
							a = (a + data[i]) % 65521;
							b = (b + a) % 65521;
						}
						a |= b << 16;
						ms.WriteByte((byte)(a >> 24));
						ms.WriteByte((byte)(a >> 16));
						ms.WriteByte((byte)(a >> 8));
						ms.WriteByte((byte)a);
					}
					res = ms.ToArray();
				}
			}
			catch (Exception)
			{
				return null;
			}
			OutLen = res.Length;
			return res;
		}
	}
}
