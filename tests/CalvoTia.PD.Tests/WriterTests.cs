/*
 * Tests of PDF output: Doc prepares a document with two object numbers reserved, Page opens the
 * page content stream inside a saved state, and Comment sends a record to DoMetafileProc as a GDI
 * comment. Each test writes through Pdn and checks the text PdcGetData returns, with Stream
 * cutting out a stream's data by its /Length.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using CalvoTia.PD;
using Xunit;

namespace CalvoTia.PD.Tests
{
	public class WriterTests
	{
		// What PdcStartDoc and PdcStartPage set up past their GDI calls: a letter page at 96 dpi.
		internal static Pdn Doc(bool caching, string file)
		{
			// Page sizes are in twips: 12240 / 20 = 612 and 15840 / 20 = 792 points, the MediaBox
			// asserted later. The two reserved numbers take objects 1 and 2, so the first object a
			// test begins is 3.
			Pdn pdn = new Pdn();
			pdn.InWebServer = true;
			pdn.DoCaching = caching;
			pdn.OutFile = file;
			pdn.ScrResX = pdn.ScrResY = 96;
			pdn.MetaLogResX = pdn.MetaLogResY = 300;
			pdn.pPdf = new pc.ClsPdfOut();
			Assert.True(pdn.PdfNewDoc());
			pdn.ObjResource = ++pdn.pPdf.TotalObjects;
			pdn.ObjPageTable = ++pdn.pPdf.TotalObjects;
			pdn.PageWidth = 12240;
			pdn.PageHeight = 15840;
			return pdn;
		}

		internal static void Page(Pdn pdn)
		{
			// StreamType 1 is the page content, and indents 8 gives the eight leading spaces seen
			// in the streams asserted below.
			pdn.pPdf.StreamType = 1;
			pdn.pPdf.indents = 8;
			pdn.WritePdfText(pdn.pPdf, "q ", false);
			pdn.PushState();
		}

		internal static bool Comment(Pdn pdn, object rec)
		{
			// The block holds a 4-byte size and then the structure, and size + 4 is passed as the
			// record length.
			int size = Marshal.SizeOf(rec);
			IntPtr p = Marshal.AllocHGlobal(size + 4);
			Marshal.WriteInt32(p, size);
			Marshal.StructureToPtr(rec, p + 4, false);
			bool ret = pdn.DoMetafileProc(EmfPlusRecordType.EmfGdiComment, 0, size + 4, p, null);
			Marshal.FreeHGlobal(p);
			return ret;
		}

		// The data of stream object obj, checked against its /Length and "endstream".
		static string Stream(string s, int obj)
		{
			// After the object header it parses /Length up to >> and skips the 8 chars of stream
			// and CRLF; endstream must then follow at exactly len.
			int at = s.IndexOf(obj + " 0 obj\r\n");
			int l = s.IndexOf("/Length ", at) + 8;
			int len = int.Parse(s.Substring(l, s.IndexOf(">>", l) - l));
			at = s.IndexOf("stream\r\n", at) + 8;
			Assert.Equal("\r\nendstream\r\nendobj", s.Substring(at + len, 19));
			return s.Substring(at, len);
		}

		static byte[] Sign(string sign)
		{
			return new byte[] { (byte)sign[0], (byte)sign[1], 0, 0 };
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void ObjectsAndStringsLandAtTheOffsetsTheXrefReads(bool caching)
		{
			string file = Path.GetTempFileName();
			Pdn pdn = Doc(caching, file);
			pc.ClsPdfOut p = pdn.pPdf;
			int obj = pdn.BeginPdfObject();
			pdn.BeginPdfDict();
			// Title shows escapes for parentheses, backslash and CR; Subject becomes UTF-16BE hex
			// after FEFF, and Author comes out in that hex form too.
			pdn.WritePdfDict("Title", "a(b)\\c\r", 0, true, obj);
			pdn.WritePdfDictU("Subject", "\u03a9\u20ac", 0, true, obj);
			pdn.WritePdfDict("Author", "Z\u0142", 0, false, obj);
			pdn.EndPdfDict();
			pdn.EndPdfObject();
			pdn.BeginPdfObject2(obj + 1);
			pdn.WritePdfText(p, "/Type/Sig", false);
			pdn.FlushPdfLineNoCrLf(p);
			// at is just past /Type/Sig; the ten spaces after it are room that InsertPdfString
			// overwrites when output is cached.
			int at = p.BufIndex;
			pdn.WritePdfText(p, "          ", true);
			pdn.EndPdfObject();
			if (caching)
				Assert.Equal(at + 6, pdn.InsertPdfString(p, at, "[0 1] "));
			string s = pdn.PdcGetData();
			File.Delete(file);

			Assert.StartsWith("%PDF-1.4\r\n", s);
			Assert.Equal("3 0 obj\r\n<<\r\n  /Title (a\\(b\\)\\\\c\\r)\r\n  /Subject <FEFF03A920AC>\r\n  /Author <FEFF005A0142>\r\n>>\r\nendobj\r\n",
				s.Substring(p.pObjectLoc[2], s.IndexOf("4 0 obj") - p.pObjectLoc[2]));
			Assert.Equal("4 0 obj", s.Substring(p.pObjectLoc[3], 7));
			// at - 9 is where the 9-char /Type/Sig starts, and 21 = 9 + 10 + CRLF, so the insert
			// overwrote spaces without lengthening the line.
			Assert.Equal(caching ? "/Type/Sig[0 1]     \r\n" : "/Type/Sig          \r\n", s.Substring(at - 9, 21));
			Assert.Equal(s.Length, p.BufIndex);
		}

		[Fact]
		public void DatesAreReadMonthFirst()
		{
			Pdn pdn = new Pdn();
			Assert.Equal("D:20140702000000", pdn.GetDate("07/02/2014", true));
			Assert.Equal("2014-07-02T00:00:00", pdn.GetDate("07/02/2014", false));
			Assert.StartsWith("D:" + DateTime.Now.Year, pdn.GetDate(null, true));
		}

		[Fact]
		public void BookmarkAndLinkCommentsBecomeOutlineAndLinkObjects()
		{
			Pdn pdn = Doc(true, "");
			pc.ClsPdfOut p = pdn.pPdf;
			Page(pdn);
			// Bookmark y counts down from the top of the 792-point page: 72 gives 720 and 144
			// gives 648 in the Dest entries.
			Assert.True(Comment(pdn, new pc.StrPdfBkm { sign = Sign("TE"), level = 0, y = 72, text = "Chapter (1)" }));
			Assert.True(Comment(pdn, new pc.StrPdfBkm { sign = Sign("TE"), level = 1, y = 144, text = "Section" }));
			Assert.True(Comment(pdn, new pc.StrPdfBkm { sign = Sign("TE"), level = 0, y = 0, text = "End" }));
			// The rect flips y the same way, from 792 - 100 - 20 = 672 to 692, with 72 + 144 =
			// 216; the relative b.htm then comes out under this link's directory.
			Assert.True(Comment(pdn, new pc.StrPdfHlink { sign = Sign("LN"), x = 72, y = 100, width = 144, height = 20, link = "http://example.com/docs/a.htm" }));
			Assert.True(Comment(pdn, new pc.StrPdfHlink { sign = Sign("LN"), x = 0, y = 0, width = 10, height = 10, link = "b.htm" }));
			Assert.True(pdn.PdcEndPage());
			// The three bookmarks are written right before the outline root, so b, b + 1 and b + 2
			// are Chapter, Section and End.
			int root = pdn.WriteOutlineObj(), b = root - 3;
			pdn.WriteHlinkObj();
			string s = pdn.PdcGetData();

			Assert.Equal(1, p.TotalPages);
			// Contents is object 3, the links are 4 and 5, and the page is 6, which the Dests
			// point to.
			Assert.Contains("/Contents 3 0 R\r\n  /MediaBox [0 0 612 792]\r\n  /Annots [4 0 R 5 0 R]\r\n", s);
			Assert.Equal("        q Q\r\n", Stream(s, 3));
			Assert.Contains(root + " 0 obj\r\n<</Type/Outlines /First " + b + " 0 R /Last " + (b + 2) + " 0 R /Count 3>>", s);
			Assert.Contains(b + " 0 obj\r\n<<\r\n  /Title (Chapter \\(1\\))\r\n  /Parent " + root + " 0 R /Next " + (b + 2) +
				" 0 R /First " + (b + 1) + " 0 R /Last " + (b + 1) + " 0 R /Count 1\r\n  /Dest [6 0 R /XYZ 0 720 0]", s);
			Assert.Contains("/Parent " + b + " 0 R\r\n  /Dest [6 0 R /XYZ 0 648 0]", s);
			Assert.Contains("/Parent " + root + " 0 R /Prev " + b + " 0 R\r\n", s);
			Assert.Contains("4 0 obj\r\n<<\r\n  /Type/Annot /Subtype/Link /F 4 /Border [0 0 0]\r\n  /Rect [72 672 216 692]\r\n" +
				"  /A <</S/URI /URI (http://example.com/docs/a.htm)>>\r\n>>", s);
			Assert.Contains("/URI (http://example.com/docs/b.htm)>>", s);
		}

		[Fact]
		public void FieldCommentsBeginAndEndAFieldStream()
		{
			Pdn pdn = Doc(true, "");
			pc.ClsPdfOut p = pdn.pPdf;
			Page(pdn);
			pdn.WritePdfText(p, "0 g ", false);
			Assert.True(Comment(pdn, new pc.StrPdfField { sign = Sign("FL"), begin = true, x = 100, y = 72, width = 216, height = 72, type = 2 }));
			pdn.WritePdfText(p, "BT ET", true);

			// The begin record switched to stream type 3 and stored y as 792 - 72 = 720; text
			// written before it stayed in the page content, and the field's matrix scales by 0.75,
			// which is 72 / 96.
			Assert.Equal(3, p.StreamType);
			Assert.Equal(1, pdn.TotalPdfFields);
			Assert.Equal(720, pdn.PdfField[0].y);
			Assert.EndsWith("q 0 g \r\n", new string(p.pContent, 0, p.ContentLen));
			Assert.StartsWith("        q 0.75 0 0 0.75 -100 144 cm \r\n", new string(p.pField, 0, p.FieldLen));
			Assert.True(Comment(pdn, new pc.StrPdfField { sign = Sign("FL") }));
			Assert.Equal(1, p.StreamType);
			Assert.True(pdn.PdcEndPage());
			string s = pdn.PdcGetData();
			Assert.Contains(pdn.PdfField[0].obj + " 0 obj\r\n<</Type/XObject /Subtype/Form /BBox [0 0 216 72] ", s);
			Assert.EndsWith("q BT ET\r\n        Q\r\n        Q\r\n", Stream(s, pdn.PdfField[0].obj));
			Assert.Contains("/Annots [" + pdn.PdfField[0].ObjField + " 0 R]", s);
		}

		[Fact]
		public void ArchivalMetadataNamesItsLevel()
		{
			Pdn pdn = Doc(true, "");
			// PdcStartDoc's cascade for PDF/A-2b, with PDF/UA
			pdn.PdfA2b = pdn.PdfA = pdn.PdfA1b = pdn.PdfUA = true;
			int obj = pdn.WriteMetaObject("A", "P", "T", "S", "K", null, null);
			Assert.Contains("<pdfaid:part>2</pdfaid:part>\n<pdfaid:conformance>B</pdfaid:conformance>\n<pdfuaid:part>1</pdfuaid:part>\n</rdf:Description>",
				Stream(pdn.PdcGetData(), obj));
		}

		[Fact]
		public void FontAttributesTakeTheColoursOfTheirOwnRuns()
		{
			Pdn pdn = Doc(true, "");
			// font 0 only drawn by glyph index, so no marked run uses it; one red run in font 1
			pdn.font = new[] { new pc.ClsPdfFont(), new pc.ClsPdfFont(), null };
			pdn.font[0].lFont.lfFaceName = "Liberation Sans";
			pdn.font[1].lFont.lfFaceName = "Liberation Serif";
			pdn.TotalFonts = 2;
			// TextColor 0xff becomes [1 0 0], so its low byte is red; PointSize2 24 gives FontSize
			// 12, and the face name loses its space.
			pdn.mcid = new pc.ClsMcid[] { new pc.ClsMcid { FontId = 1, TextColor = 0xff, BkColor = 0xffffff, PointSize2 = 24 }, null, null };
			pdn.TotalMcids = 1;
			pdn.WriteStructTreeObject();
			string s = pdn.PdcGetData();
			// pObjectLoc[AttribObj - 1] is where font 1's attribute object starts; nothing before
			// it, font 0's output included, may carry a text colour.
			Assert.DoesNotContain("/TextColor", s.Substring(0, pdn.pPdf.pObjectLoc[pdn.font[1].AttribObj - 1]));
			Assert.Contains("(LiberationSerif)\r\n /FontSize 12 /FontStyle/Normal /FontWeight 0/O/Layout/StrikeOut/N/TextColor[1 0 0] /BackgroundColor[1 1 1] /Italic", s);
		}

		[Fact]
		public void ParagraphSpacingIsInPointsAndAnOrphanHangsUnderThePart()
		{
			Pdn pdn = Doc(true, "");
			// a first paragraph one level down: no element above it to be its parent
			pdn.ele = new[] { new pc.ClsPdfElem { level = 1, line = 1, SpaceBefore = 240, SpaceAfter = 120, FirstMcid = -1 } };
			pdn.TotalEles = 1;
			pdn.WriteStructTreeObject();
			string s = pdn.PdcGetData();
			int obj = pdn.ele[0].obj;
			// Spacing is divided by 20: 240 gives SpaceBefore 12 and 120 gives SpaceAfter 6.
			Assert.Contains("/SpaceAfter 6/SpaceBefore 12/", s);
			Assert.Contains(obj + " 0 obj\r\n<</Type/StructElem/S/P /A " + pdn.ele[0].AttribObj + " 0 R \r\n/P " + (obj + 1) + " 0 R >>", s);
			// The Part takes the next object number and lists the paragraph as its kid.
			Assert.Contains((obj + 1) + " 0 obj\r\n<</Type/StructElem/S/Part /K[ " + obj + " 0 R ]", s);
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
	}
}
