using System;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using CalvoTia.PD;
using Xunit;

namespace CalvoTia.PD.Tests
{
	public class JoinTests
	{
		internal static IntPtr Record(params int[] values)
		{
			IntPtr p = Marshal.AllocHGlobal(values.Length * 4 + 4);
			Marshal.Copy(values, 0, p, values.Length);
			return p;
		}

		[Fact]
		public void WindowAndViewportRecordsSetTheMapping()
		{
			Pdn pdn = new Pdn();
			IntPtr p = Record(120, -40);
			Assert.True(pdn.DoMetafileProc(EmfPlusRecordType.EmfSetWindowOrgEx, 0, 8, p, null));
			Assert.True(pdn.DoMetafileProc(EmfPlusRecordType.EmfSetViewportExtEx, 0, 8, p, null));
			Marshal.FreeHGlobal(p);
			Assert.Equal(120, pdn.WinOrgX);
			Assert.Equal(-40, pdn.WinOrgY);
			Assert.Equal(120, pdn.VpExtX);
			Assert.Equal(-40, pdn.VpExtY);
			Assert.True(pdn.WriteMatrix);
			Assert.Equal(2, pdn.RecNo);
		}

		[Fact]
		public void PenObjectIsFollowedByItsBrush()
		{
			Pdn pdn = new Pdn();
			pdn.MetaObject = new pc.StrMetaObject[64];
			// pen: version, type, flags (bit 3: line join), unit, width, join; brush: version, solid, colour
			IntPtr p = Record(0, 0, 1 << 3, 2, BitConverter.ToInt32(BitConverter.GetBytes(2.5f), 0), 2, 0, 0, 0x7f102030);
			Assert.True(pdn.DoObject(0x0200 | 3, 36, p));
			Marshal.FreeHGlobal(p);
			Assert.True(pdn.MetaObject[3].InUse);
			Assert.Equal(2.5f, pdn.MetaObject[3].PenWidth);
			Assert.Equal(2, pdn.MetaObject[3].LineJoin);
			Assert.Equal(0, pdn.MetaObject[3].BrushType);
			Assert.Equal(0x7f102030u, pdn.MetaObject[3].BrushColor);
		}

		[Fact]
		public void StructureElementsAreSortedAndLinked()
		{
			Pdn pdn = new Pdn();
			int[] lines = { 5, 1, 2, 3 };
			int[] levels = { 1, 0, 1, 2 };
			pdn.ele = new pc.ClsPdfElem[4];
			for (int i = 0; i < 4; i++)
				pdn.ele[i] = new pc.ClsPdfElem { line = lines[i], level = levels[i] };
			pdn.TotalEles = 4;
			pdn.SortStructEleTable();
			Assert.Equal(new[] { 1, 2, 3, 0 }, Array.ConvertAll(pdn.ele, x => x.UnsortedIdx));
			Assert.Equal(new[] { -1, 0, 1, 0 }, Array.ConvertAll(pdn.ele, x => x.parent));
			Assert.Equal(1, pdn.ele[0].FirstChild);
			Assert.Equal(3, pdn.ele[0].LastChild);
		}

		[Fact]
		public void LanguageCodesMapToTags()
		{
			Pdn pdn = new Pdn();
			Assert.Equal("en-US", pdn.GetLangId(0x0409));
			Assert.Equal("es-ES", pdn.GetLangId(0x0c0a));
			Assert.Equal("fr-015", pdn.GetLangId(0xe40c));
			Assert.Equal("", pdn.GetLangId(0x7777));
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
	}
}
