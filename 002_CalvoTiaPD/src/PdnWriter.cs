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
			p.BufIndex = p.BufBase = 0;
			p.line = new byte[256];
			p.LineLen = 0;
			p.flags = 1;	// at the start of a line
			p.indents = 0;
			p.StreamType = 0;
			p.TotalObjects = 0;
			p.pObjectLoc = new int[100];
			p.TotalPages = 0;
			p.pPageObj = new int[10];
			p.StateCount = 0;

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

			WritePdfText(p, PdfA2b ? "%PDF-1.7" : (DoAes ? "%PDF-1.6" : "%PDF-1.4"), true);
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
			if (p.LineLen + count + p.indents + 2 > p.line.Length)
				p.line = ReAlloc(p.line, 2 * (p.LineLen + count + p.indents + 2));
			if (True(p.flags & 1))
			{
				ResetUintFlag(ref p.flags, 1);
				for (; p.LineLen < p.indents; p.LineLen++)
					p.line[p.LineLen] = (byte)' ';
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
		internal int WriteMetaObject(string author, string producer, string title, string subject, string keywords, string CreDate, string ModDate) { throw new NotImplementedException(); }
		internal byte[] GetColorProfileBin() { throw new NotImplementedException(); }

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
		public bool PdcDrawMetafile(Metafile meta, int DpiX, int DpiY) { throw new NotImplementedException(); }
		public bool PdcEndPage() { throw new NotImplementedException(); }
		internal bool SetLinkBase(int idx) { throw new NotImplementedException(); }
		internal int WriteOutlineObj() { throw new NotImplementedException(); }
		internal bool WriteHlinkObj() { throw new NotImplementedException(); }
		internal bool WriteEmbedFileData(int idx) { throw new NotImplementedException(); }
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
