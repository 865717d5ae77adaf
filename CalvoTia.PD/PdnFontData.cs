/*
 * Pulls font program bytes out of a GDI device context, checks that they can draw the requested
 * characters, and keeps the shared FontFile and font tables used for embedding. PdcGetFontData is
 * the entry point: it clones cached data for a CJK face already seen, or asks GenerateFontData for
 * the whole OpenType font or a rebuilt TrueType file of selected tables. It then accepts the data
 * if every distinct character is already in a matching FontFile's chars list, or if
 * ValidateFontData finds it in the cmap or through GDI. FontFileExists and AddExtFontId record the
 * current ExtFontId on FontFile entries, and CompressFontFile rewrites an entry's FontData.
 * AddToFontTable and FontExists keep a growing, de-duplicated font array.
 */
using System;
using System.Runtime.InteropServices;

#nullable enable
namespace CalvoTia.PD;

public partial class Pdn : COp {
  /// <summary>
  /// Records the current ExtFontId once in the entry's ExtFont list and returns true in every case.
  /// A negative ExtFontId means there is nothing to record. Once the list holds MAX_EXT_FONTS ids,
  /// new ids are dropped without notice.
  /// </summary>
  internal bool AddExtFontId(int FontId) {
    if (this.ExtFontId < 0)
      return true;
    int index;
    for (index = 0; index < this.FontFile[FontId].TotalExtFonts && this.FontFile[FontId].ExtFont[index] != this.ExtFontId; ++index)
      ;
    if (index == this.FontFile[FontId].TotalExtFonts && index < Pdn.MAX_EXT_FONTS) {
      this.FontFile[FontId].ExtFont[index] = this.ExtFontId;
      ++this.FontFile[FontId].TotalExtFonts;
    }
    return true;
  }

  internal unsafe byte[]? PdcGetFontData(
    IntPtr hDC,
    ushort[] str,
    int StrSize,
    out int FontDataSize,
    COp.LOGFONT lFont,
    byte[] LowGlyphs,
    bool IsGlyphIndex,
    bool IsOpenType)
  {
    byte[]? fontData = null;
    bool valid = false;
    int LocaSize = 0;
    FontDataSize = 0;
    // With table 0 and a zero buffer, GetFontData returns the size of the whole font. GDI_ERROR
    // comes back as 0xFFFFFFFF, which casts to -1, so the check below treats failure the same as
    // an empty font.
    FontDataSize = (int) COp.Win32.GetFontData(hDC, 0U, 0U, IntPtr.Zero, 0U);
    if (FontDataSize > 0) {
      int i;
      // Cached data is reused only for a CJK charset whose face name and charset both match. For
      // any other charset the loop always runs to TotalFontFiles, and fresh data is generated.
      for (i = 0; i < this.TotalFontFiles && (!this.IsCJKCharset(lFont.lfCharSet) || this.FontFile[i].lFont.lfFaceName != lFont.lfFaceName || this.FontFile[i].lFont.lfCharSet != lFont.lfCharSet); ++i)
        ;
      if (i < this.TotalFontFiles) {
        // The cached bytes are cloned so that the caller never holds the FontFile entry's own
        // array.
        fontData = (byte[]) this.FontFile[i].FontData.Clone();
        FontDataSize = this.FontFile[i].FontDataSize;
      }
      else
        fontData = this.GenerateFontData(hDC, out FontDataSize);
      if (fontData == null)
        return null;
      // Glyph-index text needs no character-coverage check.
      if (IsGlyphIndex)
        valid = true;
      else {
        this.GetFontTablePtr(fontData, "loca", out LocaSize);
        // Without a loca table, data that is not OpenType stays invalid, and the method returns
        // null.
        if (LocaSize > 0 || IsOpenType) {
          valid = false;
          int file;
          // FontFileExists also tags a matching entry with the current ExtFontId as a side effect.
          if (str != null && StrSize > 0 && (file = this.FontFileExists(fontData, FontDataSize, lFont, false)) >= 0) {
            ushort[] chars = this.FontFile[file].chars;
            int totalChars = this.FontFile[file].TotalChars;
            int j;
            for (j = 0; j < StrSize; ++j) {
              int k;
              // Skips characters already seen earlier in the string. For example, in "aba" only
              // the first 'a' and 'b' are searched in chars.
              for (k = 0; k < j && str[k] != str[j]; ++k)
                ;
              if (k >= j) {
                k = 0;
                while (k < totalChars && chars[k] != str[j])
                  ++k;
                // Stops at the first distinct character missing from chars, so j < StrSize and the
                // slower ValidateFontData check runs.
                if (k == totalChars)
                  break;
              }
            }
            if (j == StrSize)
              valid = true;
          }
          if (!valid && fontData != null && FontDataSize > 0)
            valid = this.ValidateFontData(hDC, fontData, FontDataSize, str, StrSize, LowGlyphs, lFont);
        }
      }
    }
    // On any failure, the caller gets null with a size of zero.
    if (!valid) {
      FontDataSize = 0;
      fontData = null;
    }
    return fontData;
  }

