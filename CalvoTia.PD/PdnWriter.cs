using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows.Forms;
using static CalvoTia.PD.pc;

namespace CalvoTia.PD
{
	public partial class Pdn : COp
	{
		int PageFirstBkm;	// the first bookmark of the page being drawn

		////////////////////////////////////////////////////////////////
		// Output buffer
		////////////////////////////////////////////////////////////////
		internal bool PdfNewDoc()
		{
			ClsPdfOut p = pPdf;

			p.buf = new byte[65536];
			p.line = new byte[256];
			p.flags = 1;	// at the start of a line
			p.pObjectLoc = new int[100];
			p.pPageObj = new int[10];

			// Without caching the document goes to the file as its objects end.
			if (!PropDoCaching && !String.IsNullOrEmpty(OutFile))
			{
				try
				{
					p.oFile = new FileStream(OutFile, FileMode.Create, FileAccess.Write);
				}
				catch (Exception e)
				{
					return PrintError(40, e.Message);
				}
			}

			WritePdfText(p, PdfA2b ? "%PDF-1.7" : (encrypt && DoAes ? "%PDF-1.6" : "%PDF-1.4"), true);
			if (PropBinaryHint || PdfA1b)
				WritePdfText(p, "%\u00e2\u00e3\u00cf\u00d3", true);
			return true;
		}

		/// <summary>
		/// Appends bytes to the stream that StreamType selects.
		/// </summary>
		void PutPdfData(ClsPdfOut p, byte[] data, int count)
		{
			int k;

			if (p.StreamType == 1)
				p.pContent = PutPdfChars(p.pContent, ref p.ContentLen, data, count);
			else if (p.StreamType == 2)
				p.pResource = PutPdfChars(p.pResource, ref p.ResourceLen, data, count);
			else if (p.StreamType == 3)
			{
				p.pField = PutPdfChars(p.pField, ref p.FieldLen, data, count);
				p.FieldMaxLen = p.pField.Length;
			}
			else
			{
				k = p.BufIndex - p.BufBase;
				if (k + count > p.buf.Length)
					p.buf = ReAlloc(p.buf, 2 * (k + count));
				Array.Copy(data, 0, p.buf, k, count);
				p.BufIndex += count;
			}
		}

		char[] PutPdfChars(char[] dest, ref int len, byte[] data, int count)
		{
			int i;

			if (dest == null || len + count > dest.Length)
				dest = ReAlloc(dest, 2 * (len + count) + 256);
			for (i = 0; i < count; i++)
				dest[len++] = (char)data[i];
			return dest;
		}

		/// <summary>
		/// Appends stream data as it is, after the pending text, to the stream StreamType selects.
		/// </summary>
		void PutPdfRaw(ClsPdfOut p, char[] data, int len)
		{
			int i;
			byte[] d = new byte[len];

			for (i = 0; i < len; i++)
				d[i] = (byte)data[i];
			FlushPdfLineNoCrLf(p);
			PutPdfData(p, d, len);
			ResetUintFlag(ref p.flags, 1);
		}

		////////////////////////////////////////////////////////////////
		// Objects
		////////////////////////////////////////////////////////////////
		internal int BeginPdfObject()
		{
			pPdf.TotalObjects++;
			BeginPdfObject2(pPdf.TotalObjects);
			return pPdf.TotalObjects;
		}

		/// <summary>
		/// Starts an object whose number is already counted in TotalObjects, and records its offset
		/// for the xref.
		/// </summary>
		internal bool BeginPdfObject2(int obj)
		{
			ClsPdfOut p = pPdf;

			FlushPdfLine(p);
			if (obj > p.pObjectLoc.Length)
				p.pObjectLoc = ReAlloc(p.pObjectLoc, 2 * obj);
			p.pObjectLoc[obj - 1] = p.BufIndex;
			return WritePdfTextCrLf(p, String.Format("{0} 0 obj", obj), true);
		}

