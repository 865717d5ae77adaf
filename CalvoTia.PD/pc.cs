/*
 * Holds the data layouts shared by a PDF writer that reads EMF records: its output state,
 * sequential structs laid over EMF record bodies and over the GDI comments the caller embeds,
 * per-document tables (fonts, pictures, patterns, marked-content ids, structure elements), and
 * readers for sfnt font tables. The four static helpers read and write little-endian integers and
 * advance one index passed by ref. Each sfnt reader therefore leaves idx just past what it
 * consumed, so readers can be chained over one buffer. Structure elements get a total order from
 * ClsPdfElemSortByLineAndLevel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace CalvoTia.PD
{
	/// <summary>
	/// The PDF output state, the EMF record and comment structures as DoMetafileProc reads them,
	/// the document's tables and the sfnt table readers.
	/// </summary>
	public class pc
	{
		// Reads two or four bytes in memory order and moves the index; FixShort and FixLong then
		// turn the big-endian sfnt value around.
		internal static ushort MakeUshort(byte[] data, ref int idx)
		{
			// The byte at idx becomes the low byte. Big-endian sfnt bytes 0x12 0x34, meaning
			// 0x1234, come out as 0x3412.
			ushort val = (ushort)(data[idx] | (data[idx + 1] << 8));
			idx += 2;
			return val;
		}

		internal static uint MakeUint(byte[] data, ref int idx)
		{
			// Bytes 01 02 03 04 give 0x04030201. When the last byte is 0x80 or more, the int shift
			// goes negative, but the cast to uint keeps the same bits.
			uint val = (uint)(data[idx] | (data[idx + 1] << 8) | (data[idx + 2] << 16) | (data[idx + 3] << 24));
			idx += 4;
			return val;
		}

		internal static void SaveUshort(byte[] data, ref int idx, ushort val)
		{
			// Low byte first, mirroring MakeUshort, so a value read with MakeUshort and saved here
			// gets its original bytes back unchanged.
			data[idx++] = (byte)val;
			data[idx++] = (byte)(val >> 8);
		}

		internal static void SaveUint(byte[] data, ref int idx, uint val)
		{
			// Low half first: 0x04030201 is written as 01 02 03 04, the order MakeUint reads. A
			// read followed by a save round-trips, and no swap is needed in between.
			SaveUshort(data, ref idx, (ushort)val);
			SaveUshort(data, ref idx, (ushort)(val >> 16));
		}

		/// <summary>
		/// State shared by the output routines. The file position of buf[i] is BufBase + i, so
		/// positions stay right after part of the document has gone to oFile.
		/// </summary>
		internal class ClsPdfOut
		{
			internal byte[] buf;
			internal int BufIndex;
			internal FileStream oFile;
			internal uint flags;
			internal int indents;
			internal int StreamType;	// 0 objects, 1 page, 2 resource, 3 field
			internal char[] pResource;
			internal int ResourceLen;
			internal char[] pField;
			internal int FieldLen;
			internal int FieldMaxLen;
			internal int TotalObjects;
			internal int[] pObjectLoc;
			internal int TotalPages;
			internal int[] pPageObj;
			internal int StateCount;
			internal byte[] line;	// the pending line, flushed to the stream StreamType selects
			internal int LineLen;
			internal char[] pContent;	// the page's content (StreamType 1)
			internal int ContentLen;
			internal int BufBase;	// file offset of buf[0]: above 0 once oFile took part of the document
		}

		//////////////////////////////
		// EMF records, after the record type and size
		//////////////////////////////
		[StructLayout(LayoutKind.Sequential)]
		internal struct StrOrgEx
		{
			internal int x;
			internal int y;
		}

		/// <summary>
		/// Sequential layout makes the field order the byte order of the record body. Reordering or
		/// retyping a field shifts everything after it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct StrExtEx
		{
			internal int cx;
			internal int cy;
		}

		/// <summary>
		/// In EMR_RESTOREDC this value is relative: -1 restores the most recently saved state.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct StrRestoreDC
		{
			internal int SavedDC;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct StrPointRec
		{
			internal int x;
			internal int y;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct StrRectangle
		{
			internal int BoundsLeft;
			internal int BoundsTop;
			internal int BoundsRight;
			internal int BoundsBottom;
		}

		/// <summary>
		/// offString and offDx count from the record's start. The string is nChars UTF-16 units at
		/// offString, and offDx points at the character advances.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct StrExtTextOut
		{
			internal int BoundsLeft;
			internal int BoundsTop;
			internal int BoundsRight;
			internal int BoundsBottom;
			internal uint iGraphicsMode;
			internal float exScale;
			internal float eyScale;
			internal int RefPointX;
			internal int RefPointY;
			internal uint nChars;
			internal uint offString;
			internal uint fOptions;
			internal int RectLeft;
			internal int RectTop;
			internal int RectRight;
			internal int RectBottom;
			internal uint offDx;
		}

		/// <summary>
		/// A record body that is a single float, read the same way as the int records.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct StrValF
		{
			internal float val;
		}

		// EMR_BITBLT; EMR_STRETCHBLT and EMR_ALPHABLEND add cxSrc and cySrc after it, EMR_MASKBLT the
		// mask (xMask, yMask, UsageMask, offBmiMask, cbBmiMask, offBitsMask, cbBitsMask). The
		// offsets count from the record's start.
		[StructLayout(LayoutKind.Sequential)]
		internal struct StrBitBlt
		{
			internal int BoundsLeft;
			internal int BoundsTop;
			internal int BoundsRight;
			internal int BoundsBottom;
			internal int xDest;
			internal int yDest;
			internal int cxDest;
			internal int cyDest;
			internal uint rop;	// BLENDFUNCTION in EMR_ALPHABLEND
			internal int xSrc;
			internal int ySrc;
			internal COp.XFORM XformSrc;
			internal uint BkColorSrc;
			internal uint UsageSrc;
			internal int offBmiSrc;
			internal int cbBmiSrc;
			internal int offBitsSrc;
			internal int cbBitsSrc;
		}

		/// <summary>
		/// The field order differs from StrBitBlt. The source size sits before the bitmap offsets,
		/// UsageSrc and rop follow them, and the destination size comes last, so the two structs
		/// can't be read by shared positions.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct StrStretchDiBits
		{
			internal int BoundsLeft;
			internal int BoundsTop;
			internal int BoundsRight;
			internal int BoundsBottom;
			internal int xDest;
			internal int yDest;
			internal int xSrc;
			internal int ySrc;
			internal int cxSrc;
			internal int cySrc;
			internal int offBmiSrc;
			internal int cbBmiSrc;
			internal int offBitsSrc;
			internal int cbBitsSrc;
			internal uint UsageSrc;
			internal uint rop;
			internal int cxDest;
			internal int cyDest;
		}

		//////////////////////////////
		// GDI comments written by the caller; sign holds the two or three letter signature
		//////////////////////////////
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct StrPdfBkm
		{
			/// <summary>
			/// Marshalled as four inline bytes. A two or three letter signature fills the start,
			/// and the next field begins after those four bytes.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			internal byte[] sign;
			internal int level;
			internal int page;
			internal int y;
			/// <summary>
			/// With CharSet.Unicode this is 256 UTF-16 units inline. ByValTStr keeps at most 255
			/// characters plus the terminating null.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			internal string text;

			/// <summary>
			/// A struct copy duplicates value fields and the immutable string reference, but sign
			/// is an array. Without the Clone, the copy and the original would share and change the
			/// same bytes.
			/// </summary>
			internal StrPdfBkm Copy()
			{
				StrPdfBkm c = this;
				c.sign = (byte[])sign.Clone();
				return c;
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct StrPdfHlink
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			internal byte[] sign;
			internal int x;
			internal int y;
			internal int width;
			internal int height;
			internal int obj;
			internal int LinkMcid;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			internal string link;

			/// <summary>
			/// Same copying as StrPdfBkm.Copy, since sign is the only field here that can change in
			/// place.
			/// </summary>
			internal StrPdfHlink Copy()
			{
				StrPdfHlink c = this;
				c.sign = (byte[])sign.Clone();
				return c;
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct StrPdfFontId
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			internal byte[] sign;
			internal int FontId;
			internal int expand;
			internal int BaseHeight;
			internal int ScaleX;
			internal int TwipsSize;
			/// <summary>
			/// A bool in a marshalled struct defaults to a four-byte BOOL, so NonStruct and
			/// IsXparent each take an int's place in the comment's bytes.
			/// </summary>
			internal bool NonStruct;
			internal int lang;
			internal int CellId;
			internal int BkColor;
			internal int YAdj;
			internal int artifact;
			internal bool IsXparent;
			internal int XparentColor;
		}

		// The JPEG file follows. x, y (the top left), width, height place it in the units of the
		// metafile being drawn (PdcDrawMetafile's DpiX, DpiY to the inch), without its transform.
		[StructLayout(LayoutKind.Sequential)]
		internal struct StrPdfJpeg
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			internal byte[] sign;
			internal int length;
			internal int x;
			internal int y;
			internal int width;
			internal int height;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct StrPdfPictAltText
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			internal byte[] sign;
			internal int len;
			internal int charset;
			internal int CellId;
		}

		// A packed DIB follows (header, colour table or masks, pixels); 32 bpp pixels carry straight
		// alpha in their fourth byte. x, y, width, height as in StrPdfJpeg.
		[StructLayout(LayoutKind.Sequential)]
		internal struct StrPdfAlphaPict
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			internal byte[] sign;
			internal int length;
			internal int x;
			internal int y;
			internal int width;
			internal int height;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct StrPdfShape
		{
			internal const int TypeLine = 0;	// from (x, y) to (x + width, y + height)
			internal const int TypeEllipse = 2;	// in the box x, y, width, height

			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			internal byte[] sign;
			internal int type;	// any other type is a rectangle
			internal int x;	// logical units, as the drawing records
			internal int y;
			internal int width;
			internal int height;
			internal int LineWidth;	// 0: no outline
			internal uint LineColor;
			internal bool filled;
			internal uint FillColor;
		}

		/// <summary>
		/// Mirrors ClsPdfElem field for field up to ParaId, and ListText keeps at most 31
		/// characters. ClsPdfElem adds the tree links and object numbers, so a field added here
		/// needs its twin there.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct StrPdfElem
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			internal byte[] sign;
			internal int type;
			internal int level;
			internal int line;
			internal int HeadingLevel;
			internal int LeftIndent;
			internal int RightIndent;
			internal int FirstIndent;
			internal int ParaFlags;
			internal int pflags;
			internal int SpaceBefore;
			internal int SpaceAfter;
			internal int SpaceBetween;
			internal int flow;
			internal int TextAngle;
			internal bool filled;
			internal int BkColor;
			internal int x;
			internal int y;
			internal int width;
			internal int height;
			internal int LeftMargin;
			internal int RightMargin;
			internal int TopMargin;
			internal int BotMargin;
			internal int LeftBrdrWidth;
			internal int RightBrdrWidth;
			internal int TopBrdrWidth;
			internal int BotBrdrWidth;
			internal int flags;
			internal int LeftBrdrColor;
			internal int RightBrdrColor;
			internal int TopBrdrColor;
			internal int BotBrdrColor;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			internal string ListText;
			internal int RowSpan;
			internal int ColSpan;
			internal int CellId;
			internal int CellLevel;
			internal int row;
			internal int ParentCell;
			internal int ParaId;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct StrPdfField
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public byte[] sign;
			public bool begin;
			public int page;
			public int x;
			public int y;
			public int width;
			public int height;
			public int type;	// 1 signature, 2 text
			public int OrigY;
			public int obj;
			public int ObjField;
			public int ObjSign;
			public int SigSpaceOff;
			public int SigSpaceLen;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string CertName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
			public string DateTime;

			/// <summary>
			/// Assigning a new struct to this zeroes every field first. sign then gets a real
			/// four-byte array, so Copy's Clone has something to clone, and the strings are set to
			/// empty rather than null. ObjField and ObjSign are set to -1, while every other number
			/// stays 0.
			/// </summary>
			public void init()
			{
				this = new StrPdfField();
				sign = new byte[4];
				CertName = "";
				DateTime = "";
				ObjField = ObjSign = -1;
			}

			/// <summary>
			/// Marshals to unmanaged memory and copies it back, so the bytes follow the marshalled
			/// layout, not the managed one. That layout is sign 4, begin as a 4-byte BOOL, 12 ints
			/// (48), CertName 128×2 and DateTime 64×2, which gives 440 bytes. StructureToPtr is
			/// passed false because the block is freshly allocated and holds nothing to free.
			/// </summary>
			public byte[] ToByteArray()
			{
				int len = Marshal.SizeOf(this);
				byte[] data = new byte[len];
				IntPtr ptr = Marshal.AllocHGlobal(len);
				Marshal.StructureToPtr(this, ptr, false);
				Marshal.Copy(ptr, data, 0, len);
				Marshal.FreeHGlobal(ptr);
				return data;
			}

			public StrPdfField Copy()
			{
				// Needs sign non-null, as init leaves it, or Clone throws. CertName and DateTime
				// can be shared because strings are immutable.
				StrPdfField c = this;
				c.sign = (byte[])sign.Clone();
				return c;
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct StrPdfEmbedFont
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			internal byte[] sign;
			internal int length;
		}

		internal struct StrPdfRadio
		{
			internal int left;
			internal int right;
			internal int top;
			internal int bottom;
		}

		//////////////////////////////
		// Document tables
		//////////////////////////////
		// A brush that EMR_CREATEBRUSHINDIRECT made, at its index in the metafile's handle table.
		internal class StrHandleTable
		{
			internal bool InUse;
			internal uint style;	// BS_SOLID, BS_NULL or BS_HATCHED
			internal uint color;
			internal uint hatch;
		}

		/// <summary>
		/// Image, pen and brush fields sit side by side in one struct. As a struct, assigning it
		/// copies every field, but both copies still point at the same data array.
		/// </summary>
		internal struct StrMetaObject
		{
			internal bool InUse;
			internal int ObjectType;
			// image
			internal int ImageType;
			internal int PixelWidth;
			internal int PixelHeight;
			internal int stride;
			internal uint PixelFormat;
			internal int BitmapType;
			internal int MetaType;
			internal byte[] data;
			// pen
			internal int PenUnit;
			internal float PenWidth;
			internal int StartCap;
			internal int EndCap;
			internal int LineJoin;
			internal float MiterLimit;
			internal int LineStyle;
			internal int DashedLineCapType;
			internal int DashedLineOffset;
			internal int PenAlignment;
			// brush
			internal int BrushType;
			internal uint BrushColor;
			internal int HatchStyle;
			internal uint ForeColor;
			internal uint BackColor;
		}

		// What a PDF "q" saves of the state the writer tracks.
		internal class ClsState
		{
			internal float CurSx;
			internal float CurSy;
			internal float CurTx;
			internal float CurTy;
		}

		internal class ClsPdfFont
		{
			internal int obj;
			internal string typeface;
			internal COp.LOGFONT lFont;
			internal bool IsUnicode;
			internal int FontFileIdx;
			internal int PointSize2;
			internal int AttribObj;
		}

		internal class ClsFontFile
		{
			internal COp.LOGFONT lFont;
			internal byte[] FontData;
			internal int FontDataSize;
			internal int[] ExtFont = new int[COp.MAX_EXT_FONTS];
			internal int TotalExtFonts;
			internal ushort[] chars;
			internal int TotalChars;
			internal ushort[] glyph;
			internal ushort[] MapChar1;
			internal ushort[] MapChar2;
			internal ushort[] MapChar3;
			internal int TotalGlyphs;
			internal int MaxGlyphs;
			internal byte[] LowGlyphs;
			internal bool IsBold;
			internal bool IsItalic;
		}

		internal class ClsPdfPict
		{
			internal int obj;
			internal int TerPict;
			internal int SubPict;
			internal int width;
			internal int height;
			internal int bits;	// bits per component
			internal int comps;	// components of a JPEG picture; 0 when data holds pixels
			internal byte[] palette;	// RGB triples of an indexed picture; null for DeviceRGB
			internal byte[] data;	// rows of pixels, or the JPEG file
			internal byte[] alpha;	// soft mask, a byte a pixel; null when opaque
			internal int[] key;	// the /Mask colour key of the transparent colour; null when none
		}

		internal class ClsEmbedFile
		{
			internal string FileName;
			internal int FileSpecObj;
		}

		// A hatch tile, written as pattern /P<index>.
		internal class ClsPatObject
		{
			internal int ObjNbr;
			internal int hatch;	// HS_HORIZONTAL ... HS_DIAGCROSS
			internal uint color;
			internal uint BkColor;
			internal bool opaque;	// the background is filled with BkColor
		}

		internal class ClsMcid
		{
			internal int obj;
			internal int page;
			internal int McidNbr;
			internal int ParaId;
			internal int FontId;
			internal int TextColor;
			internal int BkColor;
			internal int PointSize2;
			internal int TextAngle;
			internal int lang;
			internal bool IsNonStruct;
			internal int NonStructCharSet;
			internal bool SuppressText;
			internal string ActualText;
			internal bool IsLink;
			internal int LinkIdx;
		}

		internal class ClsPdfElem
		{
			/// <summary>
			/// Values for the type field.
			/// </summary>
			internal const int TypeText = 0;
			internal const int TypeList = 1;
			internal const int TypeLgroup = 2;
			internal const int TypeLbody = 3;
			internal const int TypeTable = 4;
			internal const int TypeThead = 5;
			internal const int TypeTbody = 6;
			internal const int TypeTr = 7;
			internal const int TypeTd = 8;
			internal const int TypeSect = 9;

			internal int type;
			internal int level;
			internal int line;
			internal int HeadingLevel;
			internal int LeftIndent;
			internal int RightIndent;
			internal int FirstIndent;
			internal int ParaFlags;
			internal int pflags;
			internal int SpaceBefore;
			internal int SpaceAfter;
			internal int SpaceBetween;
			internal int flow;
			internal int TextAngle;
			internal bool filled;
			internal int BkColor;
			internal int x;
			internal int y;
			internal int width;
			internal int height;
			internal int LeftMargin;
			internal int RightMargin;
			internal int TopMargin;
			internal int BotMargin;
			internal int LeftBrdrWidth;
			internal int RightBrdrWidth;
			internal int TopBrdrWidth;
			internal int BotBrdrWidth;
			internal int flags;
			internal int LeftBrdrColor;
			internal int RightBrdrColor;
			internal int TopBrdrColor;
			internal int BotBrdrColor;
			internal string ListText;
			internal int RowSpan;
			internal int ColSpan;
			internal int CellId;
			internal int CellLevel;
			internal int row;
			internal int ParentCell;
			internal int ParaId;
			/// <summary>
			/// The comparer's last key. A sort with that comparer keeps elements of equal line and
			/// level in this order, even when the sort itself is unstable, as List.Sort is.
			/// </summary>
			internal int UnsortedIdx;
			internal int parent;
			internal int FirstChild;
			internal int LastChild;
			internal int FirstMcid;
			internal int LastMcid;
			internal int obj;
			internal int AttribObj;
		}

		internal class ClsPdfElemSortByLineAndLevel : IComparer<ClsPdfElem>
		{
			public int Compare(ClsPdfElem a, ClsPdfElem b)
			{
				if (a.line != b.line)
					return a.line.CompareTo(b.line);
				if (a.level != b.level)
					return a.level.CompareTo(b.level);
				return a.UnsortedIdx.CompareTo(b.UnsortedIdx);
			}
		}

		//////////////////////////////
		// sfnt tables, read and saved in memory order
		//////////////////////////////
		internal class ClsOffset
		{
			internal uint ScalerType;
			internal ushort NumTables;
			internal ushort SearchRange;
			internal ushort EntrySelector;
			internal ushort RangeShift;

			/// <summary>
			/// With null data every field stays 0 and idx is not moved. Otherwise the constructor
			/// reads the 12 bytes SizeOf reports, still byte-swapped.
			/// </summary>
			internal ClsOffset(byte[] data, ref int idx)
			{
				if (data == null)
					return;
				ScalerType = MakeUint(data, ref idx);
				NumTables = MakeUshort(data, ref idx);
				SearchRange = MakeUshort(data, ref idx);
				EntrySelector = MakeUshort(data, ref idx);
				RangeShift = MakeUshort(data, ref idx);
			}

			/// <summary>
			/// One uint and four ushorts: 4 + 4×2 = 12, the same bytes the constructor reads and
			/// Save writes.
			/// </summary>
			internal static int SizeOf()
			{
				return 12;
			}

			/// <summary>
			/// Writes in the constructor's order and byte order, so reading then saving reproduces
			/// the directory header exactly.
			/// </summary>
			internal void Save(byte[] data, ref int idx)
			{
				SaveUint(data, ref idx, ScalerType);
				SaveUshort(data, ref idx, NumTables);
				SaveUshort(data, ref idx, SearchRange);
				SaveUshort(data, ref idx, EntrySelector);
				SaveUshort(data, ref idx, RangeShift);
			}
		}

		internal class ClsTableDir
		{
			internal string type;
			internal uint CheckSum;
			internal int offset;
			internal int length;

			internal ClsTableDir(byte[] data, ref int idx)
			{
				if (data == null)
					return;
				// The tag's four ASCII bytes are kept in file order with no swap. The uint fields
				// after it, like the others, are still in memory order.
				type = new string(new char[] { (char)data[idx], (char)data[idx + 1], (char)data[idx + 2], (char)data[idx + 3] });
				idx += 4;
				CheckSum = MakeUint(data, ref idx);
				// In the default unchecked context, a swapped value with the top bit set becomes
				// negative here.
				offset = (int)MakeUint(data, ref idx);
				length = (int)MakeUint(data, ref idx);
			}

			/// <summary>
			/// Four tag bytes plus three uints: 4 + 3×4 = 16.
			/// </summary>
			internal static int SizeOf()
			{
				return 16;
			}

			internal void Save(byte[] data, ref int idx)
			{
				// type must have at least four characters. Only the low byte of each character is
				// written.
				for (int i = 0; i < 4; i++)
					data[idx++] = (byte)type[i];
				SaveUint(data, ref idx, CheckSum);
				SaveUint(data, ref idx, (uint)offset);
				SaveUint(data, ref idx, (uint)length);
			}
		}

		internal class ClsCmapHdr
		{
			internal ushort version;
			internal ushort NumSubtables;

			/// <summary>
			/// data must be non-null here, since there is no null check as in ClsOffset. The 4
			/// bytes read are followed by NumSubtables encoding records.
			/// </summary>
			internal ClsCmapHdr(byte[] data, ref int idx)
			{
				version = MakeUshort(data, ref idx);
				NumSubtables = MakeUshort(data, ref idx);
			}
		}

		internal class ClsCmapSubTable
		{
			internal ushort PlatformId;
			internal ushort PlatformSpecId;
			internal uint offset;

			/// <summary>
			/// Each record takes 8 bytes, so constructing these in turn over one idx walks the
			/// records after ClsCmapHdr. Once swapped, offset counts from the cmap table's start.
			/// </summary>
			internal ClsCmapSubTable(byte[] data, ref int idx)
			{
				PlatformId = MakeUshort(data, ref idx);
				PlatformSpecId = MakeUshort(data, ref idx);
				offset = MakeUint(data, ref idx);
			}
		}

		// format 0: format, length, language and 256 glyph ids
		internal class ClsCmapFmt
		{
			internal ushort format;
			internal ushort length;
			internal ushort language;
			internal byte[] glyphs = new byte[256];

			/// <summary>
			/// Reads 6 header bytes plus 256 glyph bytes, 262 in all, which is the length a format
			/// 0 subtable declares. Array.Copy throws ArgumentException if fewer than 256 bytes
			/// remain.
			/// </summary>
			internal ClsCmapFmt(byte[] data, ref int idx)
			{
				format = MakeUshort(data, ref idx);
				length = MakeUshort(data, ref idx);
				language = MakeUshort(data, ref idx);
				Array.Copy(data, idx, glyphs, 0, 256);
				idx += 256;
			}
		}

		// format 4 header; the end codes follow it
		internal class ClsCmapFmt4
		{
			internal ushort format;
			internal ushort length;
			internal ushort language;
			internal ushort SegCount;
			internal ushort SearchRange;
			internal ushort EntrySelector;
			internal ushort RangeShift;

			/// <summary>
			/// Reads 14 bytes, leaving idx at the end codes. In format 4 the count field is
			/// segCountX2: 4 segments are stored as 00 08, read here as 0x0800, and hold 8 once
			/// swapped.
			/// </summary>
			internal ClsCmapFmt4(byte[] data, ref int idx)
			{
				format = MakeUshort(data, ref idx);
				length = MakeUshort(data, ref idx);
				language = MakeUshort(data, ref idx);
				SegCount = MakeUshort(data, ref idx);
				SearchRange = MakeUshort(data, ref idx);
				EntrySelector = MakeUshort(data, ref idx);
				RangeShift = MakeUshort(data, ref idx);
			}
		}

		// format 12 header; the groups follow it
		internal class ClsCmapFmt12
		{
			internal ushort format;
			internal ushort reserved;
			internal uint length;
			internal uint language;
			internal uint nGroups;

			/// <summary>
			/// Reads 16 bytes, leaving idx at the first group. Each group is 12 bytes: start code,
			/// end code and start glyph.
			/// </summary>
			internal ClsCmapFmt12(byte[] data, ref int idx)
			{
				format = MakeUshort(data, ref idx);
				reserved = MakeUshort(data, ref idx);
				length = MakeUint(data, ref idx);
				language = MakeUint(data, ref idx);
				nGroups = MakeUint(data, ref idx);
			}
		}

		internal class ClsGlyph
		{
			internal short NumContours;

			// The bounding box after the contour count is passed over.
			internal ClsGlyph(byte[] data, ref int idx)
			{
				// The sign only means something after swapping; a negative count marks a composite
				// glyph. -1, the usual composite value, is 0xFFFF in either byte order. The 8
				// skipped bytes are the four bounding box shorts, so idx ends 10 bytes in.
				NumContours = (short)MakeUshort(data, ref idx);
				idx += 8;
			}
		}

		internal class ClsCompoundGlyph
		{
			internal ushort flags;
			internal ushort GlyphIdx;

			/// <summary>
			/// Reads only the first four bytes of a component. The arguments and optional scale
			/// after them vary in length with flags, so the caller must skip them before reading
			/// the next component.
			/// </summary>
			internal ClsCompoundGlyph(byte[] data, ref int idx)
			{
				flags = MakeUshort(data, ref idx);
				GlyphIdx = MakeUshort(data, ref idx);
			}
		}

		internal struct StrOS2
		{
			internal ushort usWeightClass;
			internal ushort fsSelection;

			// valid is false when the table is missing or too short for fsSelection at 62.
			internal static StrOS2 FromByteArray(byte[] data, int offset, out bool valid)
			{
				StrOS2 os2 = new StrOS2();
				// An offset of 0 counts as a missing table. fsSelection occupies offset+62 and
				// offset+63, so an offset of 1000 needs data.Length of at least 1064. A null data
				// throws.
				valid = offset > 0 && offset + 64 <= data.Length;
				if (!valid)
					return os2;
				int idx = offset + 4;
				// Sits after the two-byte version and xAvgCharWidth. It is read in memory order,
				// so weight 400 (0x0190) arrives as 0x9001.
				os2.usWeightClass = MakeUshort(data, ref idx);
				idx = offset + 62;
				os2.fsSelection = MakeUshort(data, ref idx);
				return os2;
			}
		}

		internal struct StrPost
		{
			internal uint italicAngle;

			internal static StrPost FromByteArray(byte[] data, int offset, out bool valid)
			{
				StrPost post = new StrPost();
				// italicAngle is a 16.16 value at offset+4. It stays 0 when the table is invalid.
				// Read here, -12.0 (bytes FF F4 00 00) arrives as 0x0000F4FF.
				valid = offset > 0 && offset + 32 <= data.Length;
				int idx = offset + 4;
				if (valid)
					post.italicAngle = MakeUint(data, ref idx);
				return post;
			}
		}
	}
}
