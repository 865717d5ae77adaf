/*
 * Checks Pdn's TrueType handling against Liberation fonts read from disk: style flags, whether a
 * font covers a text, glyph subsetting and checksums, and Arabic and Indic character ranges. Small
 * big-endian readers walk the table directory, whose 16-byte entries from offset 12 hold tag,
 * checksum, offset and length. This lets the subset be compared with the original glyph by glyph.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CalvoTia.PD;
using Xunit;

namespace CalvoTia.PD.Tests
{
	public class FontTests
	{
		static uint U32(byte[] f, int at) { return (uint)(f[at] << 24 | f[at + 1] << 16 | f[at + 2] << 8 | f[at + 3]); }
		static int U16(byte[] f, int at) { return f[at] << 8 | f[at + 1]; }

		static int Table(byte[] f, string tag)
		{
			// The scan has no end test, so the tag must be present.
			for (int e = 12; ; e += 16)
				if (Encoding.ASCII.GetString(f, e, 4) == tag)
					return (int)U32(f, e + 8);
		}

		// each table against its directory entry (head without checkSumAdjustment), then the file
		static void AssertChecksums(Pdn pdn, byte[] f, int size)
		{
			for (int e = 12; e < 12 + 16 * U16(f, 4); e += 16)
			{
				int off = (int)U32(f, e + 8);
				// The directory checksum of head treats checkSumAdjustment, at offset 8 of the
				// table, as zero, so that value is subtracted from the computed sum.
				uint adj = Encoding.ASCII.GetString(f, e, 4) == "head" ? U32(f, off + 8) : 0;
				Assert.Equal(U32(f, e + 4), pdn.TableCheckSum(f, off, (int)U32(f, e + 12)) - adj);
			}
			// The adjustment makes the whole file sum to 0xB1B0AFBA.
			Assert.Equal(0xb1b0afbau, pdn.TableCheckSum(f, 0, size));
		}

		internal static byte[] Font(string name)
		{
			return File.ReadAllBytes("/usr/share/fonts/truetype/liberation/" + name);
		}

		[Fact]
		public void TrueTypeFileIsValidatedAndItsStyleRead()
		{
			Pdn pdn = new Pdn();
			byte[] bold = Font("LiberationSans-Bold.ttf");
			byte[] italic = Font("LiberationSerif-Italic.ttf");
			bool IsBold, IsItalic;
			Assert.True(pdn.GetFontProps(bold, out IsBold, out IsItalic));
			Assert.True(IsBold);
			Assert.False(IsItalic);
			Assert.True(pdn.GetFontProps(italic, out IsBold, out IsItalic));
			Assert.False(IsBold);
			Assert.True(IsItalic);

			byte[] glyphs = new byte[256];
			ushort[] text = Array.ConvertAll("Due: $30".ToCharArray(), c => (ushort)c);
			Assert.True(pdn.ValidateFontData(IntPtr.Zero, bold, bold.Length, text, text.Length, glyphs, new COp.LOGFONT()));
			ushort[] cjk = { 'A', 0x4e00 };
			Assert.False(pdn.ValidateFontData(IntPtr.Zero, bold, bold.Length, cjk, 2, glyphs, new COp.LOGFONT()));
		}

		[Fact]
		public void SubsetKeepsTheGlyphsInUseWithValidChecksums()
		{
			Pdn pdn = new Pdn();
			byte[] orig = Font("LiberationSans-Regular.ttf");
			AssertChecksums(pdn, orig, orig.Length);

			pdn.FontFile = new[] { new pc.ClsFontFile { FontData = orig, FontDataSize = orig.Length } };
			pdn.TotalFontFiles = 1;
			// H, i and Aacute, a compound of A (36) and the acute (674)
			foreach (ushort g in new ushort[] { 129, 43, 76 })
				pdn.AddToGlyphTable(IntPtr.Zero, 0, g, 0xffff, 0xffff, 0xffff);
			Assert.True(pdn.CompressFontFile(0));
			byte[] sub = pdn.FontFile[0].FontData;
			int size = pdn.FontFile[0].FontDataSize;
			Assert.True(size < orig.Length / 4);

			// Glyph 0 is kept, along with the three glyphs added and the two components of glyph
			// 129.
			int[] used = { 0, 36, 43, 76, 129, 674 };
			int go = Table(orig, "glyf"), lo = Table(orig, "loca"), gs = Table(sub, "glyf"), ls = Table(sub, "loca");
			for (int g = 0; g < 681; g++)
			{
				// Short-format loca entries store offsets halved. Unused glyphs must shrink to
				// zero length, and used ones must keep their exact bytes.
				int a = 2 * U16(orig, lo + 2 * g), b = 2 * U16(orig, lo + 2 * g + 2);
				int c = 2 * U16(sub, ls + 2 * g), d = 2 * U16(sub, ls + 2 * g + 2);
				Assert.Equal(used.Contains(g) ? b - a : 0, d - c);
				Assert.Equal(orig.Skip(go + a).Take(d - c), sub.Skip(gs + c).Take(d - c));
			}
			ushort[] text = Array.ConvertAll("Hi \u00c1".ToCharArray(), x => (ushort)x);
			Assert.True(pdn.ValidateFontData(IntPtr.Zero, sub, size, text, text.Length, new byte[256], new COp.LOGFONT()));
			AssertChecksums(pdn, sub, size);
		}

		[Fact]
		public void ArabicAndIndicCharsEndAtTheirBlocks()
		{
			Pdn pdn = new Pdn();
			// Each value sits at one end of an accepted range or just outside it; 0x089F fails
			// even though 0x08FF passes.
			foreach (int c in new[] { 0x0600, 0x06ff, 0x0750, 0x08ff, 0xfb50, 0xfefc })
				Assert.True(pdn.HasArabicText(new ushort[] { 'a', (ushort)c }, 2));
			foreach (int c in new[] { 0x05ff, 0x0700, 0x089f, 0xfb4f, 0xfeff })
				Assert.False(pdn.HasArabicText(new ushort[] { 'a', (ushort)c }, 2));
			// A count of 1 limits the check to the first character.
			Assert.False(pdn.HasArabicText(new ushort[] { 'a', 0x0627 }, 1));

			Assert.False(pdn.IsIndianChar('\u08ff'));
			Assert.True(pdn.IsIndianChar('\u0900'));
			Assert.True(pdn.IsIndianChar('\u0d7f'));
			Assert.False(pdn.IsIndianChar('\u0d80'));
		}
	}
}
