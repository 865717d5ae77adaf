using System;
using System.Runtime.InteropServices;

#nullable enable
namespace CalvoTia.PD;

public partial class Pdn : COp {
  /// <summary>
  /// Records ExtFontId on the font file once. Negative ids are ignored, a full list drops the id
  /// silently, and the result is always true.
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

  /// <summary>
  /// Returns the font data only when the font can draw str, or when str already holds glyph
  /// indices. Otherwise it returns null with FontDataSize 0.
  /// </summary>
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
    byte[]? fontData = (byte[]) null;
    bool flag1 = false;
    int num1 = 0;
    FontDataSize = 0;
    // A null buffer makes GetFontData return the whole font's size. GDI_ERROR reads as -1 and
    // fails the test below.
    FontDataSize = (int) COp.Win32.GetFontData(hDC, 0U, 0U, IntPtr.Zero, 0U);
    if (FontDataSize > 0) {
      int index1;
      // Only CJK charsets reuse stored data, matched by face name and charset. Every other font is
      // read anew through GenerateFontData.
      for (index1 = 0; index1 < this.TotalFontFiles && (!this.IsCJKCharset(lFont.lfCharSet) || !(this.FontFile[index1].lFont.lfFaceName == lFont.lfFaceName) || this.FontFile[index1].lFont.lfCharSet != lFont.lfCharSet); ++index1)
        ;
      if (index1 < this.TotalFontFiles) {
        // Cloned so that changes to the returned array leave the stored copy intact.
        fontData = (byte[]) this.FontFile[index1].FontData.Clone();
        FontDataSize = this.FontFile[index1].FontDataSize;
      }
      else
        fontData = this.GenerateFontData(hDC, out FontDataSize);
      if (fontData == null)
        return (byte[]) null;
      if (IsGlyphIndex)
        flag1 = true;
      else {
        this.GetFontTablePtr(fontData, "loca", out num1);
        // A font with no loca table that is not OpenType is rejected.
        if (num1 > 0 || IsOpenType) {
          flag1 = false;
          int index2;
          // FontFileExists also records ExtFontId on the file it matches.
          if (str != null && StrSize > 0 && (index2 = this.FontFileExists(fontData, FontDataSize, lFont, false)) >= 0) {
            ushort[] chars = this.FontFile[index2].chars;
            int totalChars = this.FontFile[index2].TotalChars;
            int index3;
            for (index3 = 0; index3 < StrSize; ++index3) {
              int index4;
              // Characters repeated earlier in str have already been looked up.
              for (index4 = 0; index4 < index3 && str[index4] != str[index3]; ++index4)
                ;
              if (index4 >= index3) {
                index4 = 0;
                while (index4 < totalChars && (int) chars[index4] != (int) str[index3])
                  ++index4;
                // One character missing from the file's recorded chars ends the fast path, and
                // full validation follows.
                if (index4 == totalChars)
                  break;
              }
            }
            if (index3 == StrSize)
              flag1 = true;
          }
          if (!flag1 && fontData != null && FontDataSize > 0)
            flag1 = this.ValidateFontData(hDC, fontData, FontDataSize, str, StrSize, LowGlyphs, lFont);
        }
      }
    }
    if (!flag1) {
      FontDataSize = 0;
      fontData = (byte[]) null;
    }
    return fontData;
  }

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

  internal bool ValidateFontData(
    IntPtr hDC,
    byte[] FontData,
    int FontDataSize,
    ushort[] str,
    int StrSize,
    byte[] pGlyphs,
    COp.LOGFONT lFont)
  {
    bool flag1 = false;
    bool[] flagArray = new bool[StrSize + 1];
    if (FontData != null && !this.FontPropMatch(FontData, lFont))
      return false;
    if (pGlyphs != null) {
      // When pGlyphs is given, it must hold at least 256 entries. It is cleared before the
      // subtables fill it.
      for (int index = 0; index < 256; ++index)
        pGlyphs[index] = (byte) 0;
    }
    bool flag2 = false;
    for (int index = 0; index < StrSize; ++index) {
      // Any high surrogate (D800–DBFF) means the string needs supplementary-plane lookup.
      if ((int) str[index] >= 55296 && (int) str[index] <= 56319)
        flag2 = true;
      flagArray[index] = false;
    }
    int num1 = 0;
    pc.ClsOffset clsOffset = new pc.ClsOffset(FontData, ref num1);
    int num2 = this.FixShort(clsOffset.NumTables);
    for (int index1 = 0; index1 < num2; ++index1) {
      pc.ClsTableDir clsTableDir = new pc.ClsTableDir(FontData, ref num1);
      string type = clsTableDir.type;
      int index2;
      int num3 = index2 = this.FixLong(clsTableDir.offset);
      int num4 = this.FixLong(clsTableDir.length);
      // A table reaching past FontDataSize stops the directory scan.
      if (num3 + num4 > FontDataSize)
        break;
      if (type == "cmap") {
        pc.ClsCmapHdr clsCmapHdr = new pc.ClsCmapHdr(FontData, ref index2);
        int num5 = this.FixShort(clsCmapHdr.NumSubtables);
        int index3 = this.FixShort(clsCmapHdr.version);
        if (index3 != 0)
          break;
        // More than 100 subtables is treated as damaged data.
        if (num5 < 0 || num5 > 100)
          break;
        for (int index4 = 0; index4 < num5; ++index4) {
          pc.ClsCmapSubTable clsCmapSubTable = new pc.ClsCmapSubTable(FontData, ref index2);
          // Subtable offsets are relative to the start of the cmap table.
          int index5 = num3 + (int) this.FixLong(clsCmapSubTable.offset);
          if (index5 >= FontDataSize)
            break;
          ushort num6 = pc.MakeUshort(FontData, ref index5);
          int index6 = this.FixShort(num6);
          int num7 = this.FixShort(clsCmapSubTable.PlatformId);
          int num8 = this.FixShort(clsCmapSubTable.PlatformSpecId);
          // With an empty string, a Windows Unicode (3,1) format 4 subtable ends the scan. The
          // final loop then returns true for the empty string.
          if (num7 == 3 && num8 == 1 && index6 == 4 && StrSize == 0) {
            flag1 = true;
            break;
          }
          // Format 0 is a 256-entry byte map. Its glyph ids are copied out, and every character
          // below 256 counts as covered.
          if (index6 == 0) {
            int index7 = num3 + (int) this.FixLong(clsCmapSubTable.offset);
            pc.ClsCmapFmt clsCmapFmt = new pc.ClsCmapFmt(FontData, ref index7);
            if (pGlyphs != null) {
              for (int index8 = 0; index8 < 256; ++index8)
                pGlyphs[index8] = clsCmapFmt.glyphs[index8];
            }
            for (int index9 = 0; index9 < StrSize; ++index9) {
              if ((int) str[index9] < 256)
                flagArray[index9] = true;
            }
          }
          else if (index6 == 4 && !flag2) {
            // Format 4 covers only the Basic Multilingual Plane, so it is skipped when the string
            // holds a high surrogate. Such strings rely on format 12 or the GDI check below.
            int index10 = num3 + (int) this.FixLong(clsCmapSubTable.offset);
            pc.ClsCmapFmt4 clsCmapFmt4 = new pc.ClsCmapFmt4(FontData, ref index10);
            // The format 4 header stores the segment count doubled, so it is halved here.
            int num9 = this.FixShort(clsCmapFmt4.SegCount) / 2;
            int index11 = index10;
            ushort[] numArray1 = new ushort[num9 + 1];
            for (int index12 = 0; index12 < num9; ++index12) {
              ushort num10 = pc.MakeUshort(FontData, ref index11);
              numArray1[index12] = this.FixShort(num10);
            }
            // Skips the reserved pad word between the end-code and start-code arrays.
            pc.MakeUshort(FontData, ref index11);
            ushort[] numArray2 = new ushort[num9 + 1];
            for (int index13 = 0; index13 < num9; ++index13) {
              ushort num11 = pc.MakeUshort(FontData, ref index11);
              numArray2[index13] = this.FixShort(num11);
            }
            int index14 = 0;
            while (index14 < StrSize) {
              // Control characters below 32 are never checked.
              if ((int) str[index14] >= 32) {
                int index15;
                for (index15 = 0; index15 < index14 && (int) str[index15] != (int) str[index14]; ++index15)
                  ;
                if (index15 < index14) {
                  flagArray[index14] = true;
                }
                else {
                  int index16;
                  // numArray2 holds segment start codes and numArray1 end codes. A character
                  // counts as covered when it lies inside any segment; the glyph it maps to is not
                  // looked up.
                  for (index16 = 0; index16 < num9 && ((int) numArray2[index16] > (int) str[index14] || (int) numArray1[index16] < (int) str[index14]); ++index16)
                    ;
                  if (index16 != num9) {
                    flagArray[index14] = true;
                  }
                  else
                    break;
                }
              }
              ++index14;
            }
          }
          else if (index6 == 12) {
            int index17 = num3 + (int) this.FixLong(clsCmapSubTable.offset);
            pc.ClsCmapFmt12 clsCmapFmt12 = new pc.ClsCmapFmt12(FontData, ref index17);
            int num12 = (int) this.FixLong(clsCmapFmt12.nGroups);
            int index18 = index17;
            for (int index19 = 0; index19 < num12; ++index19) {
              uint src1 = pc.MakeUint(FontData, ref index18);
              uint src2 = pc.MakeUint(FontData, ref index18);
              uint src3 = pc.MakeUint(FontData, ref index18);
              uint num13 = this.FixLong(src1);
              uint num14 = this.FixLong(src2);
              uint num15 = this.FixLong(src3);
              // Equals 0x10000 - (0xD800 << 10) - 0xDC00, so (high << 10) + low + this offset
              // yields the code point.
              int num16 = -56613888;
              for (int index20 = 0; index20 < StrSize; ++index20) {
                long num17 = 0;
                bool flag3 = false;
                if ((int) str[index20] >= 32) {
                  flag3 = false;
                  if ((int) str[index20] >= 55296 && index20 + 1 < StrSize && (int) str[index20] <= 56319) {
                    // Joins a surrogate pair into a code point. Example: D83D DE00 gives 56685568
                    // + 56832 - 56613888 = 128512, which is U+1F600.
                    num17 = (long) (((int) str[index20] << 10) + (int) str[index20 + 1]) + (long) num16;
                    flag3 = true;
                  }
                  else
                    num17 = (long) str[index20];
                  if (num17 >= (long) num13 && num17 <= (long) num14) {
                    flagArray[index20] = true;
                    if (flag3) {
                      // The low surrogate is marked covered along with its high half and is
                      // skipped.
                      flagArray[index20 + 1] = true;
                      ++index20;
                    }
                  }
                }
              }
            }
          }
        }
        // Only the first cmap directory entry is examined, and the table scan ends here.
        break;
      }
    }
    int index21;
    // Characters that no subtable covered are checked through GDI. The first failure ends the loop
    // and makes the result false. Without a device context, any uncovered character fails.
    for (index21 = 0; index21 < StrSize; ++index21) {
      if ((int) str[index21] >= 32 && !flagArray[index21]) {
        if (!(hDC != IntPtr.Zero))
          break;
        ushort glyphIndex = this.GetGlyphIndex(hDC, str[index21]);
        if (glyphIndex == ushort.MaxValue)
          break;
        if ((int) str[index21] < 256) {
          // The glyph id must fit in the byte table pGlyphs.
          if ((int) glyphIndex >= 256)
            break;
          if (pGlyphs != null)
            pGlyphs[str[index21]] = (byte) glyphIndex;
        }
      }
    }
    return flag1 = index21 == StrSize;
  }

  /// <summary>
  /// Accepts every font, so the property check in ValidateFontData never rejects one.
  /// </summary>
  internal bool FontPropMatch(byte[] FontData, COp.LOGFONT lFont) => true;

  internal bool GetFontProps(byte[] FontData, out bool IsBold, out bool IsItalic) {
    int offset = 0;
    IsBold = IsItalic = false;
    if (FontData == null)
      return false;
    int fontTablePtr = this.GetFontTablePtr(FontData, "OS/2", out offset);
    bool validData1;
    pc.StrOS2 strOs2 = pc.StrOS2.FromByteArray(FontData, fontTablePtr, out validData1);
    if (!validData1)
      return false;
    ushort num1 = this.FixShort(strOs2.fsSelection);
    ushort num2 = this.FixShort(strOs2.usWeightClass);
    // fsSelection bit 0 marks italic and bit 5 marks bold. A weight class above FW_REGULAR also
    // counts as bold.
    IsItalic = ((int) num1 & 1) != 0;
    bool isBold = ((int) num1 & 32) != 0;
    int num3 = Pdn.FW_REGULAR < (int) num2 ? 1 : 0;
    IsBold = (((isBold ? 1 : 0) | num3) != 0 ? 1 : 0) != 0;
    if (!IsItalic) {
      int fontTablePtr1 = this.GetFontTablePtr(FontData, "post", out offset);
      bool validData2;
      pc.StrPost strPost = pc.StrPost.FromByteArray(FontData, fontTablePtr1, out validData2);
      if (!validData2)
        return false;
      IsItalic = strPost.italicAngle != 0U;
    }
    return true;
  }

  /// <summary>
  /// Finds a registered file with the same size, charset and bytes, and records ExtFontId on it.
  /// Returns -1 when no file matches.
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

  public static int MemCmp(byte[] a, byte[] b, int count) => COp.Win32.memcmp(a, b, count);

  /// <summary>
  /// Builds a TrueType file from the selected font's tables: a table directory, then each table
  /// padded to 4 bytes. Returns null when a required table is missing.
  /// </summary>
  internal unsafe byte[] GenerateFontData(IntPtr hDC, out int pFontDataSize) {
    byte[] fontData = (byte[]) null;
    string[] strArray = new string[20];
    int num1 = 0;
    int offset1 = 0;
    int offset2 = 0;
    pc.ClsOffset clsOffset = new pc.ClsOffset((byte[]) null, ref offset1);
    pc.ClsTableDir clsTableDir = new pc.ClsTableDir((byte[]) null, ref offset2);
    pFontDataSize = 0;
    // Fonts without a glyf table are copied whole. The array is one byte longer than the size
    // reported.
    if (this.IsOTF(hDC))
    {
      int num2 = (int) COp.Win32.GetFontData(hDC, 0U, 0U, IntPtr.Zero, 0U);
      if (num2 == -1)
        return (byte[]) null;
      fontData = new byte[num2 + 1];
      COp.Win32.GetFontData(hDC, 0U, 0U, fontData, (uint) num2);
      pFontDataSize = num2;
      return fontData;
    }
    strArray[0] = "head";
    int num3 = num1 + 1;
    strArray[num3] = "hhea";
    int num4 = num3 + 1;
    strArray[num4] = "loca";
    int num5 = num4 + 1;
    strArray[num5] = "maxp";
    int num6 = num5 + 1;
    strArray[num6] = "cvt ";
    // cvt, prep, OS/2, post and fpgm are optional. The index advances only when the table exists;
    // otherwise the next name overwrites the slot.
    int fontDataSize1 = (int) COp.Win32.GetFontData(hDC, this.MakeTableName(strArray[num6]), 0U, IntPtr.Zero, 0U);
    if (fontDataSize1 != -1)
      ++num6;
    strArray[num6] = "prep";
    int fontDataSize2 = (int) COp.Win32.GetFontData(hDC, this.MakeTableName(strArray[num6]), 0U, IntPtr.Zero, 0U);
    if (fontDataSize2 != -1)
      ++num6;
    strArray[num6] = "glyf";
    int num7 = num6 + 1;
    strArray[num7] = "hmtx";
    int num8 = num7 + 1;
    strArray[num8] = "OS/2";
    if ((int) COp.Win32.GetFontData(hDC, this.MakeTableName(strArray[num8]), 0U, IntPtr.Zero, 0U) != -1)
      ++num8;
    int num9 = num8;
    strArray[num9] = "post";
    if ((int) COp.Win32.GetFontData(hDC, this.MakeTableName(strArray[num9]), 0U, IntPtr.Zero, 0U) != -1)
      ++num9;
    int num10 = num9;
    strArray[num10] = "fpgm";
    int fontDataSize3 = (int) COp.Win32.GetFontData(hDC, this.MakeTableName(strArray[num10]), 0U, IntPtr.Zero, 0U);
    if (fontDataSize3 != -1)
      ++num10;
    strArray[num10] = "cmap";
    int num11 = num10 + 1;
    // The header and directory come first, so length is always the offset of the next table.
    int length = pc.ClsOffset.SizeOf() + num11 * pc.ClsTableDir.SizeOf();
    fontData = new byte[length];
    clsOffset.ScalerType = (uint) this.FixLong(65536);
    clsOffset.NumTables = this.FixShort((ushort) num11);
    // Computes num13 = floor(log2(numTables)). Example: 12 tables give entrySelector 3,
    // searchRange 128 and rangeShift 64.
    int num12 = num11;
    int num13 = 0;
    while (num12 >= 2)
    {
      num12 >>= 1;
      ++num13;
    }
    int num14 = (1 << num13) * 16;
    clsOffset.SearchRange = this.FixShort((ushort) num14);
    clsOffset.EntrySelector = this.FixShort((ushort) num13);
    clsOffset.RangeShift = this.FixShort((ushort) (num11 * 16 - num14));
    int offset3 = 0;
    clsOffset.Save(fontData, ref offset3);
    for (int index = 0; index < num11; ++index)
    {
      int fontDataSize4 = (int) COp.Win32.GetFontData(hDC, this.MakeTableName(strArray[index]), 0U, IntPtr.Zero, 0U);
      // A missing OS/2 or post table is skipped; any other missing table aborts.
      if (fontDataSize4 == -1 && strcmpi(strArray[index], "OS/2") == 0 || fontDataSize4 == -1 && strcmpi(strArray[index], "post") == 0)
        continue;
      if (fontDataSize4 == -1)
        return (byte[]) null;
      // Rounds up to a multiple of 4, for example 13 to 16. The pad is zeroed and included in the
      // checksum.
      int num15 = 4 * ((fontDataSize4 + 3) / 4);
      fontData = this.ReAlloc(fontData, length + num15);
      byte[] destinationArray = new byte[num15];
      COp.Win32.GetFontData(hDC, this.MakeTableName(strArray[index]), 0U, destinationArray, (uint) fontDataSize4);
      this.CopyArray(destinationArray, 0, fontData, length, fontDataSize4);
      int sourceIndex;
      for (sourceIndex = fontDataSize4; sourceIndex < num15; ++sourceIndex)
        fontData[length + sourceIndex] = (byte) 0;
      clsTableDir.type = strArray[index];
      clsTableDir.offset = this.FixLong(length);
      clsTableDir.length = this.FixLong(fontDataSize4);
      clsTableDir.CheckSum = this.FixLong(this.TableCheckSum(fontData, length, num15));
      clsTableDir.Save(fontData, ref offset3);
      length += num15;
    }
    pFontDataSize = length;
    return fontData;
  }

  /// <summary>
  /// A font with no glyf table is treated as OpenType.
  /// </summary>
  internal unsafe bool IsOTF(IntPtr hDC) => (int) COp.Win32.GetFontData(hDC, this.MakeTableName("glyf"), 0U, IntPtr.Zero, 0U) == -1;

  /// <summary>
  /// Packs the tag with its first character in the low byte, the order GetFontData expects. The
  /// name must be four characters long, hence "cvt " with its space.
  /// </summary>
  internal uint MakeTableName(string x) => (uint) ((int) x[3] << 24 | (int) x[2] << 16 | (int) x[1] << 8) | (uint) x[0];

  internal int AddToFontTable(string typeface, COp.LOGFONT lFont, bool IsUnicode, int FontFileIdx) {
    int num = this.FontExists(typeface, lFont, IsUnicode, FontFileIdx);
    if (num >= 0)
      return num;
    if (this.TotalFonts >= this.MaxFonts) {
      // Grows the array by a quarter, and at least to TotalFonts + 10. Example: MaxFonts 40 gives
      // 50, and MaxFonts 0 gives 10.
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

  /// <summary>
  /// Height and width are not compared, so fonts differing only in size share one entry. The
  /// typeface is compared without regard to case.
  /// </summary>
  internal int FontExists(string typeface, COp.LOGFONT lFont, bool IsUnicode, int FontFileIdx) {
    for (int index = 0; index < this.TotalFonts; ++index) {
      if (string.Compare(this.font[index].typeface, typeface, true) == 0 && this.font[index].IsUnicode == IsUnicode && this.font[index].FontFileIdx == FontFileIdx && (int) this.font[index].lFont.lfEscapement == (int) lFont.lfEscapement && (int) this.font[index].lFont.lfOrientation == (int) lFont.lfOrientation && (int) this.font[index].lFont.lfWeight == (int) lFont.lfWeight && (int) this.font[index].lFont.lfItalic == (int) lFont.lfItalic && (int) this.font[index].lFont.lfUnderline == (int) lFont.lfUnderline && (int) this.font[index].lFont.lfStrikeOut == (int) lFont.lfStrikeOut && (int) this.font[index].lFont.lfCharSet == (int) lFont.lfCharSet && (int) this.font[index].lFont.lfOutPrecision == (int) lFont.lfOutPrecision && (int) this.font[index].lFont.lfClipPrecision == (int) lFont.lfClipPrecision && (int) this.font[index].lFont.lfQuality == (int) lFont.lfQuality && (int) this.font[index].lFont.lfPitchAndFamily == (int) lFont.lfPitchAndFamily)
        return index;
    }
    return -1;
  }

  internal unsafe bool CompressFontFile(int idx) {
    byte[] fontData = this.FontFile[idx].FontData;
    int num1 = 0;
    // numGlyphs sits at byte 4 of maxp, and indexToLocFormat at byte 50 of head.
    int fontTablePtr1 = this.GetFontTablePtr(fontData, "maxp", out num1);
    int index1 = fontTablePtr1 + 4;
    int num2 = (int) this.FixShort(pc.MakeUshort(fontData, ref index1));
    int fontTablePtr2 = this.GetFontTablePtr(fontData, "head", out num1);
    int index2 = fontTablePtr2 + 50;
    uint num3 = (uint) this.FixShort(pc.MakeUshort(fontData, ref index2));
    // A nonzero indexToLocFormat means 32-bit loca offsets. 16-bit offsets are stored halved, so
    // they are doubled below.
    bool flag = num3 != 0U;
    // loca holds numGlyphs + 1 offsets, so each glyph's length is the next offset minus its own.
    int[] numArray = new int[num2 + 1];
    int fontTablePtr3 = this.GetFontTablePtr(this.FontFile[idx].FontData, "loca", out num1);
    for (int index3 = 0; index3 < num2 + 1; ++index3)
    {
      if (flag)
      {
        uint num4 = pc.MakeUint(this.FontFile[idx].FontData, ref fontTablePtr3);
        numArray[index3] = this.FixLong((int) num4);
      }
      else
      {
        ushort num5 = pc.MakeUshort(this.FontFile[idx].FontData, ref fontTablePtr3);
        numArray[index3] = 2 * (int) this.FixShort(num5);
      }
    }
    this.AddToGlyphTable((IntPtr) 0, idx, 0, 0, (ushort) 0, (byte) 0);
    this.UpdateInUseGlyphTable(idx, numArray, num2);
    int totalGlyphs = this.FontFile[idx].TotalGlyphs;
    ushort[] glyph = this.FontFile[idx].glyph;
    ushort[] mapChar1 = this.FontFile[idx].MapChar1;
    ushort[] mapChar2 = this.FontFile[idx].MapChar2;
    ushort[] mapChar3 = this.FontFile[idx].MapChar3;
    // Sorts glyph ids in ascending order, swapping MapChar1–3 in step so each character mapping
    // stays with its glyph.
    for (int index4 = 0; index4 < totalGlyphs; ++index4)
    {
      for (int index5 = index4 + 1; index5 < totalGlyphs; ++index5)
      {
        if ((int) glyph[index5] < (int) glyph[index4])
        {
          ushort num6 = glyph[index4];
          glyph[index4] = glyph[index5];
          glyph[index5] = num6;
          ushort num7 = mapChar1[index4];
          mapChar1[index4] = mapChar1[index5];
          mapChar1[index5] = num7;
          ushort num8 = mapChar2[index4];
          mapChar2[index4] = mapChar2[index5];
          mapChar2[index5] = num8;
          ushort num9 = mapChar3[index4];
          mapChar3[index4] = mapChar3[index5];
          mapChar3[index5] = num9;
        }
      }
    }
    int FontDataSize;
    byte[] numArray1 = this.GenerateCompressedFontData(idx, numArray, num2, out FontDataSize);
    // The compressed data replaces the file's full font data.
    this.FontFile[idx].FontData = numArray1;
    this.FontFile[idx].FontDataSize = FontDataSize;
    return true;
  }
}
