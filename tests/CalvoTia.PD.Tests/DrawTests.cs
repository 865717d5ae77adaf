/*
 * Plays hand-built metafile records through Pdn's drawing handlers and compares the PDF page
 * content each one emits. Page opens a page with empty object and handle tables. Run hands a
 * handler an unmanaged copy of int fields together with their byte count. ContentOf returns and
 * clears the content written since its last call, so each assertion sees only the steps just
 * before it.
 */
using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using CalvoTia.PD;
using Xunit;

namespace CalvoTia.PD.Tests
{
	public class DrawTests
	{
		/// <summary>
		/// Reinterprets a float's bits as an int, so float fields fit the int arrays that Run
		/// takes.
		/// </summary>
		static int F(float f)
		{
			return BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
		}

		static Pdn Page()
		{
			Pdn pdn = WriterTests.Doc(true, "");
			WriterTests.Page(pdn);
			pdn.ContentOf();
			pdn.MetaObject = new pc.StrMetaObject[64];
			pdn.HandleTableSize = 1;
			pdn.HandleTable = new pc.StrHandleTable[] { new pc.StrHandleTable() };
			return pdn;
		}

		static void Run(Func<int, IntPtr, bool> handler, params int[] data)
		{
			IntPtr p = ObjectTests.Record(data);
			Assert.True(handler(data.Length * 4, p));
			Marshal.FreeHGlobal(p);
		}

