/*
 * Holds the state and tools shared by Pdn and the helper classes built on it: the Pdn reference,
 * the helper references, the P/Invoke declarations and their marshalled structures, constants, and
 * small numeric and text helpers. A helper is built with its Pdn, which stores e; SetRef then
 * copies Pdn's helper instances into the inherited fields. Pdn must assign those instances before
 * any object calls SetRef, or the copies stay null. The Win32 structures follow the native field
 * order exactly, since the declared calls fill them in place.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace CalvoTia.PD
{
	/// <summary>
	/// Base of Pdn and of its helpers: the shared references, the Win32 declarations, the GDI
	/// structures, the constants and the small helpers they all use.
	/// </summary>
	public class COp
	{
		/// <summary>
		/// The owning Pdn; helpers reach the document's state through it, as CEnc reads e.EncKeyLen
		/// and e.FileId.
		/// </summary>
		internal Pdn e;
		/// <summary>
		/// These references stay null until SetRef runs; they are copies, so a later reassignment
		/// in Pdn is not seen here.
		/// </summary>
		internal CDfl dfl;
		internal CEnc enc;
		internal CPdo pdo;
		internal CMisc misc;

		internal const int UNICHAR_DEF_WIDTH = 1000;
		internal const int MAX_EXT_FONTS = 256;
		internal const int FW_REGULAR = 400;
		internal const double PI = Math.PI;
		/// <summary>
		/// COLORREF order is 0x00BBGGRR; white sets all three bytes.
		/// </summary>
		internal const uint WHITE = 0xffffff;
		internal const uint IDX_NULL_BRUSH = 0x80000005;	// stock NULL_BRUSH
		internal const int MM_TEXT = 1;
		/// <summary>
		/// MOVETO (6) contains the LINETO bit (2), so PaintGdiPath clears PT_CLOSEFIGURE and
		/// compares with == rather than testing single bits.
		/// </summary>
		internal const byte PT_CLOSEFIGURE = 1;
		internal const byte PT_LINETO = 2;
		internal const byte PT_BEZIERTO = 4;
		internal const byte PT_MOVETO = 6;
		internal const uint ALG_TYPE_STREAM = 2048;
		internal const int PdcInitFlags = 0;

		/// <summary>
		/// Leaves e and every reference null.
		/// </summary>
		public COp()
		{
		}

		/// <summary>
		/// Sets only e; the sibling references need a later SetRef.
		/// </summary>
		internal COp(Pdn e)
		{
			this.e = e;
		}

		/// <summary>
		/// Precondition: e.dfl, e.enc, e.pdo and e.misc already assigned; called earlier, it copies
		/// nulls.
		/// </summary>
		internal void SetRef()
		{
			dfl = e.dfl;
			enc = e.enc;
			pdo = e.pdo;
			misc = e.misc;
		}

		/// <summary>
		/// C-style truth tests for flag masks and handles, e.g. True(flags &amp; 0x4000) is true
		/// when that bit is set.
		/// </summary>
		internal static bool True(int val) { return val != 0; }
		internal static bool True(uint val) { return val != 0; }
		internal static bool True(bool val) { return val; }
		internal static bool True(IntPtr val) { return val != IntPtr.Zero; }
		internal static bool False(int val) { return val == 0; }
		internal static bool False(uint val) { return val == 0; }
		internal static bool False(bool val) { return !val; }
		internal static bool False(IntPtr val) { return val == IntPtr.Zero; }

		/// <summary>
		/// a*b/c rounded to the nearest integer, as the Win32 MulDiv; -1 when c is 0.
		/// </summary>
		internal static int MulDiv(int a, int b, int c)
		{
			// Example: MulDiv(5, 1, 2) gives (5 + 1) / 2 = 3, so halves round away from zero;
			// MulDiv(7, 3, 4) gives (21 + 2) / 4 = 5.
			if (c == 0)
				return -1;
			// The product is taken in long so a*b cannot overflow before the division.
			long n = (long)a * b;
			long half = Math.Abs((long)c) / 2;
			// Opposite signs give a negative quotient, so the offset goes toward the numerator's
			// own sign: MulDiv(-7, 3, 4) is (-21 - 2) / 4 = -5, and MulDiv(21, 1, -4) is (21 + 2)
			// / -4 = -5.
			if ((n < 0) != (c < 0))
				return (int)((n - ((n < 0) ? half : -half)) / c);
			return (int)((n + ((n < 0) ? -half : half)) / c);
		}

		/// <summary>
		/// Array.Resize allocates a new array, so callers must store the return value, as
		/// WriteHatch and DoCreateBrushIndirect do; new slots are default (null for classes) and
		/// must be filled before use.
		/// </summary>
		internal T[] ReAlloc<T>(T[] a, int size)
		{
			Array.Resize(ref a, size);
			return a;
		}

		/// <summary>
		/// Argument order is source first, then destination.
		/// </summary>
		internal void CopyArray(byte[] src, int SrcOff, byte[] dest, int DestOff, int len)
		{
			Array.Copy(src, SrcOff, dest, DestOff, len);
		}

		/// <summary>
		/// Only the sign of the result is meaningful.
		/// </summary>
		internal static int strcmpi(string s1, string s2)
		{
			return string.Compare(s1, s2, StringComparison.OrdinalIgnoreCase);
		}

		// sfnt values are big-endian; these swap a value read in memory order.
		internal ushort FixShort(ushort val) { return (ushort)((val >> 8) | (val << 8)); }
		/// <summary>
		/// Going through ushort swaps the sign bit too: 0x0180 becomes 0x8001, a negative short.
		/// </summary>
		internal short FixShort(short val) { return (short)FixShort((ushort)val); }
		/// <summary>
		/// Example: 0x11223344 becomes 0x44332211.
		/// </summary>
		internal uint FixLong(uint val) { return (val >> 24) | ((val >> 8) & 0xff00) | ((val << 8) & 0xff0000) | (val << 24); }
		internal int FixLong(int val) { return (int)FixLong((uint)val); }

		/// <summary>
		/// A number as PDF text: invariant culture, no exponent.
		/// </summary>
		internal static string FloatToStr(float val)
		{
			// Converting to decimal avoids the exponent a float would print; at most five decimals
			// are kept and trailing zeros dropped, so 2.5f gives "2.5" and 1e-7f gives "0". NaN
			// and infinity make the conversion throw OverflowException.
			return ((decimal)val).ToString("0.#####", CultureInfo.InvariantCulture);
		}

		internal static void ResetUintFlag(ref uint flags, uint bit)
		{
			// Every bit set in bit is cleared, so a mask of several flags clears all of them.
			flags &= ~bit;
		}

		internal static char[] ToHex(byte b)
		{
			// High nibble first, uppercase: 0x3C gives '3', 'C'.
			const string digits = "0123456789ABCDEF";
			return new char[] { digits[b >> 4], digits[b & 0xf] };
		}

		internal static partial class Win32
		{
			/// <summary>
			/// The W entry points are named explicitly where a Unicode string or structure crosses
			/// the boundary.
			/// </summary>
			[DllImport("user32.dll")]
			internal static extern IntPtr GetDC(IntPtr hWnd);
			[DllImport("user32.dll")]
			internal static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
			[DllImport("gdi32.dll")]
			internal static extern int GetDeviceCaps(IntPtr hdc, int index);
			[DllImport("gdi32.dll")]
			internal static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
			[DllImport("gdi32.dll")]
			internal static extern int GetClipRgn(IntPtr hdc, IntPtr hrgn);
			[DllImport("gdi32.dll")]
			internal static extern int GetRegionData(IntPtr hrgn, int count, IntPtr data);
			[DllImport("gdi32.dll")]
			internal static extern bool DeleteObject(IntPtr obj);
			[DllImport("gdi32.dll")]
			internal static extern int GetPath(IntPtr hdc, IntPtr pts, IntPtr types, int count);
			[DllImport("gdi32.dll")]
			internal static extern uint GetFontData(IntPtr hdc, uint table, uint offset, IntPtr buffer, uint length);
			/// <summary>
			/// The two overloads reach the same export, taking either a raw pointer or a managed
			/// array as the buffer.
			/// </summary>
			[DllImport("gdi32.dll")]
			internal static extern uint GetFontData(IntPtr hdc, uint table, uint offset, byte[] buffer, uint length);
			/// <summary>
			/// widths must hold last - first + 1 entries.
			/// </summary>
			[DllImport("gdi32.dll", EntryPoint = "GetCharWidth32W")]
			internal static extern bool GetCharWidth(IntPtr hdc, int first, int last, int[] widths);
			[DllImport("gdi32.dll", EntryPoint = "CreateFontIndirectW", CharSet = CharSet.Unicode)]
			internal static extern IntPtr CreateFontIndirect(ref LOGFONT lf);
			[DllImport("gdi32.dll")]
			internal static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
			[DllImport("gdi32.dll", EntryPoint = "GetCharacterPlacementW", CharSet = CharSet.Unicode)]
			internal static extern int GetCharacterPlacement(IntPtr hdc, ushort[] str, int count, int MaxExtent, ref GCP_RESULTS results, int flags);
			[DllImport("gdi32.dll")]
			internal static extern bool LineTo(IntPtr hdc, int x, int y);
			[DllImport("gdi32.dll")]
			internal static extern IntPtr CreateCompatibleDC(IntPtr hdc);
			[DllImport("gdi32.dll")]
			internal static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);
			/// <summary>
			/// count must not exceed the length of either array.
			/// </summary>
			[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
			internal static extern int memcmp(byte[] b1, byte[] b2, int count);
			[DllImport("gdi32.dll", EntryPoint = "GetGlyphIndicesW")]
			internal static extern uint GetGlyphIndices(IntPtr hdc, ushort[] str, int count, [Out] ushort[] glyphs, uint flags);
			[DllImport("gdi32.dll", EntryPoint = "GetTextMetricsW", CharSet = CharSet.Unicode)]
			internal static extern bool GetTextMetrics(IntPtr hdc, out TEXTMETRIC tm);
			// usp10: a SCRIPT_ITEM is two ints (iCharPos, SCRIPT_ANALYSIS), a SCRIPT_VISATTR a ushort,
			// a GOFFSET two ints (du, dv).
			[DllImport("usp10.dll")]
			internal static extern int ScriptItemize(ushort[] chars, int count, int MaxItems, IntPtr control, ref ushort state, [Out] int[] items, out int nItems);
			[DllImport("usp10.dll")]
			internal static extern int ScriptLayout(int nRuns, byte[] levels, [Out] int[] VisualToLogical, int[] LogicalToVisual);
			/// <summary>
			/// cache is passed by ref because usp10 creates and updates it; ScriptFreeCache
			/// releases it. analysis is passed as the int of SCRIPT_ANALYSIS.
			/// </summary>
			[DllImport("usp10.dll")]
			internal static extern int ScriptShape(IntPtr hdc, ref IntPtr cache, ushort[] chars, int count, int MaxGlyphs, ref int analysis, [Out] ushort[] glyphs, [Out] ushort[] LogClust, [Out] ushort[] VisAttr, out int nGlyphs);
			[DllImport("usp10.dll")]
			internal static extern int ScriptPlace(IntPtr hdc, ref IntPtr cache, ushort[] glyphs, int count, ushort[] VisAttr, ref int analysis, [Out] int[] advance, [Out] int[] offset, int[] abc);
			[DllImport("usp10.dll")]
			internal static extern int ScriptFreeCache(ref IntPtr cache);
			[DllImport("gdi32.dll")]
			internal static extern bool DeleteDC(IntPtr hdc);
			[DllImport("gdi32.dll")]
			internal static extern IntPtr GetCurrentObject(IntPtr hdc, uint type);
			/// <summary>
			/// SetPen first calls this with count 0 and a null buffer to learn the size, then
			/// rounds the byte count up to whole ints.
			/// </summary>
			[DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
			internal static extern int GetObject(IntPtr obj, int count, int[] buffer);
			[DllImport("gdi32.dll")]
			internal static extern uint GetTextAlign(IntPtr hdc);
			[DllImport("gdi32.dll")]
			internal static extern uint GetTextColor(IntPtr hdc);
			[DllImport("gdi32.dll")]
			internal static extern uint GetBkColor(IntPtr hdc);
			[DllImport("gdi32.dll")]
			internal static extern int GetBkMode(IntPtr hdc);
			[DllImport("gdi32.dll", EntryPoint = "GetObjectW", CharSet = CharSet.Unicode)]
			internal static extern int GetObject(IntPtr obj, int size, ref LOGFONT lf);
			/// <summary>
			/// count is the StringBuilder's capacity, so the face name is cut to fit it.
			/// </summary>
			[DllImport("gdi32.dll", EntryPoint = "GetTextFaceW", CharSet = CharSet.Unicode)]
			internal static extern int GetTextFace(IntPtr hdc, int count, System.Text.StringBuilder face);
			[DllImport("gdi32.dll", EntryPoint = "GetTextExtentPoint32W")]
			internal static extern bool GetTextExtentPoint32(IntPtr hdc, ushort[] str, int count, out SIZE size);
			/// <summary>
			/// The array is converted in place, hence In and Out.
			/// </summary>
			[DllImport("gdi32.dll")]
			internal static extern bool LPtoDP(IntPtr hdc, [In, Out] POINT[] pts, int count);
			/// <summary>
			/// GetWorldTransform in Pdn presets the identity, so a failed call leaves the identity.
			/// </summary>
			[DllImport("gdi32.dll")]
			internal static extern bool GetWorldTransform(IntPtr hdc, ref XFORM xf);
			/// <summary>
			/// PaintGdiPath sizes its arrays with the pointer overload (count 0) before calling
			/// this one.
			/// </summary>
			[DllImport("gdi32.dll")]
			internal static extern int GetPath(IntPtr hdc, [Out] POINT[] pts, [Out] byte[] types, int count);
			[DllImport("gdi32.dll")]
			internal static extern int GetPolyFillMode(IntPtr hdc);
			[DllImport("gdi32.dll")]
			internal static extern int GetArcDirection(IntPtr hdc);
		}

		/// <summary>
		/// Unicode layout of LOGFONTW: 20 bytes of ints, 8 bytes, then 32 UTF-16 chars, so the face
		/// name holds at most 31 characters plus its terminator.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct LOGFONT
		{
			public int lfHeight;
			public int lfWidth;
			public int lfEscapement;
			public int lfOrientation;
			public int lfWeight;
			public byte lfItalic;
			public byte lfUnderline;
			public byte lfStrikeOut;
			public byte lfCharSet;
			public byte lfOutPrecision;
			public byte lfClipPrecision;
			public byte lfQuality;
			public byte lfPitchAndFamily;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string lfFaceName;
		}

		/// <summary>
		/// Under the Unicode charset the char fields are two bytes each, matching TEXTMETRICW; the
		/// order must not change.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct TEXTMETRIC
		{
			public int tmHeight;
			public int tmAscent;
			public int tmDescent;
			public int tmInternalLeading;
			public int tmExternalLeading;
			public int tmAveCharWidth;
			public int tmMaxCharWidth;
			public int tmWeight;
			public int tmOverhang;
			public int tmDigitizedAspectX;
			public int tmDigitizedAspectY;
			public char tmFirstChar;
			public char tmLastChar;
			public char tmDefaultChar;
			public char tmBreakChar;
			public byte tmItalic;
			public byte tmUnderlined;
			public byte tmStruckOut;
			public byte tmPitchAndFamily;
			public byte tmCharSet;
		}

		/// <summary>
		/// Maps x' = x*eM11 + y*eM21 + eDx and y' = x*eM12 + y*eM22 + eDy, the order
		/// WriteWorldTransform relies on when scaling the rows.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct XFORM
		{
			public float eM11;
			public float eM12;
			public float eM21;
			public float eM22;
			public float eDx;
			public float eDy;
		}

		/// <summary>
		/// Arrays of this struct are filled by GetPath and converted in place by LPtoDP.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct POINT
		{
			public int x;
			public int y;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SIZE
		{
			public int cx;
			public int cy;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int left;
			public int top;
			public int right;
			public int bottom;
		}

		/// <summary>
		/// Blue comes first, the reverse of a COLORREF's byte order read as text.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct RGBQUAD
		{
			public byte rgbBlue;
			public byte rgbGreen;
			public byte rgbRed;
			public byte rgbReserved;
		}

		/// <summary>
		/// The IntPtr members point to unmanaged buffers, so each must be allocated by the caller
		/// or left IntPtr.Zero.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct GCP_RESULTS
		{
			public int lStructSize;
			public IntPtr lpOutString;
			public IntPtr lpOrder;
			public IntPtr lpDx;
			public IntPtr lpCaretPos;
			public IntPtr lpClass;
			public IntPtr lpGlyphs;
			public int nGlyphs;
			public int nMaxFit;
		}
	}

	internal class cc
	{
		/// <summary>
		/// Masks for bits 0 and 1.
		/// </summary>
		internal const int BIT0 = 1;
		internal const int BIT1 = 2;
		internal const int TWIP = 20;	// twips a point
	}

	/// <summary>
	/// Adds nothing to COp yet; it shares the same Pdn and references as the other helpers.
	/// </summary>
	public class CPdo : COp
	{
		internal CPdo(Pdn e) : base(e)
		{
		}
	}
}
