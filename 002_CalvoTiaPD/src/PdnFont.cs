using System;
using System.Drawing;
using System.Drawing.Imaging;
using static CalvoTia.PD.pc;

namespace CalvoTia.PD
{
	public partial class Pdn : COp
	{
		internal int WriteFontObjects(int idx, IntPtr hDC) { throw new NotImplementedException(); }
		internal int GetUnicodeFontFile(ushort[] line, int count, out bool IsRotated, bool SingleByte, bool IsGlyphIndex) { throw new NotImplementedException(); }
		internal ushort GetGlyphIndex(IntPtr hDC, ushort chr) { throw new NotImplementedException(); }
		internal int UniscribeCharacterPlacement(IntPtr hDC, ushort[] line, int count, ushort[] OutString, IntPtr order, byte[] Class, IntPtr glyphs, ref int nGlyphs, int[] widths, int[] OffsetX, int[] OffsetY) { throw new NotImplementedException(); }
		internal bool HasArabicText(ushort[] line, int count) { throw new NotImplementedException(); }
		internal bool IsIndianChar(char c) { throw new NotImplementedException(); }
		internal byte[] GenerateCompressedFontData(int idx, int[] GlyphOff, int GlyphCount, out int FontDataSize) { throw new NotImplementedException(); }
		internal uint TableCheckSum(byte[] data, int offset, int len) { throw new NotImplementedException(); }
	}
}