		[Fact]
		public void WindowAndViewportRecordsSetTheMapping()
		{
			Pdn pdn = new Pdn();
			IntPtr p = ObjectTests.Record(120, -40);
			// A single 8-byte record holding 120 and -40 is played both as the window origin and
			// as the viewport extent.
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
		public void EmfPlusRectanglesAreDrawnAndFilledWithStoredObjects()
		{
			Pdn pdn = Page();
			// pen 2: width 2, round join, dashed; its brush solid blue; pen 3: a hatch brush, red on transparent
			Run((n, p) => pdn.DoObject(0x0202, n, p), 0, 0, (1 << 3) | (1 << 5), 0, F(2f), 2, 1, 0, 0, unchecked((int)0xff0000ff));
			Run((n, p) => pdn.DoObject(0x0203, n, p), 0, 0, 0, 0, F(1f), 0, 1, 1, unchecked((int)0xffff0000), 0);

			Run((n, p) => pdn.DoDrawRects(2, n, p), 1, F(10), F(20), F(30.5f), F(40));
			// Y and height are negated on the page, so 10,20 with height 40 becomes "10 -20 30.5
			// -40 re".
			Assert.Equal("2 w 0 J 1 j [6 2 ] 0 d 0 0 1 RG 10 -20 30.5 -40 re S \r\n", pdn.ContentOf());
			// an inline colour, short rectangles
			Run((n, p) => pdn.DoFillRects(0x8000 | 0x4000, n, p), unchecked((int)0xffff0000), 2,
				1 | (2 << 16), 3 | (4 << 16), -1 & 0xffff, 6 | (7 << 16));
			Run((n, p) => pdn.DoFillRects(0, n, p), 2, 1, F(0), F(0), F(5), F(5));
			// alpha 0 and an object never stored paint nothing
			Run((n, p) => pdn.DoFillRects(0x8000, n, p), 0x00ffffff, 1, F(0), F(0), F(5), F(5));
			Run((n, p) => pdn.DoFillRects(0, n, p), 9, 1, F(0), F(0), F(5), F(5));
			// Flag 0x8000 makes the brush field an ARGB colour, and 0x4000 packs each rectangle as
			// 16-bit values, so -1 & 0xffff gives an x of -1. The zero-alpha fill and the slot-9
			// fill add nothing.
			Assert.Equal("1 0 0 rg 1 -2 3 -4 re -1 0 6 -7 re f \r\n0 0 1 rg 0 0 5 -5 re f \r\n", pdn.ContentOf());

			Run((n, p) => pdn.DoFillRects(0, n, p), 3, 1, F(0), F(0), F(8), F(8));
			Run((n, p) => pdn.DoFillRects(0, n, p), 3, 1, F(8), F(0), F(8), F(8));
			// Slot 3 holds a hatch brush, so both fills share one tiling pattern, P0.
			Assert.Equal("/Pattern cs /P0 scn 0 0 8 -8 re f \r\n/Pattern cs /P0 scn 8 0 8 -8 re f \r\n", pdn.ContentOf());
			Assert.Equal(1, pdn.TotalPatObjects);
			pdn.PageSx = pdn.PageSy = 0.75f;
			int obj = pdn.WritePatternObject(0);
			string s = pdn.PdcGetData();
			// The /Length of 28 counts "1 0 0 RG 1 w 4 0 m 4 8 l S" plus CR LF; the matrix carries
			// the page scale of 0.75.
			Assert.Contains(obj + " 0 obj\r\n<</Type/Pattern /PatternType 1 /PaintType 1 /TilingType 1 /BBox [0 0 8 8] /XStep 8 /YStep 8 " +
				"/Matrix [0.75 0 0 0.75 0 0] /Resources <<>> /Length 28>>\r\nstream\r\n1 0 0 RG 1 w 4 0 m 4 8 l S\r\n\r\nendstream", s);
		}

		[Fact]
		public void RegionIsFilledWithTheBrushItsRecordNames()
		{
			Pdn pdn = Page();
			// The fields are handle 3, style, and COLORREF 0x0000ff; a COLORREF keeps red in its
			// low byte.
			Run(pdn.DoCreateBrushIndirect, 3, 0, 0x0000ff, 0);
			Run(pdn.DoSelectObject, 3);
			Assert.Equal(4, pdn.HandleTableSize);
			Assert.Equal(3u, pdn.CurBrushIdx);
			// bounds, data size, brush, RGNDATA header (count 2), rectangles
			int[] rgn = { 0, 0, 25, 35, 64, 3, 32, 1, 2, 32, 0, 0, 25, 35, 0, 0, 10, 5, 20, 30, 25, 35 };
			Run(pdn.DoFillRgn, rgn);
			// Region rectangles are left, top, right, bottom, so 20,30,25,35 becomes "20 -30 5 -5
			// re".
			Assert.Equal("1 0 0 rg 0 0 10 -5 re 20 -30 5 -5 re f \r\n", pdn.ContentOf());

			// A deleted brush paints nothing and cannot be selected; a pen's handle leaves the brush.
			Run(pdn.DoDeleteObject, 3);
			Run(pdn.DoFillRgn, rgn);
			// Handles with the top bit set are stock objects: 7 is a pen and leaves the brush
			// alone, while 4 is a brush and replaces it.
			Run(pdn.DoSelectObject, unchecked((int)0x80000007));
			Assert.Equal(3u, pdn.CurBrushIdx);
			Run(pdn.DoSelectObject, unchecked((int)0x80000004));
			Assert.Equal(0x80000004u, pdn.CurBrushIdx);
			rgn[5] = unchecked((int)0x80000001);
			Run(pdn.DoFillRgn, rgn);
			// Stock object 1 is the light grey brush, 192/255 = 0.75294; the fill made after the
			// deletion wrote nothing.
			Assert.Equal("0.75294 0.75294 0.75294 rg 0 0 10 -5 re 20 -30 5 -5 re f \r\n", pdn.ContentOf());
		}

		[Fact]
		public void LinesAndShapesNeedNoDC()
		{
			Pdn pdn = Page();
			Assert.True(pdn.DoLineTo2(0, 10, 50, 10, 2, 0xff0000, 1));
			Assert.Equal("2 w 0 J 0 j [6 2 ] 0 d 0 0 1 RG 0 -10 m 50 -10 l S \r\n", pdn.ContentOf());

			Assert.True(pdn.WriteShape(new pc.StrPdfShape { type = pc.StrPdfShape.TypeEllipse, width = 20, height = 10,
				filled = true, FillColor = 0xff }));
			string s = pdn.ContentOf();
			// Each control point adds 0.5522847 times the radius, so -5 + 2.76142 = -2.23858 and
			// 10 + 5.52285 = 15.52285.
			Assert.StartsWith("1 0 0 rg 20 -5 m 20 -2.23858 15.52285 0 10 0 c ", s);
			Assert.EndsWith(" 20 -5 c h f \r\n", s);

			Assert.True(pdn.WriteShape(new pc.StrPdfShape { type = 1, x = 5, y = 6, width = 7, height = 8, LineWidth = 1 }));
			Assert.Equal("1 w 0 J 0 j 0 0 0 RG 5 -6 7 -8 re S \r\n", pdn.ContentOf());
		}
	}

	static class DrawTestExt
	{
		// The page content written since the last call.
		internal static string ContentOf(this Pdn pdn)
		{
			pdn.FlushPdfLine(pdn.pPdf);
			string s = new string(pdn.pPdf.pContent, 0, pdn.pPdf.ContentLen);
			pdn.pPdf.ContentLen = 0;
			// Pending line text is flushed first, and runs of eight spaces are dropped from the
			// result.
			return s.Replace("        ", "");
		}
	}
}
