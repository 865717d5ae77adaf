/*
 * Feeds bitmap, JPEG and blit records to Pdn and checks both the picture it stores and the PDF it
 * writes. Records are built with a little-endian BinaryWriter, played from unmanaged memory, and
 * read back through the page content and the output buffer. WritePictObject emits the image
 * dictionary and stream, which LastStream finds by its /Length and Inflate decodes.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Text;
using CalvoTia.PD;
using Xunit;

namespace CalvoTia.PD.Tests
{
	public class ImageTests
	{
		static Pdn Doc()
		{
			Pdn pdn = WriterTests.Doc(true, "");
			WriterTests.Page(pdn);
			return pdn;
		}

		static byte[] Bytes(params object[] v)
		{
			MemoryStream m = new MemoryStream();
			BinaryWriter w = new BinaryWriter(m);
			// Each int or float takes four bytes, each short two, and byte arrays are copied as
			// they are.
			foreach (object o in v)
				if (o is int i) w.Write(i); else if (o is float f) w.Write(f); else if (o is short s) w.Write(s); else w.Write((byte[])o);
			return m.ToArray();
		}

		static bool Play(Func<int, IntPtr, bool> f, byte[] rec)
		{
			IntPtr p = Marshal.AllocHGlobal(rec.Length);
			Marshal.Copy(rec, 0, p, rec.Length);
			bool ret = f(rec.Length, p);
			Marshal.FreeHGlobal(p);
			return ret;
		}

		// BITMAPINFOHEADER of a 2 x h DIB, with a red and blue palette up to 8 bpp
		static byte[] Bmi(int bpp, int h)
		{
			int clr = bpp <= 8 ? 2 : 0;
			// Up to 8 bpp, the 40-byte header is followed by two RGBQUADs; their blue-green-red
			// byte order turns 0xff0000 into red and 0xff into blue.
			return Bytes(40, 2, h, (short)1, (short)bpp, 0, 0, 0, 0, clr, 0, clr > 0 ? Bytes(0xff0000, 0xff) : new byte[0]);
		}

		// EMR_STRETCHDIBITS after type and size, drawn at 10, 20, 40 x 30
		static byte[] StretchDib(byte[] bmi, byte[] bits, int xs, int ys, int cxs, int cys)
		{
			// The fields are bounds, destination 10,20, the source rectangle, offsets and sizes of
			// header and bits, usage, SRCCOPY and a destination size of 40 x 30. Offset 80 is the
			// 72 bytes of fields plus the 8-byte type and size they lack.
			return Bytes(0, 0, 0, 0, 10, 20, xs, ys, cxs, cys, 80, bmi.Length, 80 + bmi.Length, bits.Length, 0, 0xcc0020, 40, 30, bmi, bits);
		}

		static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");
		static byte[] Unhex(string s) => SoapHexBinary.Parse(s).Value;
		static string Content(Pdn pdn) => new string(pdn.pPdf.pContent, 0, pdn.pPdf.ContentLen);
		/// <summary>
		/// Code page 28591 (ISO-8859-1) maps each byte to exactly one char and back.
		/// </summary>
		static string Output(Pdn pdn) => Encoding.GetEncoding(28591).GetString(pdn.pPdf.buf, 0, pdn.pPdf.BufIndex);

		// the data of the last stream written
		static byte[] LastStream(Pdn pdn)
		{
			string s = Output(pdn);
			// The 12 is the length of ">>\r\nstream\r\n".
			int l = s.LastIndexOf("/Length ") + 8, at = s.LastIndexOf(">>\r\nstream\r\n") + 12;
			return Encoding.GetEncoding(28591).GetBytes(s.Substring(at, int.Parse(s.Substring(l, s.IndexOf(">>", l) - l))));
		}

		static byte[] Inflate(byte[] z)
		{
			MemoryStream o = new MemoryStream();
			// The two-byte zlib header is skipped because DeflateStream reads raw deflate.
			new DeflateStream(new MemoryStream(z, 2, z.Length - 2), CompressionMode.Decompress).CopyTo(o);
			return o.ToArray();
		}

		// top row red, green (palette 1, 0); bottom row blue, white (0, 1); bottom-up unless h < 0
		[Theory]
		[InlineData(1, "4000000080000000", "8040")]
		[InlineData(4, "0100000010000000", "1001")]
		[InlineData(8, "0001000001000000", "01000001")]
		[InlineData(16, "1F00FF7F007CE003", "FF000000FF000000FFFFFFFF")]
		[InlineData(24, "FF0000FFFFFF00000000FF00FF000000", "FF000000FF000000FFFFFFFF")]
		[InlineData(24, "0000FF00FF000000FF0000FFFFFF0000", "FF000000FF000000FFFFFFFF", -2)]
		[InlineData(32, "FF000000FFFFFF000000FF0000FF0000", "FF000000FF000000FFFFFFFF")]
		public void DibOfEachDepthBecomesItsImageObject(int bpp, string bits, string data, int h = 2)
		{
			Pdn pdn = Doc();
			Assert.True(Play(pdn.DoStretchDiBits, StretchDib(Bmi(bpp, h), Unhex(bits), 0, 0, 2, 2)));
			Assert.Equal(1, pdn.TotalPicts);
			Assert.Equal(data, Hex(pdn.pict[0].data));
			// A y of 20 plus a height of 30 gives -50, the lower edge of the image on the
			// y-negated page.
			Assert.Contains("q 40 0 0 30 10 -50 cm /img0 Do Q", Content(pdn));
			pdn.pPdf.StreamType = 0;
			Assert.Equal(pdn.pPdf.TotalObjects + 1, pdn.WritePictObject(0));
			// Depths up to 8 stay indexed over the two-colour palette; deeper images become 8-bit
			// RGB.
			Assert.Contains(String.Format("/Width 2 /Height 2 /BitsPerComponent {0} /ColorSpace {1} /Filter /FlateDecode", Math.Min(bpp, 8),
				bpp <= 8 ? "[/Indexed /DeviceRGB 1 <FF00000000FF>]" : "/DeviceRGB"), Output(pdn));
			Assert.Equal(data, Hex(Inflate(LastStream(pdn))));
		}

		[Fact]
		public void PictureDrawnTwiceIsWrittenOnce()
		{
			Pdn pdn = Doc();
			byte[] rec = StretchDib(Bmi(8, 2), Unhex("0001000001000000"), 0, 0, 2, 2);
			pc.StrPdfFontId pi = new pc.StrPdfFontId { sign = new byte[] { (byte)'P', (byte)'I', 0, 0 }, FontId = 7 };
			for (int i = 0; i < 2; i++)
			{
				Assert.True(WriterTests.Comment(pdn, pi));
				// The PI comment tags the next picture with id 7, so the second draw reuses the
				// first picture.
				Assert.True(Play(pdn.DoStretchDiBits, rec));
			}
			Assert.Equal(1, pdn.TotalPicts);
			// after a new TE document the id names another picture; a source rectangle of a
			// bottom-up DIB counts from its last row
			pdn.PdcNewTEDoc();
			Assert.True(WriterTests.Comment(pdn, pi));
			Assert.True(Play(pdn.DoStretchDiBits, StretchDib(Bmi(8, 2), Unhex("0001000001000000"), 1, 0, 1, 1)));
			Assert.Equal(2, pdn.TotalPicts);
			Assert.Equal("01", Hex(pdn.pict[1].data));
			Assert.Equal(2, Content(pdn).Split(new[] { "/img0 Do" }, StringSplitOptions.None).Length - 1);
		}

		[Fact]
		public void JpegCommentIsWrittenAsDct()
		{
			Pdn pdn = Doc();
			// SOI, a frame header of 5 x 3 pixels with 3 components, EOI
			byte[] jpeg = Unhex("FFD8FFC00011080003000503011100021101031101FFD9");
			// The fields are size, the JP signature, the JPEG length, position 10,20 and size 50 x
			// 30, followed by the bytes and one pad byte.
			byte[] rec = Bytes(24 + jpeg.Length, Encoding.ASCII.GetBytes("JP\0\0"), jpeg.Length, 10, 20, 50, 30, jpeg, new byte[1]);
			Assert.True(Play((n, p) => pdn.DoMetafileProc(EmfPlusRecordType.EmfGdiComment, 0, n, p, null), rec));
			Assert.Contains("q q 50 0 0 30 10 -50 cm /img0 Do Q", Content(pdn));
			pdn.pPdf.StreamType = 0;
			pdn.WritePictObject(0);
			// The frame header's 5 x 3 and three components become width, height and DeviceRGB;
			// Length 23 is the JPEG's own size, since it is copied unchanged.
			Assert.Contains("/Width 5 /Height 3 /BitsPerComponent 8 /ColorSpace /DeviceRGB /Filter /DCTDecode /Length 23>>", Output(pdn));
			Assert.Equal(Hex(jpeg), Hex(LastStream(pdn)));
		}

		[Fact]
		public void AlphaBlendGivesSoftMaskAndAlphaStateButNotInPdfA1()
		{
			// 2 x 1 premultiplied: blue at half alpha, opaque white; constant alpha 128, AC_SRC_ALPHA
			byte[] rec = Bytes(0, 0, 0, 0, 10, 20, 40, 30, 0x01800000, 0, 0, 1f, 0f, 0f, 1f, 0f, 0f, 0, 0, 108, 40, 148, 8, 2, 1,
				40, 2, 1, (short)1, (short)32, 0, 0, 0, 0, 0, 0, Unhex("40000080FFFFFFFF"));
			Pdn pdn = Doc();
			// 0x01800000 is a BLENDFUNCTION with constant alpha 0x80 and AC_SRC_ALPHA; blue 0x40
			// at half alpha is divided back out to 0x80.
			Assert.True(Play(pdn.DoAlphaBlend, rec));
			Assert.Equal("000080FFFFFF", Hex(pdn.pict[0].data));
			Assert.Equal("80FF", Hex(pdn.pict[0].alpha));
			Assert.True(pdn.AlphaUsed[128]);
			Assert.Contains("q /ALPHA128 gs 40 0 0 30 10 -50 cm /img0 Do Q", Content(pdn));
			pdn.pPdf.StreamType = 0;
			int obj = pdn.WritePictObject(0);
			Assert.Contains("/Width 2 /Height 1 /BitsPerComponent 8 /ColorSpace /DeviceGray /Filter", Output(pdn));
			// The soft mask is written first, as the object just before the image.
			Assert.Contains("/SMask " + (obj - 1) + " 0 R", Output(pdn));

			pdn = Doc();
			// PDF/A-1 permits no transparency, so neither a soft mask nor an alpha state is
			// emitted.
			pdn.PdfA1b = true;
			Assert.True(Play(pdn.DoAlphaBlend, rec));
			Assert.Null(pdn.pict[0].alpha);
			Assert.Contains("q 40 0 0 30 10 -50 cm /img0 Do Q", Content(pdn));
		}

		[Theory]
		[InlineData(3, true, "4084C4", "64 64 132 132 196 196")]
		[InlineData(5, true, "4182C3", "65 65 130 130 195 195")]
		[InlineData(1, false, "4182C3", "65 65 130 130 195 195")]
		public void QualityRoundsColoursAndTheTransparentColourIsKeyed(int quality, bool round, string data, string key)
		{
			Pdn pdn = Doc();
			pdn.PictQuality = quality;
			pdn.RoundImageData = round;
			pdn.PictXparent = true;
			pdn.PictXparentColor = 0xc38241;
			byte[] bmi = Bytes(40, 1, 1, (short)1, (short)24, 0, 0, 0, 0, 0, 0);
			Assert.True(Play(pdn.DoStretchDiBits, StretchDib(bmi, Unhex("C3824100"), 0, 0, 1, 1)));
			// The pixel bytes C3 82 41 are in BGR order. Quality 3 with rounding turns them into
			// 40 84 C4, and the colour key follows the same rounding as min and max pairs.
			Assert.Equal(data, Hex(pdn.pict[0].data));
			pdn.pPdf.StreamType = 0;
			pdn.WritePictObject(0);
			Assert.Contains("/Mask [" + key + "]", Output(pdn));
		}

		[Fact]
		public void DrawImagePointsMapsTheParallelogram()
		{
			Pdn pdn = Doc();
			pdn.MetaObject = new pc.StrMetaObject[64];
			// 0x26200a is the GDI+ 32-bit ARGB format, stored as B, G, R, A bytes; this pixel is
			// opaque, so no mask is produced.
			pdn.MetaObject[3] = new pc.StrMetaObject { ImageType = 1, PixelWidth = 1, PixelHeight = 1, stride = 4, PixelFormat = 0x26200a, data = Unhex("302010FF") };
			// upper-left 10,20, upper-right 10,60, lower-left 40,20: turned a quarter
			byte[] rec = Bytes(0, 2, 0f, 0f, 1f, 1f, 3, 10f, 20f, 10f, 60f, 40f, 20f);
			Assert.True(Play((n, p) => pdn.DoDrawImagePoints(3, n, p), rec));
			Assert.Equal("102030", Hex(pdn.pict[0].data));
			Assert.Null(pdn.pict[0].alpha);
			// The cm matrix maps the unit image onto the three points, with y negated.
			Assert.Contains("q 0 -40 -30 0 40 -20 cm /img0 Do Q", Content(pdn));
		}

		[Fact]
		public void BlitWithoutBitmapPaintsTheRasterOperation()
		{
			Pdn pdn = Doc();
			byte[] rec = Bytes(0, 0, 0, 0, 10, 20, 40, 30, 0x42, 0, 0, 1f, 0f, 0f, 1f, 0f, 0f, 0, 0, 0, 0, 0, 0);
			Assert.True(Play((n, p) => pdn.DoBitBlt(EmfPlusRecordType.EmfBitBlt, 0, n, p), rec));
			// The raster operation code is the third byte of the dword at offset 32; the first
			// record's 0x42 paints black.
			rec[32 + 2] = 0x55;	// DSTINVERT
			Assert.True(Play((n, p) => pdn.DoBitBlt(EmfPlusRecordType.EmfBitBlt, 0, n, p), rec));
			Assert.Contains("0 0 0 rg 10 -20 40 -30 re f", Content(pdn));
			Assert.Contains("1 1 1 rg /SSDIFF gs 10 -20 40 -30 re f", Content(pdn));
			Assert.Equal(0, pdn.TotalPicts);
		}
	}
}
