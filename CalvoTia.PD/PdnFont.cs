using System;
using System.Runtime.InteropServices;
using System.Text;
using static CalvoTia.PD.pc;

namespace CalvoTia.PD
{
	public partial class Pdn : COp
	{
		/// <summary>
		/// Writes the objects of font idx and returns the number of its font dictionary. A simple
		/// font takes its widths and metrics from the DC's font made 1000 pixels high; a Unicode font
		/// is a Type0 font over its font file, whose glyph ids are the CIDs. Fonts over the same
		/// font file share one Type0 font.
		/// </summary>
		internal int WriteFontObjects(int idx, IntPtr hDC)
		{
			pc.ClsPdfOut p = pPdf;
			ClsPdfFont f = font[idx];
			ClsFontFile ff;
			LOGFONT lf = f.lFont;
			TEXTMETRIC tm;
			IntPtr hf, hOld;
			int i, j, k, n, obj, ObjDesc, ObjCid, ObjUni, fi, upm, head, at, ascent, descent, cap;
			int[] w, cw = new int[1];
			ushort[] gl;
			byte[] d = null;
			bool otf, fixd = false;
			float angle = 0f;
			string s, name, file = "";
			char ansi;
			StringBuilder sb = new StringBuilder();

			if (!f.IsUnicode)
			{
				lf.lfFaceName = f.typeface;
				lf.lfHeight = -1000;
				lf.lfWidth = lf.lfEscapement = lf.lfOrientation = 0;
				w = new int[256];
				hf = Win32.CreateFontIndirect(ref lf);
				hOld = Win32.SelectObject(hDC, hf);
				Win32.GetCharWidth(hDC, 32, 255, w);
				// WinAnsiEncoding puts the Windows-1252 characters at 0x80-0x9F
				for (i = 0x80; i < 0xa0; i++)
				{
					ansi = Encoding.GetEncoding(1252).GetChars(new byte[] { (byte)i })[0];
					Win32.GetCharWidth(hDC, ansi, ansi, cw);
					w[i - 32] = cw[0];
				}
				Win32.GetTextMetrics(hDC, out tm);
				Win32.SelectObject(hDC, hOld);
				Win32.DeleteObject(hf);
				name = FontName(f.typeface, lf.lfWeight > FW_REGULAR, lf.lfItalic != 0);
				// TMPF_FIXED_PITCH set means a variable pitch
				ObjDesc = WriteFontDescriptor(name, "", 32 | (lf.lfItalic != 0 ? 64 : 0) | ((tm.tmPitchAndFamily & 1) == 0 ? 1 : 0),
					0, -tm.tmDescent, tm.tmMaxCharWidth, tm.tmAscent, lf.lfItalic != 0 ? -12f : 0f,
					tm.tmAscent, -tm.tmDescent, tm.tmAscent - tm.tmInternalLeading, lf.lfWeight > FW_REGULAR ? 120 : 80);
				obj = BeginPdfObject();
				s = string.Format("<</Type/Font/Subtype/TrueType/BaseFont/{0}/Encoding/WinAnsiEncoding/FirstChar 32/LastChar 255/FontDescriptor {1} 0 R", name, ObjDesc);
				WritePdfText(p, s, true);
				WritePdfText(p, "/Widths[", false);
				for (i = 0; i < 224; i += 16)
				{
					for (sb.Length = 0, j = i; j < i + 16; j++) sb.Append(w[j]).Append(' ');
					WritePdfText(p, sb.ToString(), true);
				}
				WritePdfText(p, "]>>", true);
				EndPdfObject();
				return obj;
			}

			fi = f.FontFileIdx;
			for (i = 0; i < idx; i++) if (font[i].IsUnicode && font[i].FontFileIdx == fi) return font[i].obj;
			ff = FontFile[fi];
			otf = GetFontTablePtr(ff.FontData, "glyf", out n) == 0;
			name = FontName(ff.lFont.lfFaceName, ff.IsBold, ff.IsItalic);
			if (PropEmbedFonts)
			{
				if (!otf)
				{
					CompressFontFile(fi);
					// a subset is named with a tag of six capitals
					for (s = "+", i = 0, j = fi; i < 6; i++, j /= 26) s = (char)('A' + j % 26) + s;
					name = s + name;
				}
				obj = WriteFontStream(ff.FontData, ff.FontDataSize, otf ? "/Subtype/OpenType" : "/Length1 " + ff.FontDataSize);
				file = string.Format("/{0} {1} 0 R", otf ? "FontFile3" : "FontFile2", obj);
			}

			gl = new ushort[ff.TotalGlyphs];
			if (ff.TotalGlyphs > 0) Array.Copy(ff.glyph, gl, ff.TotalGlyphs);
			Array.Sort(gl);

			// PDF/A-1 wants the CIDs of a subset listed
			if (PropEmbedFonts && !otf && PdfA1b && !PdfA2b && gl.Length > 0)
			{
				d = new byte[gl[gl.Length - 1] / 8 + 1];
				for (i = 0; i < gl.Length; i++) d[gl[i] >> 3] |= (byte)(0x80 >> (gl[i] & 7));
				file = string.Format("{0}/CIDSet {1} 0 R", file, WriteFontStream(d, d.Length, ""));
			}

			// ToUnicode: each glyph to the one to three chars it was drawn for
			sb.Length = 0;
			sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
			sb.Append("/CIDSystemInfo <</Registry (Adobe) /Ordering (UCS) /Supplement 0>> def\n/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
			sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
			for (i = 0; i < ff.TotalGlyphs; )
			{
				at = sb.Length;
				for (n = 0; i < ff.TotalGlyphs && n < 100; i++)
				{
					if (ff.MapChar1[i] == 0 || ff.MapChar1[i] == 0xffff) continue;
					sb.AppendFormat("<{0:X4}> <{1:X4}", ff.glyph[i], ff.MapChar1[i]);
					if (ff.MapChar2[i] != 0 && ff.MapChar2[i] != 0xffff) sb.AppendFormat("{0:X4}", ff.MapChar2[i]);
					if (ff.MapChar3[i] != 0 && ff.MapChar3[i] != 0xffff) sb.AppendFormat("{0:X4}", ff.MapChar3[i]);
					sb.Append(">\n");
					n++;
				}
				if (n > 0) sb.Insert(at, n + " beginbfchar\n").Append("endbfchar\n");
			}
			sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
			d = Encoding.ASCII.GetBytes(sb.ToString());
			ObjUni = WriteFontStream(d, d.Length, "");

			// descriptor metrics from the font file, in 1000 units a em
			d = ff.FontData;
			head = GetFontTablePtr(d, "head", out n);
			upm = (ushort)FontShort(d, head + 18);
			at = GetFontTablePtr(d, "hhea", out n);
			ascent = MulDiv(FontShort(d, at + 4), 1000, upm);
			descent = MulDiv(FontShort(d, at + 6), 1000, upm);
			cap = ascent;
			at = GetFontTablePtr(d, "post", out n);
			if (at > 0)
			{
				k = at + 4;
				angle = FixLong((int)pc.MakeUint(d, ref k)) / 65536f;
				fixd = FontShort(d, at + 12) != 0 || FontShort(d, at + 14) != 0;
			}
			at = GetFontTablePtr(d, "OS/2", out n);
			if (at > 0 && FontShort(d, at) >= 2 && n >= 90) cap = MulDiv(FontShort(d, at + 88), 1000, upm);
			ObjDesc = WriteFontDescriptor(name, file, (ff.lFont.lfCharSet == 2 ? 4 : 32) | (ff.IsItalic ? 64 : 0) | (fixd ? 1 : 0),
				MulDiv(FontShort(d, head + 36), 1000, upm), MulDiv(FontShort(d, head + 38), 1000, upm), MulDiv(FontShort(d, head + 40), 1000, upm),
				MulDiv(FontShort(d, head + 42), 1000, upm), angle, ascent, descent, cap, ff.IsBold ? 120 : 80);

			// widths of the glyphs in use, runs of consecutive ids as one entry
			w = new int[gl.Length];
			GetGlyphWidth(fi, gl, gl.Length, w, false);
			ObjCid = BeginPdfObject();
			s = string.Format("<</Type/Font/Subtype/{0}/BaseFont/{1}", otf ? "CIDFontType0" : "CIDFontType2", name);
			WritePdfText(p, s, true);
			WritePdfText(p, "/CIDSystemInfo<<", false);
			WritePdfDict("Registry", "Adobe", 0, false, ObjCid);
			WritePdfDict("Ordering", "Identity", 0, false, ObjCid);
			WritePdfText(p, "/Supplement 0>>", true);
			s = string.Format("/FontDescriptor {0} 0 R{1}", ObjDesc, otf ? "" : "/CIDToGIDMap/Identity");
			WritePdfText(p, s, true);
			WritePdfText(p, "/W[", false);
			for (i = 0; i < gl.Length; )
			{
				if (w[i] < 0)
				{
					i++;
					continue;
				}
				sb.Length = 0;
				sb.Append(gl[i]).Append('[');
				for (j = i; j < gl.Length && w[j] >= 0 && gl[j] == gl[i] + (j - i); j++) sb.Append(MulDiv(w[j], 1000, 2048)).Append(' ');
				WritePdfText(p, sb.Append(']').ToString(), true);
				i = j;
			}
			WritePdfText(p, "]>>", true);
			EndPdfObject();

			obj = BeginPdfObject();
			s = string.Format("<</Type/Font/Subtype/Type0/BaseFont/{0}/Encoding/Identity-H/DescendantFonts[{1} 0 R]/ToUnicode {2} 0 R>>", name, ObjCid, ObjUni);
			WritePdfText(p, s, true);
			EndPdfObject();
			return obj;
		}

		/// <summary>
		/// The PDF name text of a face: its UTF-8 bytes, spaces dropped, delimiters as #xx.
		/// </summary>
		string FontName(string face, bool bold, bool italic)
		{
			int i;
			byte[] b = Encoding.UTF8.GetBytes(face);
			StringBuilder r = new StringBuilder();

			for (i = 0; i < b.Length; i++)
			{
				if (b[i] > 0x20 && b[i] < 0x7f && "()<>[]{}/%#".IndexOf((char)b[i]) < 0) r.Append((char)b[i]);
				else if (b[i] != 0x20) r.Append('#').Append(ToHex(b[i]));
			}
			if (bold || italic) r.Append(',').Append(bold ? "Bold" : "").Append(italic ? "Italic" : "");
			return r.ToString();
		}

		/// <summary>
		/// Writes a font descriptor object; file holds its font file entries.
		/// </summary>
		int WriteFontDescriptor(string name, string file, int flags, int x1, int y1, int x2, int y2, float angle, int ascent, int descent, int cap, int StemV)
		{
			int o = BeginPdfObject();
			WritePdfText(pPdf, string.Format("<</Type/FontDescriptor/FontName/{0}/Flags {1}", name, flags), true);
			WritePdfText(pPdf, string.Format("/FontBBox[{0} {1} {2} {3}]/ItalicAngle {4}/Ascent {5}/Descent {6}/CapHeight {7}/StemV {8}{9}>>",
				x1, y1, x2, y2, FloatToStr(angle), ascent, descent, cap, StemV, file), true);
			EndPdfObject();
			return o;
		}

		/// <summary>
		/// A stream object, deflated when compressing text and encrypted with the object's key.
		/// </summary>
		int WriteFontStream(byte[] data, int len, string dict)
		{
			int o;
			char[] c = new char[len];
			for (o = 0; o < len; o++) c[o] = (char)data[o];
			pPdf.indents = 0;
			o = BeginPdfObject();
			WritePdfStream(o, dict + " ", c, len, PropCompressText);
			EndPdfObject();
			return o;
		}

		/// <summary>
		/// A big-endian short of the font file d at off.
		/// </summary>
		int FontShort(byte[] d, int off)
		{
			return (short)FixShort(pc.MakeUshort(d, ref off));
		}

		/// <summary>
		/// Returns the FontFile entry of the DC's current font, registering it when new, or -1 when
		/// there is no font data for the text. A string of several byte chars, which has no fallback
		/// to a byte string, takes the font even when it lacks some chars. IsRotated tells whether
		/// the text is rotated by the font or by the world transform.
		/// </summary>
		internal int GetUnicodeFontFile(ushort[] line, int count, out bool IsRotated, bool SingleByte, bool IsGlyphIndex)
		{
			IntPtr hDC = GetMetaDC();
			LOGFONT lf = GetLogFont();
			string face = GetTextFace();
			byte[] data, low = new byte[256];
			int i, j, idx, size;
			bool valid, IsOpenType;
			XFORM xf;
			ClsFontFile ff;

			IsRotated = lf.lfEscapement != 0 || lf.lfOrientation != 0;
			if (!IsRotated)
			{
				xf = GetWorldTransform();
				IsRotated = xf.eM12 != 0f || xf.eM21 != 0f;
			}
			lf.lfFaceName = face;
			// a font id of the caller goes with the file it was first met with
			if (ExtFontId >= 0)
			{
				for (i = 0; i < TotalFontFiles; i++)
				{
					for (j = 0; j < FontFile[i].TotalExtFonts; j++) if (FontFile[i].ExtFont[j] == ExtFontId) return i;
				}
			}
			// the previous file serves the same font while its chars were all validated before
			idx = PrevFontFileIdx;
			if (idx >= 0 && idx < TotalFontFiles && PrevFontTypeFace == face && PrevFontCharSet == lf.lfCharSet
				&& FontFile[idx].lFont.lfWeight == lf.lfWeight && FontFile[idx].lFont.lfItalic == lf.lfItalic)
			{
				for (i = 0; i < count && !IsGlyphIndex; i++)
				{
					for (j = 0; j < FontFile[idx].TotalChars && FontFile[idx].chars[j] != line[i]; j++) ;
					if (j == FontFile[idx].TotalChars) break;
				}
				if (IsGlyphIndex || i == count)
				{
					AddExtFontId(idx);
					return idx;
				}
			}

			IsOpenType = IsOTF(hDC);
			if (ExtFontId >= 0 && ExtFontData != null)
			{
				data = ExtFontData;
				size = data.Length;
				if (!IsGlyphIndex && !ValidateFontData(hDC, data, size, line, count, low, lf)) data = null;
			}
			else data = PdcGetFontData(hDC, line, count, out size, lf, low, IsGlyphIndex, IsOpenType);
			valid = data != null && !IsGlyphIndex;
			if (data == null && !SingleByte) data = PdcGetFontData(hDC, line, count, out size, lf, low, true, IsOpenType);
			if (data == null) return -1;

			idx = FontFileExists(data, size, lf, false);
			if (idx < 0)
			{
				if (TotalFontFiles >= MaxFontFiles)
				{
					MaxFontFiles = TotalFontFiles + 10;
					FontFile = ReAlloc(FontFile, MaxFontFiles);
				}
				idx = TotalFontFiles++;
				FontFile[idx] = new ClsFontFile();
				FontFile[idx].lFont = lf;
				FontFile[idx].FontData = data;
				FontFile[idx].FontDataSize = size;
				FontFile[idx].LowGlyphs = low;
				GetFontProps(data, out FontFile[idx].IsBold, out FontFile[idx].IsItalic);
			}
			AddExtFontId(idx);
			// the chars validated are kept, so later runs of them skip the validation
			ff = FontFile[idx];
			for (i = 0; i < count && valid; i++)
			{
				for (j = 0; j < ff.TotalChars && ff.chars[j] != line[i]; j++) ;
				if (j < ff.TotalChars) continue;
				if (ff.chars == null || ff.TotalChars >= ff.chars.Length) ff.chars = ReAlloc(ff.chars, ff.TotalChars + 64);
				ff.chars[ff.TotalChars++] = line[i];
			}
			PrevFontFileIdx = idx;
			PrevFontTypeFace = face;
			PrevFontCharSet = lf.lfCharSet;
			return idx;
		}

		/// <summary>
		/// The glyph of chr in the DC's font; 0xffff when the font has none.
		/// </summary>
		internal ushort GetGlyphIndex(IntPtr hDC, ushort chr)
		{
			const uint GGI_MARK_NONEXISTING_GLYPHS = 1;
			ushort[] gi = new ushort[1];

			if (Win32.GetGlyphIndices(hDC, new ushort[] { chr }, 1, gi, GGI_MARK_NONEXISTING_GLYPHS) == 0xffffffff) return 0xffff;
			return gi[0];
		}

		/// <summary>
		/// Shapes line with Uniscribe as GetCharacterPlacement would: glyphs and their advances (and
		/// offsets when asked) in visual order into glyphs, widths, OffsetX/Y, for each char the
		/// glyph it went to into order, the glyph count into nGlyphs (the room on entry). Returns
		/// the total advance in the low word, 0 when shaping fails.
		/// </summary>
		internal int UniscribeCharacterPlacement(IntPtr hDC, ushort[] line, int count, ushort[] OutString, IntPtr order, byte[] Class, IntPtr glyphs, ref int nGlyphs, int[] widths, int[] OffsetX, int[] OffsetY)
		{
			int i, j, k, first, len, max, ng, nItems, total = 0, width = 0;
			int[] items = new int[2 * (count + 2)], VisualToLogical, adv, goff;
			byte[] levels;
			ushort[] chars, gl, clust, va;
			IntPtr sc = IntPtr.Zero;
			ushort state = 1;	// SCRIPT_STATE: a right-to-left paragraph level

			if (count <= 0 || Win32.ScriptItemize(line, count, count + 1, IntPtr.Zero, ref state, items, out nItems) != 0) return 0;
			// runs in visual order by their bidi levels (the low 5 bits of the SCRIPT_STATE word)
			levels = new byte[nItems];
			VisualToLogical = new int[nItems];
			for (i = 0; i < nItems; i++) levels[i] = (byte)((items[2 * i + 1] >> 16) & 0x1f);
			Win32.ScriptLayout(nItems, levels, VisualToLogical, null);
			for (k = 0; k < nItems; k++)
			{
				i = VisualToLogical[k];
				first = items[2 * i];
				len = items[2 * i + 2] - first;
				chars = new ushort[len];
				Array.Copy(line, first, chars, 0, len);
				max = len * 3 / 2 + 16;
				gl = new ushort[max];
				va = new ushort[max];
				clust = new ushort[len];
				if (Win32.ScriptShape(hDC, ref sc, chars, len, max, ref items[2 * i + 1], gl, clust, va, out ng) != 0 || total + ng > nGlyphs) break;
				adv = new int[ng];
				goff = new int[2 * ng];
				if (Win32.ScriptPlace(hDC, ref sc, gl, ng, va, ref items[2 * i + 1], adv, goff, new int[3]) != 0) break;
				// a run's glyphs come in visual order, and clust gives each char's glyph in the run
				for (j = 0; j < len; j++) Marshal.WriteInt32(order, 4 * (first + j), total + clust[j]);
				for (j = 0; j < ng; j++)
				{
					Marshal.WriteInt16(glyphs, 2 * (total + j), unchecked((short)gl[j]));
					widths[total + j] = adv[j];
					width += adv[j];
					if (OffsetX != null) OffsetX[total + j] = goff[2 * j];
					if (OffsetY != null) OffsetY[total + j] = goff[2 * j + 1];
				}
				total += ng;
			}
			Win32.ScriptFreeCache(ref sc);
			if (k < nItems) return 0;
			nGlyphs = total;
			// a zero low word would read as a failure
			return (width & 0xffff) != 0 ? width & 0xffff : 1;
		}

		/// <summary>
		/// True when the text holds a char of the Arabic blocks or of the Arabic presentation forms.
		/// </summary>
		internal bool HasArabicText(ushort[] line, int count)
		{
			int i;
			ushort c;

			for (i = 0; i < count; i++)
			{
				c = line[i];
				if ((c >= 0x0600 && c <= 0x06ff) || (c >= 0x0750 && c <= 0x077f) || (c >= 0x08a0 && c <= 0x08ff)
					|| (c >= 0xfb50 && c <= 0xfdff) || (c >= 0xfe70 && c <= 0xfefc)) return true;
			}
			return false;
		}

		/// <summary>
		/// True for the scripts of India, Devanagari to Malayalam.
		/// </summary>
		internal bool IsIndianChar(char c)
		{
			return c >= '\u0900' && c <= '\u0d7f';
		}

		/// <summary>
		/// A TrueType file of the font's tables that a PDF reader and ValidateFontData use, whose
		/// glyf holds only the glyphs in use (the glyph table). Glyph ids stay: a glyph not in use
		/// keeps its loca entry with no data. GlyphOff holds the GlyphCount + 1 glyph offsets in glyf.
		/// </summary>
		internal byte[] GenerateCompressedFontData(int idx, int[] GlyphOff, int GlyphCount, out int FontDataSize)
		{
			string[] keep = { "OS/2", "cmap", "cvt ", "fpgm", "glyf", "head", "hhea", "hmtx", "loca", "maxp", "post", "prep" };
			byte[] src = FontFile[idx].FontData, dest, glyf, loca, table;
			bool[] used = new bool[GlyphCount];
			int i, j, k, g, n, len, off, dir, head = 0, nTables = 0, glyfOff, size;
			int[] from = new int[keep.Length], lens = new int[keep.Length];
			bool LongLoca;
			ClsOffset ot;
			ClsTableDir td;

			for (i = 0; i < FontFile[idx].TotalGlyphs; i++) if (FontFile[idx].glyph[i] < GlyphCount) used[FontFile[idx].glyph[i]] = true;
			glyfOff = GetFontTablePtr(src, "glyf", out len);
			k = GetFontTablePtr(src, "head", out len) + 50;
			LongLoca = FixShort(pc.MakeUshort(src, ref k)) != 0;
			glyf = new byte[GlyphOff[GlyphCount]];
			loca = new byte[(GlyphCount + 1) * (LongLoca ? 4 : 2)];
			for (g = 0, n = 0, k = 0; ; g++)
			{
				if (LongLoca) pc.SaveUint(loca, ref k, FixLong((uint)n));
				else pc.SaveUshort(loca, ref k, FixShort((ushort)(n / 2)));
				if (g == GlyphCount) break;
				if (!used[g]) continue;
				len = GlyphOff[g + 1] - GlyphOff[g];
				Array.Copy(src, glyfOff + GlyphOff[g], glyf, n, len);
				n += len;
			}

			size = ClsOffset.SizeOf();
			for (i = 0; i < keep.Length; i++)
			{
				if (keep[i] == "glyf") lens[i] = n;
				else if (keep[i] == "loca") lens[i] = loca.Length;
				else if ((from[i] = GetFontTablePtr(src, keep[i], out lens[i])) == 0) continue;
				nTables++;
				size += ClsTableDir.SizeOf() + 4 * ((lens[i] + 3) / 4);
			}
			dest = new byte[size];
			k = 0;
			ot = new ClsOffset(src, ref k);
			ot.NumTables = FixShort((ushort)nTables);
			for (j = 0; (2 << j) <= nTables; j++) ;
			ot.SearchRange = FixShort((ushort)(16 << j));
			ot.EntrySelector = FixShort((ushort)j);
			ot.RangeShift = FixShort((ushort)(nTables * 16 - (16 << j)));
			dir = 0;
			ot.Save(dest, ref dir);
			off = ClsOffset.SizeOf() + nTables * ClsTableDir.SizeOf();
			k = 0;
			td = new ClsTableDir(null, ref k);
			for (i = 0; i < keep.Length; i++)
			{
				if (keep[i] == "glyf") Array.Copy(glyf, 0, dest, off, n);
				else if (keep[i] == "loca") Array.Copy(loca, 0, dest, off, loca.Length);
				else if (from[i] == 0) continue;
				else Array.Copy(src, from[i], dest, off, lens[i]);
				// the head checksum is taken with checkSumAdjustment at 0
				if (keep[i] == "head")
				{
					head = off;
					for (j = 8; j < 12; j++) dest[off + j] = 0;
				}
				td.type = keep[i];
				td.offset = FixLong(off);
				td.length = FixLong(lens[i]);
				td.CheckSum = FixLong(TableCheckSum(dest, off, lens[i]));
				td.Save(dest, ref dir);
				off += 4 * ((lens[i] + 3) / 4);
			}
			k = head + 8;
			pc.SaveUint(dest, ref k, FixLong(0xb1b0afba - TableCheckSum(dest, 0, size)));
			FontDataSize = size;
			return dest;
		}

		/// <summary>
		/// The sfnt checksum: the sum of the big-endian longs of the range, a short tail padded with
		/// zeros.
		/// </summary>
		internal uint TableCheckSum(byte[] data, int offset, int len)
		{
			uint sum = 0;
			int i;

			for (i = 0; i < len; i++) sum += (uint)data[offset + i] << (24 - 8 * (i & 3));
			return sum;
		}
	}
}