		internal bool EndPdfObject()
		{
			ClsPdfOut p = pPdf;

			FlushPdfLine(p);
			WritePdfTextCrLf(p, "endobj", true);
			if (p.oFile != null)
			{
				try
				{
					p.oFile.Write(p.buf, 0, p.BufIndex - p.BufBase);
				}
				catch (Exception e)
				{
					return PrintError(41, e.Message);
				}
				p.BufBase = p.BufIndex;
			}
			return true;
		}

		internal bool BeginPdfDict()
		{
			WritePdfText(pPdf, "<<", true);
			pPdf.indents += 2;
			return true;
		}

		internal bool EndPdfDict()
		{
			FlushPdfLine(pPdf);
			pPdf.indents -= 2;
			return WritePdfText(pPdf, ">>", true);
		}

		////////////////////////////////////////////////////////////////
		// Text
		////////////////////////////////////////////////////////////////
		internal bool WritePdfText(ClsPdfOut p, string text, bool CrLf)
		{
			int i;
			byte[] d = new byte[text.Length];

			for (i = 0; i < text.Length; i++)
				d[i] = (byte)text[i];
			return WritePdfText(p, d, d.Length, CrLf);
		}

		/// <summary>
		/// Adds text to the pending line, the line's first text after its indent; CrLf ends the
		/// line.
		/// </summary>
		internal bool WritePdfText(ClsPdfOut p, byte[] text, int count, bool CrLf)
		{
			int i;

			if (p.LineLen + count + p.indents + 2 > p.line.Length)
				p.line = ReAlloc(p.line, 2 * (p.LineLen + count + p.indents + 2));
			if (True(p.flags & 1))
			{
				ResetUintFlag(ref p.flags, 1);
				for (i = 0; i < p.indents; i++)
					p.line[p.LineLen++] = (byte)' ';
			}
			Array.Copy(text, 0, p.line, p.LineLen, count);
			p.LineLen += count;
			if (CrLf)
				FlushPdfLine(p);
			return true;
		}

		/// <summary>
		/// Text without an indent before it, as "stream" and "n 0 obj" need.
		/// </summary>
		internal bool WritePdfTextCrLf(ClsPdfOut p, string text, bool CrLf)
		{
			ResetUintFlag(ref p.flags, 1);
			return WritePdfText(p, text, CrLf);
		}

		/// <summary>
		/// Ends the pending line with CR/LF; nothing when a CR was written and no text followed.
		/// </summary>
		internal bool FlushPdfLine(ClsPdfOut p)
		{
			if (True(p.flags & 1) && p.LineLen == 0)
				return true;
			p.line[p.LineLen++] = (byte)'\r';
			p.line[p.LineLen++] = (byte)'\n';
			PutPdfData(p, p.line, p.LineLen);
			p.LineLen = 0;
			p.flags |= 1;
			return true;
		}

		internal bool FlushPdfLineNoCrLf(ClsPdfOut p)
		{
			if (p.LineLen > 0)
			{
				PutPdfData(p, p.line, p.LineLen);
				p.LineLen = 0;
				ResetUintFlag(ref p.flags, 1);
			}
			return true;
		}

		internal bool FlushPdfField(ClsPdfOut p)
		{
			PutPdfRaw(p, p.pField, p.FieldLen);
			return true;
		}

		internal bool FlushPdfResource(ClsPdfOut p)
		{
			PutPdfRaw(p, p.pResource, p.ResourceLen);
			return true;
		}

		/// <summary>
		/// Overwrites the output at offset; returns the offset after the text.
		/// </summary>
		internal int InsertPdfString(ClsPdfOut p, int offset, string text)
		{
			int i;

			for (i = 0; i < text.Length; i++)
				p.buf[offset - p.BufBase + i] = (byte)text[i];
			return offset + text.Length;
		}

		internal bool WritePdfDict(string key, string value, int flags, bool CrLf, int obj)
		{
			WritePdfText(pPdf, "/" + key + " ", false);
			return WritePdfString(value, CrLf, obj);
		}

		internal bool WritePdfDictU(string key, string value, int flags, bool CrLf, int obj)
		{
			WritePdfText(pPdf, "/" + key + " ", false);
			return WritePdfStringData(UnicodeBytes(value), true, CrLf, obj);
		}

