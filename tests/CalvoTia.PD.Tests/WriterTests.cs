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
			pdn.pPdf.StreamType = 1;
			pdn.pPdf.indents = 8;
			pdn.WritePdfText(pdn.pPdf, "q ", false);
			pdn.PushState();
		}

		internal static bool Comment(Pdn pdn, object rec)
		{
			int size = Marshal.SizeOf(rec);
			IntPtr p = Marshal.AllocHGlobal(size + 4);
			Marshal.WriteInt32(p, size);
			Marshal.StructureToPtr(rec, p + 4, false);
			bool ret = pdn.DoMetafileProc(EmfPlusRecordType.EmfGdiComment, 0, size + 4, p, null);
			Marshal.FreeHGlobal(p);
			return ret;
		}

		static string Text(char[] data, int len)
		{
			return new string(data, 0, len);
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
			pdn.WritePdfDict("Title", "a(b)\\c\r", 0, true, obj);
			pdn.WritePdfDictU("Subject", "\u03a9\u20ac", 0, true, obj);
			pdn.WritePdfDict("Author", "Z\u0142", 0, false, obj);
			pdn.EndPdfDict();
			pdn.EndPdfObject();
			pdn.BeginPdfObject2(obj + 1);
			pdn.WritePdfText(p, "/Type/Sig", false);
			pdn.FlushPdfLineNoCrLf(p);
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
	}
}