  /// <summary>
  /// The values are the Windows GDI charset codes for Shift-JIS (128), Hangul (129), GB2312 (134)
  /// and Chinese Big5 (136).
  /// </summary>
  internal bool IsCJKCharset(int CharSet) {
    switch (CharSet) {
      case 128:
      case 129:
      case 134:
      case 136:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Returns true when every character at code 32 or above is covered, either by the cmap table in
  /// FontData or by a GDI glyph lookup on hDC. For each character below 256 that GDI resolves, it
  /// also fills pGlyphs with the glyph index, as a byte. Characters below 32 are never checked.
  /// </summary>
  internal bool ValidateFontData(
    IntPtr hDC,
    byte[] FontData,
    int FontDataSize,
    ushort[] str,
    int StrSize,
    byte[] pGlyphs,
    COp.LOGFONT lFont)
  {
    int i, j, k, m;
    // Holds one extra slot, so the covered[m + 1] write for a surrogate pair stays within bounds.
    bool[] covered = new bool[StrSize + 1];
    if (FontData != null && !this.FontPropMatch(FontData, lFont))
      return false;
    if (pGlyphs != null) {
      for (int index = 0; index < 256; ++index)
        pGlyphs[index] = 0;
    }
    bool HasSurrogate = false;
    for (int index = 0; index < StrSize; ++index) {
      // Values 0xD800 to 0xDBFF are high surrogates. Any one of them turns off the format 4 scan,
      // because that format covers only the BMP.
      if (str[index] >= 55296 && str[index] <= 56319)
        HasSurrogate = true;
      covered[index] = false;
    }
    int idx = 0;
    pc.ClsOffset Offset = new pc.ClsOffset(FontData, ref idx);
    int NumTables = this.FixShort(Offset.NumTables);
    for (i = 0; i < NumTables; ++i) {
      pc.ClsTableDir TableDir = new pc.ClsTableDir(FontData, ref idx);
      string type = TableDir.type;
      int TableOff = this.FixLong(TableDir.offset);
      int TableLen = this.FixLong(TableDir.length);
      // A table directory entry that points past the end of the data stops the walk.
      if (TableOff + TableLen > FontDataSize)
        break;
      if (type == "cmap") {
        int off = TableOff;
        pc.ClsCmapHdr CmapHdr = new pc.ClsCmapHdr(FontData, ref off);
        int NumSubtables = this.FixShort(CmapHdr.NumSubtables);
        int version = this.FixShort(CmapHdr.version);
        if (version != 0)
          break;
        if (NumSubtables < 0 || NumSubtables > 100)
          break;
        for (j = 0; j < NumSubtables; ++j) {
          pc.ClsCmapSubTable SubTable = new pc.ClsCmapSubTable(FontData, ref off);
          int SubOff = TableOff + (int) this.FixLong(SubTable.offset);
          if (SubOff >= FontDataSize)
            break;
          int format = this.FixShort(pc.MakeUshort(FontData, ref SubOff));
          int PlatformId = this.FixShort(SubTable.PlatformId);
          int SpecId = this.FixShort(SubTable.PlatformSpecId);
          // A Windows Unicode BMP subtable with nothing to check ends the subtable scan.
          if (PlatformId == 3 && SpecId == 1 && format == 4 && StrSize == 0)
            break;
          if (format == 0) {
            int FmtOff = TableOff + (int) this.FixLong(SubTable.offset);
            pc.ClsCmapFmt Fmt = new pc.ClsCmapFmt(FontData, ref FmtOff);
            if (pGlyphs != null) {
              for (k = 0; k < 256; ++k)
                pGlyphs[k] = Fmt.glyphs[k];
            }
            // A format 0 subtable maps all 256 single-byte codes, so every character below 256
            // counts as covered.
            for (k = 0; k < StrSize; ++k) {
              if (str[k] < 256)
                covered[k] = true;
            }
          }
          else if (format == 4 && !HasSurrogate) {
            int FmtOff = TableOff + (int) this.FixLong(SubTable.offset);
            pc.ClsCmapFmt4 Fmt4 = new pc.ClsCmapFmt4(FontData, ref FmtOff);
            // The stored segCountX2 value is twice the number of segments. The single ushort
            // skipped after EndCode is the reserved padding between the two arrays.
            int SegCount = this.FixShort(Fmt4.SegCount) / 2;
            ushort[] EndCode = new ushort[SegCount + 1];
            for (k = 0; k < SegCount; ++k)
              EndCode[k] = this.FixShort(pc.MakeUshort(FontData, ref FmtOff));
            pc.MakeUshort(FontData, ref FmtOff);
            ushort[] StartCode = new ushort[SegCount + 1];
            for (k = 0; k < SegCount; ++k)
              StartCode[k] = this.FixShort(pc.MakeUshort(FontData, ref FmtOff));
            k = 0;
            while (k < StrSize) {
              if (str[k] >= 32) {
                for (m = 0; m < k && str[m] != str[k]; ++m)
                  ;
                // A repeat of an earlier character is covered, because the first occurrence either
                // matched or ended the scan.
                if (m < k) {
                  covered[k] = true;
                }
                else {
                  int seg;
                  // A character counts as covered when it lies inside any segment; the glyph it
                  // maps to is not looked up.
                  for (seg = 0; seg < SegCount && (StartCode[seg] > str[k] || EndCode[seg] < str[k]); ++seg)
                    ;
                  if (seg != SegCount) {
                    covered[k] = true;
                  }
                  else
                    break;
                }
              }
              ++k;
            }
          }
          else if (format == 12) {
            int FmtOff = TableOff + (int) this.FixLong(SubTable.offset);
            pc.ClsCmapFmt12 Fmt12 = new pc.ClsCmapFmt12(FontData, ref FmtOff);
            int nGroups = (int) this.FixLong(Fmt12.nGroups);
            // The group records are read one after another, 12 bytes each. FmtOff therefore has to
            // advance through all three fields of each group.
            for (k = 0; k < nGroups; ++k) {
              uint StartChar = this.FixLong(pc.MakeUint(FontData, ref FmtOff));
              uint EndChar = this.FixLong(pc.MakeUint(FontData, ref FmtOff));
              // Passes over the group's start glyph id, which is not needed.
              pc.MakeUint(FontData, ref FmtOff);
              // This is the standard surrogate decoding constant 0x10000 - (0xD800 << 10) -
              // 0xDC00. For example, 0xD83D followed by 0xDE00 gives 0x1F600.
              int SurrogateOffset = -56613888;
              for (m = 0; m < StrSize; ++m) {
                long code = 0;
                bool pair = false;
                if (str[m] >= 32) {
                  if (str[m] >= 55296 && m + 1 < StrSize && str[m] <= 56319) {
                    code = (str[m] << 10) + str[m + 1] + SurrogateOffset;
                    pair = true;
                  }
                  else
                    code = str[m];
                  if (code >= StartChar && code <= EndChar) {
                    covered[m] = true;
                    if (pair) {
                      covered[m + 1] = true;
                      ++m;
                    }
                  }
                }
              }
            }
          }
        }
        // Only the first cmap table is examined. After it, the directory walk ends whatever the
        // subtable results were.
        break;
      }
    }
    for (i = 0; i < StrSize; ++i) {
      if (str[i] >= 32 && !covered[i]) {
        // Without a device context there is no fallback, so an uncovered character makes the
        // result false.
        if (hDC == IntPtr.Zero)
          break;
        ushort glyphIndex = this.GetGlyphIndex(hDC, str[i]);
        // The value 0xFFFF is treated as a glyph missing from the font.
        if (glyphIndex == ushort.MaxValue)
          break;
        if (str[i] < 256) {
          // A single-byte character must map to a glyph index that fits in a byte, so that it can
          // be stored in pGlyphs.
          if (glyphIndex >= 256)
            break;
          if (pGlyphs != null)
            pGlyphs[str[i]] = (byte) glyphIndex;
        }
      }
    }
    // True only when the loop ran to the end without a break.
    return i == StrSize;
  }

  /// <summary>
  /// Always returns true, so ValidateFontData never rejects data on font properties.
  /// </summary>
  internal bool FontPropMatch(byte[] FontData, COp.LOGFONT lFont) => true;

  internal bool GetFontProps(byte[] FontData, out bool IsBold, out bool IsItalic) {
    int size = 0;
    IsBold = IsItalic = false;
    if (FontData == null)
      return false;
    int off = this.GetFontTablePtr(FontData, "OS/2", out size);
    bool valid;
    pc.StrOS2 os2 = pc.StrOS2.FromByteArray(FontData, off, out valid);
    if (!valid)
      return false;
    ushort fsSelection = this.FixShort(os2.fsSelection);
    ushort weight = this.FixShort(os2.usWeightClass);
    // fsSelection bit 0 is ITALIC and bit 5 is BOLD. A weight class above FW_REGULAR also counts
    // as bold.
    IsItalic = (fsSelection & 1) != 0;
    IsBold = (fsSelection & 32) != 0 || Pdn.FW_REGULAR < weight;
    // If OS/2 does not mark the font italic, a nonzero italicAngle in the post table does. A post
    // table that cannot be read makes the whole call return false.
    if (!IsItalic) {
      off = this.GetFontTablePtr(FontData, "post", out size);
      pc.StrPost post = pc.StrPost.FromByteArray(FontData, off, out valid);
      if (!valid)
        return false;
      IsItalic = post.italicAngle != 0U;
    }
    return true;
  }

  /// <summary>
  /// Finds a FontFile entry with the same size, the same charset and byte-identical data, or
  /// returns -1. On a match it also appends the current ExtFontId if the id is absent and the list
  /// has room. The release parameter is not read.
  /// </summary>
  internal int FontFileExists(byte[] FontData, int FontDataSize, COp.LOGFONT lFont, bool release) {
    for (int i = 0; i < this.TotalFontFiles; ++i) {
      if (this.FontFile[i].FontDataSize == FontDataSize && this.FontFile[i].lFont.lfCharSet == lFont.lfCharSet && Pdn.MemCmp(this.FontFile[i].FontData, FontData, FontDataSize) == 0) {
        if (this.ExtFontId >= 0 && this.FontFile[i].TotalExtFonts < Pdn.MAX_EXT_FONTS) {
          int index;
          for (index = 0; index < this.FontFile[i].TotalExtFonts && this.FontFile[i].ExtFont[index] != this.ExtFontId; ++index)
            ;
          if (index == this.FontFile[i].TotalExtFonts) {
            int totalExtFonts = this.FontFile[i].TotalExtFonts;
            this.FontFile[i].ExtFont[totalExtFonts] = this.ExtFontId;
            ++this.FontFile[i].TotalExtFonts;
          }
        }
        return i;
      }
    }
    return -1;
  }

  /// <summary>
  /// Returns 0 when the first count bytes of both arrays are equal.
  /// </summary>
  public static int MemCmp(byte[] a, byte[] b, int count) => COp.Win32.memcmp(a, b, count);

  internal unsafe byte[] GenerateFontData(IntPtr hDC, out int pFontDataSize) {
    byte[] fontData = null;
    string[] tables = new string[20];
    int n = 0;
    int off = 0;
    pc.ClsOffset Offset = new pc.ClsOffset(null, ref off);
    pc.ClsTableDir TableDir = new pc.ClsTableDir(null, ref off);
    pFontDataSize = 0;
    // For OpenType outlines, the whole font is returned as GDI gives it.
    if (this.IsOTF(hDC))
    {
      int size = (int) COp.Win32.GetFontData(hDC, 0U, 0U, IntPtr.Zero, 0U);
      if (size == -1)
        return null;
      fontData = new byte[size + 1];
      COp.Win32.GetFontData(hDC, 0U, 0U, fontData, (uint) size);
      pFontDataSize = size;
      return fontData;
    }
    // The non-OpenType path rebuilds a TrueType file from a fixed table list. Data starts after
    // the header and n directory entries, and each table is appended in turn.
    tables[n++] = "head";
    tables[n++] = "hhea";
    tables[n++] = "loca";
    tables[n++] = "maxp";
    tables[n] = "cvt ";
    // cvt, prep, OS/2, post and fpgm are optional. The index advances only when the table exists;
    // otherwise the next name overwrites the slot.
    if ((int) COp.Win32.GetFontData(hDC, this.MakeTableName(tables[n]), 0U, IntPtr.Zero, 0U) != -1)
      ++n;
    tables[n] = "prep";
    if ((int) COp.Win32.GetFontData(hDC, this.MakeTableName(tables[n]), 0U, IntPtr.Zero, 0U) != -1)
      ++n;
    tables[n++] = "glyf";
    tables[n++] = "hmtx";
    tables[n] = "OS/2";
    if ((int) COp.Win32.GetFontData(hDC, this.MakeTableName(tables[n]), 0U, IntPtr.Zero, 0U) != -1)
      ++n;
    tables[n] = "post";
    if ((int) COp.Win32.GetFontData(hDC, this.MakeTableName(tables[n]), 0U, IntPtr.Zero, 0U) != -1)
      ++n;
    tables[n] = "fpgm";
    if ((int) COp.Win32.GetFontData(hDC, this.MakeTableName(tables[n]), 0U, IntPtr.Zero, 0U) != -1)
      ++n;
    tables[n++] = "cmap";
    // This is the size of the header plus the directory, before any table data is added.
    int length = pc.ClsOffset.SizeOf() + n * pc.ClsTableDir.SizeOf();
    fontData = new byte[length];
    // 0x00010000 is the TrueType sfnt version number.
    Offset.ScalerType = (uint) this.FixLong(65536);
    Offset.NumTables = this.FixShort((ushort) n);
    // Computes EntrySelector = floor(log2(numTables)). Example: 12 tables give entrySelector 3,
    // searchRange 128 and rangeShift 64.
    int k = n;
    int EntrySelector = 0;
    while (k >= 2)
    {
      k >>= 1;
      ++EntrySelector;
    }
    int SearchRange = (1 << EntrySelector) * 16;
    Offset.SearchRange = this.FixShort((ushort) SearchRange);
    Offset.EntrySelector = this.FixShort((ushort) EntrySelector);
    Offset.RangeShift = this.FixShort((ushort) (n * 16 - SearchRange));
    int idx = 0;
    Offset.Save(fontData, ref idx);
    for (int i = 0; i < n; ++i)
    {
      // A required table that GDI cannot supply makes the whole result null.
      int size = (int) COp.Win32.GetFontData(hDC, this.MakeTableName(tables[i]), 0U, IntPtr.Zero, 0U);
      if (size == -1 && strcmpi(tables[i], "OS/2") == 0 || size == -1 && strcmpi(tables[i], "post") == 0)
        continue;
      if (size == -1)
        return null;
      // Each table is padded to a 4-byte boundary with zeros. For example, a 13-byte table takes
      // 16 bytes, and the next table's offset stays aligned.
      int padded = 4 * ((size + 3) / 4);
      fontData = this.ReAlloc(fontData, length + padded);
      byte[] table = new byte[padded];
      COp.Win32.GetFontData(hDC, this.MakeTableName(tables[i]), 0U, table, (uint) size);
      this.CopyArray(table, 0, fontData, length, size);
      for (k = size; k < padded; ++k)
        fontData[length + k] = 0;
      TableDir.type = tables[i];
      TableDir.offset = this.FixLong(length);
      TableDir.length = this.FixLong(size);
      // The checksum is computed over the padded copy.
      TableDir.CheckSum = this.FixLong(this.TableCheckSum(fontData, length, padded));
      // idx started right after the header, so each Save writes the next directory entry.
      // Meanwhile length tracks where the next table's data begins.
      TableDir.Save(fontData, ref idx);
      length += padded;
    }
    pFontDataSize = length;
    return fontData;
  }

  /// <summary>
  /// Treats a font as OpenType when GDI has no glyf table for it.
  /// </summary>
  internal unsafe bool IsOTF(IntPtr hDC) => (int) COp.Win32.GetFontData(hDC, this.MakeTableName("glyf"), 0U, IntPtr.Zero, 0U) == -1;

  /// <summary>
  /// Packs the tag with its first character in the lowest byte, which is the order GetFontData
  /// expects for a table tag. For example, "glyf" has 'g' in the low byte.
  /// </summary>
  internal uint MakeTableName(string x) => (uint) (x[3] << 24 | x[2] << 16 | x[1] << 8 | x[0]);

  /// <summary>
  /// Returns the index of an equal existing font entry, or appends a new one and returns its index.
  /// It returns -1 only when growing the array fails.
  /// </summary>
  internal int AddToFontTable(string typeface, COp.LOGFONT lFont, bool IsUnicode, int FontFileIdx) {
    int idx = this.FontExists(typeface, lFont, IsUnicode, FontFileIdx);
    if (idx >= 0)
      return idx;
    if (this.TotalFonts >= this.MaxFonts) {
      // The array grows by a quarter. When that gives no growth (for example MaxFonts 0 or 1), it
      // grows to TotalFonts + 10 instead. For example, MaxFonts 8 becomes 10.
      int newMax = Pdn.MulDiv(this.MaxFonts, 5, 4);
      if (newMax <= this.TotalFonts)
        newMax = this.TotalFonts + 10;
      this.font = this.font != null ? this.ReAlloc(this.font, newMax + 1) : new pc.ClsPdfFont[newMax + 1];
      if (this.font == null) {
        this.PrintError(23, nameof (AddToFontTable));
        return -1;
      }
      this.MaxFonts = newMax;
    }
    int totalFonts = this.TotalFonts;
    ++this.TotalFonts;
    this.font[totalFonts] = new pc.ClsPdfFont();
    this.font[totalFonts].typeface = typeface;
    this.font[totalFonts].lFont = lFont;
    this.font[totalFonts].IsUnicode = IsUnicode;
    this.font[totalFonts].FontFileIdx = FontFileIdx;
    return totalFonts;
  }

  internal int FontExists(string typeface, COp.LOGFONT lFont, bool IsUnicode, int FontFileIdx) {
    for (int index = 0; index < this.TotalFonts; ++index) {
      // Face names compare without regard to case. Height, width and the LOGFONT face name are not
      // among the fields compared.
      if (string.Compare(this.font[index].typeface, typeface, true) == 0 && this.font[index].IsUnicode == IsUnicode && this.font[index].FontFileIdx == FontFileIdx && this.font[index].lFont.lfEscapement == lFont.lfEscapement && this.font[index].lFont.lfOrientation == lFont.lfOrientation && this.font[index].lFont.lfWeight == lFont.lfWeight && this.font[index].lFont.lfItalic == lFont.lfItalic && this.font[index].lFont.lfUnderline == lFont.lfUnderline && this.font[index].lFont.lfStrikeOut == lFont.lfStrikeOut && this.font[index].lFont.lfCharSet == lFont.lfCharSet && this.font[index].lFont.lfOutPrecision == lFont.lfOutPrecision && this.font[index].lFont.lfClipPrecision == lFont.lfClipPrecision && this.font[index].lFont.lfQuality == lFont.lfQuality && this.font[index].lFont.lfPitchAndFamily == lFont.lfPitchAndFamily)
        return index;
    }
    return -1;
  }

  internal unsafe bool CompressFontFile(int idx) {
    byte[] fontData = this.FontFile[idx].FontData;
    int size = 0;
    // numGlyphs lies at offset 4 of maxp, and indexToLocFormat lies at offset 50 of head. A
    // nonzero indexToLocFormat means 32-bit loca offsets.
    int off = this.GetFontTablePtr(fontData, "maxp", out size) + 4;
    int NumGlyphs = this.FixShort(pc.MakeUshort(fontData, ref off));
    off = this.GetFontTablePtr(fontData, "head", out size) + 50;
    bool LongOffsets = this.FixShort(pc.MakeUshort(fontData, ref off)) != 0;
    int[] GlyphOff = new int[NumGlyphs + 1];
    off = this.GetFontTablePtr(this.FontFile[idx].FontData, "loca", out size);
    // loca holds NumGlyphs + 1 entries, so that each glyph's length is the difference between two
    // neighboring offsets. Short entries store half the offset, which is why they are doubled.
    for (int i = 0; i < NumGlyphs + 1; ++i)
    {
      if (LongOffsets)
        GlyphOff[i] = this.FixLong((int) pc.MakeUint(this.FontFile[idx].FontData, ref off));
      else
        GlyphOff[i] = 2 * this.FixShort(pc.MakeUshort(this.FontFile[idx].FontData, ref off));
    }
    this.AddToGlyphTable(IntPtr.Zero, idx, 0, 0, 0, 0);
    this.UpdateInUseGlyphTable(idx, GlyphOff, NumGlyphs);
    int totalGlyphs = this.FontFile[idx].TotalGlyphs;
    ushort[] glyph = this.FontFile[idx].glyph;
    ushort[] mapChar1 = this.FontFile[idx].MapChar1;
    ushort[] mapChar2 = this.FontFile[idx].MapChar2;
    ushort[] mapChar3 = this.FontFile[idx].MapChar3;
    // Sorts the glyph list in ascending order, with the same swaps applied to MapChar1, MapChar2
    // and MapChar3, so that each glyph keeps its character mappings.
    for (int i = 0; i < totalGlyphs; ++i)
    {
      for (int j = i + 1; j < totalGlyphs; ++j)
      {
        if (glyph[j] < glyph[i])
        {
          ushort tmp = glyph[i];
          glyph[i] = glyph[j];
          glyph[j] = tmp;
          tmp = mapChar1[i];
          mapChar1[i] = mapChar1[j];
          mapChar1[j] = tmp;
          tmp = mapChar2[i];
          mapChar2[i] = mapChar2[j];
          mapChar2[j] = tmp;
          tmp = mapChar3[i];
          mapChar3[i] = mapChar3[j];
          mapChar3[j] = tmp;
        }
      }
    }
    int FontDataSize;
    // The regenerated data replaces the entry's FontData and FontDataSize. The method returns true
    // in every case.
    byte[] data = this.GenerateCompressedFontData(idx, GlyphOff, NumGlyphs, out FontDataSize);
    this.FontFile[idx].FontData = data;
    this.FontFile[idx].FontDataSize = FontDataSize;
    return true;
  }
}