		/// <summary>
		/// A literal string; text beyond Latin-1 goes as Unicode.
		/// </summary>
		internal bool WritePdfString(string text, bool CrLf, int obj)
		{
			int i;
			byte[] d = new byte[text.Length];

			for (i = 0; i < text.Length; i++)
			{
				if (text[i] > 0xff)
					return WritePdfStringData(UnicodeBytes(text), true, CrLf, obj);
				d[i] = (byte)text[i];
			}
			return WritePdfStringData(d, false, CrLf, obj);
		}

		byte[] UnicodeBytes(string text)
		{
			byte[] d = Encoding.BigEndianUnicode.GetBytes(text);
			byte[] u = new byte[d.Length + 2];

			u[0] = 0xfe;
			u[1] = 0xff;
			Array.Copy(d, 0, u, 2, d.Length);
			return u;
		}

		/// <summary>
		/// Writes the bytes as a string of object obj: hex when asked or when encrypted with the
		/// object's key, otherwise a literal with \ ( ) and line ends escaped.
		/// </summary>
		bool WritePdfStringData(byte[] data, bool hex, bool CrLf, int obj)
		{
			ClsPdfOut p = pPdf;
			int i, k, len = data.Length;
			char[] c;
			byte[] s;

			if (encrypt)
			{
				c = new char[len + 32 + 1];
				for (i = 0; i < len; i++)
					c[i] = (char)data[i];
				enc.EncryptString(c, ref len, obj, 0);
				data = new byte[len];
				for (i = 0; i < len; i++)
					data[i] = (byte)c[i];
				hex = true;
			}
			if (hex)
			{
				WritePdfHexString(data, len);
				return CrLf ? FlushPdfLine(p) : true;
			}
			s = new byte[2 * len + 2];
			k = 0;
			s[k++] = (byte)'(';
			for (i = 0; i < len; i++)
			{
				if (data[i] == '\\' || data[i] == '(' || data[i] == ')')
					s[k++] = (byte)'\\';
				else if (data[i] == '\r' || data[i] == '\n')
				{
					s[k++] = (byte)'\\';
					s[k++] = (byte)(data[i] == '\r' ? 'r' : 'n');
					continue;
				}
				s[k++] = data[i];
			}
			s[k++] = (byte)')';
			return WritePdfText(p, s, k, CrLf);
		}

		internal bool WritePdfHexString(byte[] data, int len)
		{
			ClsPdfOut p = pPdf;
			int i;

			WritePdfText(p, "<", false);
			for (i = 0; i < len; i++)
				PutPdfHexChar(p, (char)data[i]);
			return WritePdfText(p, ">", false);
		}

		internal bool PutPdfHexChar(ClsPdfOut p, char c)
		{
			char[] h = ToHex((byte)c);

			return WritePdfText(p, new byte[] { (byte)h[0], (byte)h[1] }, 2, false);
		}

		////////////////////////////////////////////////////////////////
		// Output
		////////////////////////////////////////////////////////////////
		internal bool PdcSaveFile(string name)
		{
			ClsPdfOut p = pPdf;
			FileStream f;

			FlushPdfLine(p);
			try
			{
				f = (p.oFile != null) ? p.oFile : new FileStream(name, FileMode.Create, FileAccess.Write);
				f.Write(p.buf, 0, p.BufIndex - p.BufBase);
				f.Close();
			}
			catch (Exception e)
			{
				return PrintError(41, e.Message);
			}
			if (p.oFile != null)
			{
				p.oFile = null;
				p.BufBase = p.BufIndex;
			}
			return true;
		}

		internal byte[] PdcGetBytes()
		{
			ClsPdfOut p = pPdf;
			string name;
			byte[] d;

			FlushPdfLine(p);
			if (p.oFile != null)
			{
				name = p.oFile.Name;
				if (!PdcSaveFile(name))
					return null;
				return File.ReadAllBytes(name);
			}
			d = new byte[p.BufIndex];
			Array.Copy(p.buf, d, p.BufIndex);
			return d;
		}

