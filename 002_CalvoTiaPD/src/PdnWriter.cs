using System;
using System.Drawing;
using System.Drawing.Imaging;
using static CalvoTia.PD.pc;

namespace CalvoTia.PD
{
	public partial class Pdn : COp
	{
		internal bool PdfNewDoc() { throw new NotImplementedException(); }
		internal int BeginPdfObject() { throw new NotImplementedException(); }
		internal bool BeginPdfObject2(int obj) { throw new NotImplementedException(); }
		internal bool EndPdfObject() { throw new NotImplementedException(); }
		internal bool BeginPdfDict() { throw new NotImplementedException(); }
		internal bool EndPdfDict() { throw new NotImplementedException(); }
		internal bool WritePdfText(ClsPdfOut p, string text, bool CrLf) { throw new NotImplementedException(); }
		internal bool WritePdfText(ClsPdfOut p, byte[] text, int count, bool CrLf) { throw new NotImplementedException(); }
		internal bool WritePdfTextCrLf(ClsPdfOut p, string text, bool CrLf) { throw new NotImplementedException(); }
		internal bool WritePdfDict(string key, string value, int flags, bool CrLf, int obj) { throw new NotImplementedException(); }
		internal bool WritePdfDictU(string key, string value, int flags, bool CrLf, int obj) { throw new NotImplementedException(); }
		internal bool WritePdfString(string text, bool CrLf, int obj) { throw new NotImplementedException(); }
		internal bool WritePdfHexString(byte[] data, int len) { throw new NotImplementedException(); }
		internal bool PutPdfHexChar(ClsPdfOut p, char c) { throw new NotImplementedException(); }
		internal bool FlushPdfLine(ClsPdfOut p) { throw new NotImplementedException(); }
		internal bool FlushPdfLineNoCrLf(ClsPdfOut p) { throw new NotImplementedException(); }
		internal bool FlushPdfField(ClsPdfOut p) { throw new NotImplementedException(); }
		internal bool FlushPdfResource(ClsPdfOut p) { throw new NotImplementedException(); }
		internal int InsertPdfString(ClsPdfOut p, int offset, string text) { throw new NotImplementedException(); }
		internal bool PdcSaveFile(string name) { throw new NotImplementedException(); }
		internal byte[] PdcGetBytes() { throw new NotImplementedException(); }
		internal string PdcGetData() { throw new NotImplementedException(); }
		internal string GetDate(string date, bool PdfFormat) { throw new NotImplementedException(); }
		internal int WriteMetaObject(string author, string producer, string title, string subject, string keywords, string CreDate, string ModDate) { throw new NotImplementedException(); }
		internal byte[] GetColorProfileBin() { throw new NotImplementedException(); }
		internal bool PushState() { throw new NotImplementedException(); }
		internal bool PopState() { throw new NotImplementedException(); }
		internal bool WriteColor(uint color, bool stroke) { throw new NotImplementedException(); }
		internal bool WriteColor2(uint color, bool stroke, bool array) { throw new NotImplementedException(); }
		internal bool BeginNonStruct() { throw new NotImplementedException(); }
		internal bool EndNonStruct() { throw new NotImplementedException(); }
		internal int TwipsToScrX(int x) { throw new NotImplementedException(); }
		internal int TwipsToScrY(int y) { throw new NotImplementedException(); }
		internal IntPtr GetMetaDC() { throw new NotImplementedException(); }
		public bool PdcDrawMetafile(Metafile meta, int DpiX, int DpiY) { throw new NotImplementedException(); }
		public bool PdcEndPage() { throw new NotImplementedException(); }
		internal bool SetLinkBase(int idx) { throw new NotImplementedException(); }
		internal int WriteOutlineObj() { throw new NotImplementedException(); }
		internal bool WriteHlinkObj() { throw new NotImplementedException(); }
		internal bool WriteEmbedFileData(int idx) { throw new NotImplementedException(); }
		internal bool PrintError(int code, string text) { throw new NotImplementedException(); }
	}
}