		/// <summary>
		/// The document as a string of one char a byte.
		/// </summary>
		internal string PdcGetData()
		{
			int i;
			byte[] d = PdcGetBytes();
			char[] c;

			if (d == null)
				return null;
			c = new char[d.Length];
			for (i = 0; i < d.Length; i++)
				c[i] = (char)d[i];
			return new string(c);
		}

		/// <summary>
		/// A date such as "07/02/2014" (month first; now when empty or unreadable) as a PDF date,
		/// or as an XMP date when not PdfFormat.
		/// </summary>
		internal string GetDate(string date, bool PdfFormat)
		{
			DateTime dt;

			if (date == null || !DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
				dt = DateTime.Now;
			return dt.ToString(PdfFormat ? "'D:'yyyyMMddHHmmss" : "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The XMP metadata stream with the document info; returns its object number.
		/// </summary>
		internal int WriteMetaObject(string author, string producer, string title, string subject, string keywords, string CreDate, string ModDate)
		{
			int i, obj;
			string s, id = "";
			byte[] d;
			char[] data;

			// the PDF/A part and conformance level, and the PDF/UA part
			if (PdfA1b)
				id = String.Format("<pdfaid:part>{0}</pdfaid:part>\n<pdfaid:conformance>{1}</pdfaid:conformance>\n",
					PdfA3 ? 3 : (PdfA2b ? 2 : 1), PdfA && !PdfA2b ? "A" : "B");
			if (PdfUA)
				id += "<pdfuaid:part>1</pdfuaid:part>\n";
			s = String.Format("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n" +
				"<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n" +
				"<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n" +
				"<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" " +
				"xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\" " +
				"xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\" xmlns:pdfuaid=\"http://www.aiim.org/pdfua/ns/id/\">\n" +
				"<dc:format>application/pdf</dc:format>\n" +
				"<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">{0}</rdf:li></rdf:Alt></dc:title>\n" +
				"<dc:creator><rdf:Seq><rdf:li>{1}</rdf:li></rdf:Seq></dc:creator>\n" +
				"<dc:description><rdf:Alt><rdf:li xml:lang=\"x-default\">{2}</rdf:li></rdf:Alt></dc:description>\n" +
				"<pdf:Producer>{3}</pdf:Producer>\n<pdf:Keywords>{4}</pdf:Keywords>\n" +
				"<xmp:CreatorTool>{5}</xmp:CreatorTool>\n<xmp:CreateDate>{6}</xmp:CreateDate>\n" +
				"<xmp:ModifyDate>{7}</xmp:ModifyDate>\n{8}</rdf:Description>\n</rdf:RDF>\n</x:xmpmeta>\n" +
				"<?xpacket end=\"w\"?>",
				SecurityElement.Escape(title ?? ""), SecurityElement.Escape(author ?? ""),
				SecurityElement.Escape(subject ?? ""), SecurityElement.Escape(producer ?? ""),
				SecurityElement.Escape(keywords ?? ""), SecurityElement.Escape(creator),
				GetDate(CreDate, false), GetDate(ModDate, false), id);
			d = Encoding.UTF8.GetBytes(s);
			data = new char[d.Length];
			for (i = 0; i < d.Length; i++)
				data[i] = (char)d[i];
			obj = BeginPdfObject();
			WritePdfStream(obj, "/Type/Metadata /Subtype/XML ", data, data.Length, false);
			EndPdfObject();
			return obj;
		}

		/// <summary>
		/// Writes the dictionary and data of stream object obj, compressed when asked and encrypted
		/// when encrypting, so that /Length is the length written.
		/// </summary>
		bool WritePdfStream(int obj, string dict, char[] data, int len, bool compress)
		{
			ClsPdfOut p = pPdf;
			int tmplen;
			char[] tmp;

			if (compress)
			{
				tmp = Deflate(data, len, out tmplen, false);
				// A zero length means deflate failed, and the data goes uncompressed.
				if (tmplen > 0)
				{
					data = tmp;
					len = tmplen;
					dict += "/Filter /FlateDecode ";
				}
			}
			if (encrypt && len > 0)
			{
				data = ReAlloc(data, len + 32 + 1);
				enc.EncryptString(data, ref len, obj, 0);
			}
			WritePdfText(p, String.Format("<<{0}/Length {1}>>", dict, len), true);
			WritePdfTextCrLf(p, "stream", true);
			PutPdfRaw(p, data, len);
			return WritePdfText(p, "\r\nendstream", true);
		}

		/// <summary>
		/// The bytes of the ICC profile that GetColorProfile gives as hex text.
		/// </summary>
		internal byte[] GetColorProfileBin()
		{
			int i;
			string[] hex = GetColorProfile().Split(new char[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			byte[] d = new byte[hex.Length];

			for (i = 0; i < hex.Length; i++)
				d[i] = Convert.ToByte(hex[i], 16);
			return d;
		}

		////////////////////////////////////////////////////////////////
		// Page state
		////////////////////////////////////////////////////////////////
		internal bool PushState()
		{
			ClsPdfOut p = pPdf;

			if (p.StateCount >= state.Length)
				state = ReAlloc(state, 2 * state.Length);
			if (state[p.StateCount] == null)
				state[p.StateCount] = new ClsState();
			state[p.StateCount].CurSx = CurSx;
			state[p.StateCount].CurSy = CurSy;
			state[p.StateCount].CurTx = CurTx;
			state[p.StateCount].CurTy = CurTy;
			p.StateCount++;
			return true;
		}

		internal bool PopState()
		{
			ClsPdfOut p = pPdf;

			if (p.StateCount == 0)
				return false;
			p.StateCount--;
			CurSx = state[p.StateCount].CurSx;
			CurSy = state[p.StateCount].CurSy;
			CurTx = state[p.StateCount].CurTx;
			CurTy = state[p.StateCount].CurTy;
			return true;
		}

		internal bool WriteColor(uint color, bool stroke)
		{
			return WriteColor2(color, stroke, false);
		}

		/// <summary>
		/// A COLORREF (0x00BBGGRR) as "r g b rg" ("RG" to stroke), or "r g b" alone inside an
		/// array.
		/// </summary>
		internal bool WriteColor2(uint color, bool stroke, bool array)
		{
			string s = String.Format("{0} {1} {2}", FloatToStr((color & 0xff) / 255f),
				FloatToStr(((color >> 8) & 0xff) / 255f), FloatToStr(((color >> 16) & 0xff) / 255f));

			if (!array)
				s += stroke ? " RG " : " rg ";
			return WritePdfText(pPdf, s, false);
		}

		/// <summary>
		/// In tagged output, opens an artifact for drawing that is not content; returns whether it
		/// did, so that EndNonStruct closes it.
		/// </summary>
		internal bool BeginNonStruct()
		{
			if (!PdfA && !tagged)
				return false;
			return WritePdfText(pPdf, "/Artifact BMC ", false);
		}

		internal bool EndNonStruct()
		{
			return WritePdfText(pPdf, "EMC ", false);
		}

		internal int TwipsToScrX(int x)
		{
			return MulDiv(x, ScrResX, 1440);
		}

		internal int TwipsToScrY(int y)
		{
			return MulDiv(y, ScrResY, 1440);
		}

		/// <summary>
		/// The memory DC that PdcDrawMetafile plays the records into.
		/// </summary>
		internal IntPtr GetMetaDC()
		{
			return hMetaDC;
		}
		////////////////////////////////////////////////////////////////
		// Pages
		////////////////////////////////////////////////////////////////
		/// <summary>
		/// Converts a metafile whose logical units are DpiX x DpiY to the inch into the page: its
		/// records are enumerated onto a memory DC whose device units are those logical units.
		/// </summary>
		public bool PdcDrawMetafile(Metafile meta, int DpiX, int DpiY)
		{
			ClsPdfOut p = pPdf;
			int start = p.StateCount;
			Rectangle rc;
			IntPtr hdc, bmp, OldBitmap;

			MetaLogResX = DpiX;
			MetaLogResY = DpiY;
			MetaSx = (float)ScrResX / MetaLogResX;
			MetaSy = (float)ScrResY / MetaLogResY;
			WritePdfText(p, "q ", false);
			PushState();
			WritePdfText(p, String.Format("{0} 0 0 {1} 0 0 cm ", FloatToStr(MetaSx), FloatToStr(MetaSy)), true);

			LastError = 0;
			metafile = meta;
			rc = meta.GetMetafileHeader().Bounds;
			hdc = Win32.GetDC(IntPtr.Zero);
			hMetaDC = Win32.CreateCompatibleDC(hdc);
			bmp = Win32.CreateCompatibleBitmap(hdc, rc.Width, rc.Height);
			OldBitmap = Win32.SelectObject(hMetaDC, bmp);
			MetaGr = Graphics.FromHdc(hMetaDC);
			MetaGr.EnumerateMetafile(meta, rc, new Graphics.EnumerateMetafileProc(PdcMetafileProc));
			MetaGr.Dispose();
			Win32.SelectObject(hMetaDC, OldBitmap);
			Win32.DeleteObject(bmp);
			Win32.DeleteDC(hMetaDC);
			hMetaDC = IntPtr.Zero;
			Win32.ReleaseDC(IntPtr.Zero, hdc);

			// Marked content and the states the metafile left open end with it.
			if (TagArtifact > 0)
				WritePdfText(p, "EMC ", true);
			TagArtifact = 0;
			while (p.StateCount > start)
			{
				WritePdfText(p, "Q", true);
				PopState();
			}
			return LastError == 0;
		}

		/// <summary>
		/// A record that DoMetafileProc did not play itself is played into the memory DC, so that
		/// the DC keeps the metafile's state.
		/// </summary>
		bool PdcMetafileProc(EmfPlusRecordType type, int flags, int DataSize, IntPtr pData, PlayRecordCallback callback)
		{
			bool ret = DoMetafileProc(type, flags, DataSize, pData, callback);
			byte[] d = null;

			if (!played)
			{
				if (pData != IntPtr.Zero)
				{
					d = new byte[DataSize];
					Marshal.Copy(pData, d, 0, DataSize);
				}
				metafile.PlayRecord(type, flags, DataSize, d);
			}
			return ret;
		}

		/// <summary>
		/// Writes the page's content stream and its page object, with the page's links and fields
		/// as annotations.
		/// </summary>
		public bool PdcEndPage()
		{
			ClsPdfOut p = pPdf;
			int i, obj;
			string s, annots = "";

			while (p.StateCount > 0)
			{
				WritePdfText(p, "Q", true);
				PopState();
			}
			FlushPdfLine(p);
			p.StreamType = 0;
			p.indents = 0;
			if (hRefDC != IntPtr.Zero)
				Win32.ReleaseDC(IntPtr.Zero, hRefDC);
			hRefDC = IntPtr.Zero;

			ObjContent = BeginPdfObject();
			WritePdfStream(ObjContent, "", p.pContent, p.ContentLen, PropCompressText);
			EndPdfObject();
			p.ContentLen = 0;

			// Links and widgets get their numbers here; WriteHlinkObj and PdcEndDoc write them.
			for (i = PageFirstLnk; i < TotalPdfLnks; i++)
			{
				PdfLnk[i].obj = ++p.TotalObjects;
				annots += PdfLnk[i].obj + " 0 R ";
			}
			for (i = PageFirstField; i < TotalPdfFields; i++)
			{
				PdfField[i].ObjField = -1;
				if (PdfField[i].type != 1 && PdfField[i].type != 2)
					continue;
				PdfField[i].ObjField = ++p.TotalObjects;
				annots += PdfField[i].ObjField + " 0 R ";
			}
			for (i = PageFirstBkm; i < TotalPdfBkms; i++)
				PdfBkm[i].page = p.TotalPages;

			obj = BeginPdfObject();
			if (p.TotalPages >= p.pPageObj.Length)
				p.pPageObj = ReAlloc(p.pPageObj, 2 * p.TotalPages);
			p.pPageObj[p.TotalPages] = obj;
			BeginPdfDict();
			WritePdfText(p, "/Type/Page", true);
			s = String.Format("/Parent {0} 0 R /Resources {1} 0 R /Contents {2} 0 R", ObjPageTable, ObjResource, ObjContent);
			WritePdfText(p, s, true);
			s = String.Format("/MediaBox [0 0 {0} {1}]", FloatToStr((float)PageWidth / cc.TWIP), FloatToStr((float)PageHeight / cc.TWIP));
			WritePdfText(p, s, true);
			if (annots.Length > 0)
				WritePdfText(p, "/Annots [" + annots.TrimEnd() + "]", true);
			if (PdfA || tagged)
				WritePdfText(p, String.Format("/StructParents {0} /Tabs/S", StructParentKey(p.TotalPages, -1)), true);
			EndPdfDict();
			EndPdfObject();

			p.TotalPages++;
			PageFirstLnk = TotalPdfLnks;
			PageFirstField = TotalPdfFields;
			PageFirstBkm = TotalPdfBkms;
			return true;
		}

		/// <summary>
		/// The parent tree key that WriteStructTreeObject gives a page (m -1) or a link mcid m on
		/// it: each page takes one key and then one for each link mcid on it.
		/// </summary>
		int StructParentKey(int page, int m)
		{
			int i, j, key = 0;

			for (i = 0; i < page; i++)
			{
				key++;
				for (j = 0; j < TotalMcids; j++)
					if (mcid[j].page == i && mcid[j].IsLink)
						key++;
			}
			if (m < 0)
				return key;
			key++;
			for (j = 0; j < m; j++)
				if (mcid[j].page == page && mcid[j].IsLink)
					key++;
			return key;
		}

		////////////////////////////////////////////////////////////////
		// Bookmarks, links, embedded files
		////////////////////////////////////////////////////////////////
		/// <summary>
		/// An absolute link becomes the base that the relative links after it are resolved against.
		/// </summary>
		internal bool SetLinkBase(int idx)
		{
			Uri u;
			string link = PdfLnk[idx].link;

			if (Uri.TryCreate(link, UriKind.Absolute, out u))
				LinkBase = link;
			else if (LinkBase.Length > 0 && Uri.TryCreate(new Uri(LinkBase), link, out u))
				PdfLnk[idx].link = u.AbsoluteUri;
			return true;
		}

		/// <summary>
		/// Writes the bookmarks as an outline tree, a bookmark under the nearest earlier one of a
		/// lower level, all open; returns the outline root's object number.
		/// </summary>
		internal int WriteOutlineObj()
		{
			ClsPdfOut p = pPdf;
			int i, j, n = TotalPdfBkms;
			// Slot n stands for the root. Bookmark i is object b + i, the root b + n.
			int b = p.TotalObjects + 1;
			int[] parent = new int[n + 1], first = new int[n + 1], last = new int[n + 1];
			int[] prev = new int[n + 1], next = new int[n + 1], count = new int[n + 1];
			string s;

			p.TotalObjects += n + 1;
			for (i = 0; i <= n; i++)
				first[i] = last[i] = prev[i] = next[i] = -1;
			for (i = 0; i < n; i++)
			{
				for (j = i - 1; j >= 0 && PdfBkm[j].level >= PdfBkm[i].level; j--)
					;
				if (j < 0)
					j = n;
				parent[i] = j;
				prev[i] = last[j];
				if (last[j] >= 0)
					next[last[j]] = i;
				else
					first[j] = i;
				last[j] = i;
				for (; j != n; j = parent[j])
					count[j]++;
			}

			BeginPdfObject2(b + n);
			s = String.Format("<</Type/Outlines /First {0} 0 R /Last {1} 0 R /Count {2}>>", b + first[n], b + last[n], n);
			WritePdfText(p, s, true);
			EndPdfObject();
			for (i = 0; i < n; i++)
			{
				BeginPdfObject2(b + i);
				BeginPdfDict();
				WritePdfDict("Title", PdfBkm[i].text, 0, true, b + i);
				s = String.Format("/Parent {0} 0 R", b + parent[i]);
				if (prev[i] >= 0)
					s += String.Format(" /Prev {0} 0 R", b + prev[i]);
				if (next[i] >= 0)
					s += String.Format(" /Next {0} 0 R", b + next[i]);
				if (first[i] >= 0)
					s += String.Format(" /First {0} 0 R /Last {1} 0 R /Count {2}", b + first[i], b + last[i], count[i]);
				WritePdfText(p, s, true);
				s = String.Format("/Dest [{0} 0 R /XYZ 0 {1} 0]", p.pPageObj[PdfBkm[i].page], PdfBkm[i].y);
				WritePdfText(p, s, true);
				EndPdfDict();
				EndPdfObject();
			}
			return b + n;
		}

		/// <summary>
		/// Writes the link annotations whose numbers PdcEndPage gave.
		/// </summary>
		internal bool WriteHlinkObj()
		{
			ClsPdfOut p = pPdf;
			int i, m;
			string s;

			for (i = 0; i < TotalPdfLnks; i++)
			{
				if (PdfLnk[i].obj < 0)
					continue;
				BeginPdfObject2(PdfLnk[i].obj);
				BeginPdfDict();
				WritePdfText(p, "/Type/Annot /Subtype/Link /F 4 /Border [0 0 0]", true);
				s = String.Format("/Rect [{0} {1} {2} {3}]", PdfLnk[i].x, PdfLnk[i].y - PdfLnk[i].height,
					PdfLnk[i].x + PdfLnk[i].width, PdfLnk[i].y);
				WritePdfText(p, s, true);
				WritePdfText(p, "/A <</S/URI /URI ", false);
				WritePdfString(PdfLnk[i].link, false, PdfLnk[i].obj);
				WritePdfText(p, ">>", true);
				// In tagged output the link's text is tied to it through the parent tree.
				m = PdfLnk[i].LinkMcid;
				if ((PdfA || tagged) && m >= 0 && m < TotalMcids && mcid[m].IsLink && mcid[m].LinkIdx == i)
					WritePdfText(p, String.Format("/StructParent {0}", StructParentKey(mcid[m].page, m)), true);
				EndPdfDict();
				EndPdfObject();
			}
			return true;
		}

		/// <summary>
		/// Writes the file EmbedFile[idx] names as an embedded file stream and its file
		/// specification (FileSpecObj).
		/// </summary>
		internal bool WriteEmbedFileData(int idx)
		{
			ClsPdfOut p = pPdf;
			int i, obj, spec;
			byte[] d;
			char[] data;
			string name = Path.GetFileName(EmbedFile[idx].FileName);

			try
			{
				d = File.ReadAllBytes(EmbedFile[idx].FileName);
			}
			catch (Exception e)
			{
				return PrintError(42, e.Message);
			}
			data = new char[d.Length];
			for (i = 0; i < d.Length; i++)
				data[i] = (char)d[i];
			obj = BeginPdfObject();
			WritePdfStream(obj, String.Format("/Type/EmbeddedFile /Subtype/application#2Foctet-stream /Params <</Size {0}>> ", d.Length),
				data, d.Length, PropCompressText);
			EndPdfObject();

			spec = EmbedFile[idx].FileSpecObj = BeginPdfObject();
			BeginPdfDict();
			WritePdfText(p, "/Type/Filespec /AFRelationship/Data", true);
			WritePdfDict("F", name, 0, true, spec);
			WritePdfDictU("UF", name, 0, true, spec);
			WritePdfText(p, String.Format("/EF <</F {0} 0 R /UF {0} 0 R>>", obj), true);
			EndPdfDict();
			EndPdfObject();
			return true;
		}

		/// <summary>
		/// Records the error, shows it unless running in a server or web page, and returns false.
		/// </summary>
		internal bool PrintError(int code, string text)
		{
			LastError = code;
			LastMsgText = text;
			if (!InWebServer && !InWebPage)
				MessageBox.Show(text, "Error " + code);
			return false;
		}
	}
}
