using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using static CalvoTia.PD.pc;

namespace CalvoTia.PD
{
	public partial class Pdn : COp
	{
		// WHITE_BRUSH, LTGRAY_BRUSH, GRAY_BRUSH, DKGRAY_BRUSH, BLACK_BRUSH; NULL_BRUSH (5) paints
		// nothing.
		static readonly uint[] StockBrushColor = { 0xffffff, 0xc0c0c0, 0x808080, 0x404040, 0 };
		// Dashes of PS_DASH, PS_DOT, PS_DASHDOT, PS_DASHDOTDOT (and of EMF+ DashStyle 1 to 4), in
		// units of the pen.
		static readonly int[][] PenDash = { new[] { 3, 1 }, new[] { 1, 1 }, new[] { 3, 1, 1, 1 }, new[] { 3, 1, 1, 1, 1, 1 } };
		// PDF's cap and join of PS_ENDCAP_ROUND/SQUARE/FLAT and PS_JOIN_ROUND/BEVEL/MITER.
		static readonly int[] PenCapJoin = { 1, 2, 0, 0 };
		// PDF's join of EMF+ LineJoin Miter, Bevel, Round, MiterClipped.
		static readonly int[] EmfPlusJoin = { 0, 2, 1, 0 };
		// The 8 x 8 tiles (y up) of HS_HORIZONTAL, HS_VERTICAL, HS_FDIAGONAL, HS_BDIAGONAL,
		// HS_CROSS, HS_DIAGCROSS. A diagonal is drawn again across the corners it shares with the
		// neighbouring tiles, which the tile's box cuts off.
		static readonly string[] HatchTile =
		{
			"0 4 m 8 4 l ",
			"4 0 m 4 8 l ",
			"0 8 m 8 0 l -1 1 m 1 -1 l 7 9 m 9 7 l ",
			"0 0 m 8 8 l -1 7 m 1 9 l 7 -1 m 9 1 l ",
			"0 4 m 8 4 l 4 0 m 4 8 l ",
			"0 8 m 8 0 l -1 1 m 1 -1 l 7 9 m 9 7 l 0 0 m 8 8 l -1 7 m 1 9 l 7 -1 m 9 1 l "
		};

		////////////////////////////////////////////////////////////////
		// The state of the DC the records are played into
		////////////////////////////////////////////////////////////////
		internal int GetTextAlign()
		{
			return (int)Win32.GetTextAlign(GetMetaDC());
		}

		internal uint GetTextColor()
		{
			return Win32.GetTextColor(GetMetaDC());
		}

		internal uint GetBkColor()
		{
			return Win32.GetBkColor(GetMetaDC());
		}

		internal uint GetBkMode()
		{
			return (uint)Win32.GetBkMode(GetMetaDC());
		}

		internal TEXTMETRIC GetTextMetric()
		{
			TEXTMETRIC tm;

			Win32.GetTextMetrics(GetMetaDC(), out tm);
			return tm;
		}

		internal LOGFONT GetLogFont()
		{
			const uint OBJ_FONT = 6;
			LOGFONT lf = new LOGFONT();

			Win32.GetObject(Win32.GetCurrentObject(GetMetaDC(), OBJ_FONT), Marshal.SizeOf(lf), ref lf);
			return lf;
		}

		internal string GetTextFace()
		{
			StringBuilder face = new StringBuilder(32);

			Win32.GetTextFace(GetMetaDC(), face.Capacity, face);
			return face.ToString();
		}

		internal bool GetTextExtentPoint(ushort[] text, int count, out SIZE size)
		{
			return Win32.GetTextExtentPoint32(GetMetaDC(), text, count, out size);
		}

		internal bool LPtoDP(POINT[] pts, int count)
		{
			return Win32.LPtoDP(GetMetaDC(), pts, count);
		}

		internal XFORM GetWorldTransform()
		{
			XFORM xf = new XFORM();

			xf.eM11 = xf.eM22 = 1;
			Win32.GetWorldTransform(GetMetaDC(), ref xf);
			return xf;
		}

		/// <summary>
		/// A length in the DC's device units (the metafile's logical units) as a length in the
		/// record's logical units, under CurXm.
		/// </summary>
		internal int MetaLogToWorldX(int x)
		{
			return (int)Math.Round(x / Math.Sqrt(CurXm.eM11 * CurXm.eM11 + CurXm.eM12 * CurXm.eM12));
		}

		internal int MetaLogToWorldY(int y)
		{
			return (int)Math.Round(y / Math.Sqrt(CurXm.eM21 * CurXm.eM21 + CurXm.eM22 * CurXm.eM22));
		}

		// logical units to the inch of MM_LOMETRIC, MM_HIMETRIC, MM_LOENGLISH, MM_HIENGLISH and MM_TWIPS
		static readonly int[] FixedMapModeUnits = { 254, 2540, 100, 1000, 1440 };

		/// <summary>
		/// Sets CurXm to the DC's transform from logical to device units, the world transform
		/// followed by the window-to-viewport mapping, and writes it as "cm" when it is not the
		/// identity or the mapping changed. Inside a path no "q" scopes it, and nothing is written.
		/// </summary>
		internal bool WriteWorldTransform()
		{
			const int MM_LOMETRIC = 2, MM_TWIPS = 6, MM_ISOTROPIC = 7, MM_ANISOTROPIC = 8;
			XFORM w = GetWorldTransform();
			float sx = 1, sy = 1, m;
			string s;

			if (CurMapMode >= MM_LOMETRIC && CurMapMode <= MM_TWIPS)
			{
				// y grows upwards in the fixed map modes
				sx = (float)MetaLogResX / FixedMapModeUnits[CurMapMode - MM_LOMETRIC];
				sy = -(float)MetaLogResY / FixedMapModeUnits[CurMapMode - MM_LOMETRIC];
			}
			if (CurMapMode == MM_ISOTROPIC || CurMapMode == MM_ANISOTROPIC)
			{
				sx = (float)VpExtX / WinExtX;
				sy = (float)VpExtY / WinExtY;
				// GDI fits an isotropic viewport so that both axes take the smaller scale.
				if (CurMapMode == MM_ISOTROPIC)
				{
					m = Math.Min(Math.Abs(sx), Math.Abs(sy));
					sx = Math.Sign(sx) * m;
					sy = Math.Sign(sy) * m;
				}
			}
			CurXm.eM11 = w.eM11 * sx;
			CurXm.eM21 = w.eM21 * sx;
			CurXm.eDx = (w.eDx - WinOrgX) * sx + VpOrgX;
			CurXm.eM12 = w.eM12 * sy;
			CurXm.eM22 = w.eM22 * sy;
			CurXm.eDy = (w.eDy - WinOrgY) * sy + VpOrgY;
			if (WritingPath)
				return true;
			if (!WriteMatrix && CurXm.eM11 == 1 && CurXm.eM12 == 0 && CurXm.eM21 == 0 && CurXm.eM22 == 1
				&& CurXm.eDx == 0 && CurXm.eDy == 0)
				return true;
			WriteMatrix = false;
			// Every y is written negated, so [a b c d e f] becomes [a -b -c d e -f].
			s = String.Format("{0} {1} {2} {3} {4} {5} cm ", FloatToStr(CurXm.eM11), FloatToStr(-CurXm.eM12),
				FloatToStr(-CurXm.eM21), FloatToStr(CurXm.eM22), FloatToStr(CurXm.eDx), FloatToStr(-CurXm.eDy));
			return WritePdfText(pPdf, s, false);
		}

		////////////////////////////////////////////////////////////////
		// Pen, brush and path
		////////////////////////////////////////////////////////////////
		/// <summary>
		/// Writes the DC's pen as the stroking state; false for a pen that draws nothing.
		/// </summary>
		bool SetPen()
		{
			const uint OBJ_PEN = 1;
			const int PS_NULL = 5, PS_GEOMETRIC = 0x10000, BS_NULL = 1;
			IntPtr pen = Win32.GetCurrentObject(GetMetaDC(), OBJ_PEN);
			int len = Win32.GetObject(pen, 0, null);
			int[] buf = new int[(len + 3) / 4];
			int style, width, BrushStyle;
			uint color;
			float w, unit;

			// A LOGPEN (16 bytes) and an EXTLOGPEN have the style, width and colour at the same
			// offsets; at 8 the EXTLOGPEN has its brush style.
			Win32.GetObject(pen, len, buf);
			style = buf[0];
			width = buf[1];
			BrushStyle = buf[2];
			color = (uint)buf[3];
			if ((style & 0xf) == PS_NULL || (len > 16 && BrushStyle == BS_NULL))
				return false;
			// A cosmetic pen is one device unit wide whatever the transform; its dashes are a few
			// units long.
			if ((len > 16) ? False(style & PS_GEOMETRIC) : width <= 1)
			{
				w = (float)(1 / Math.Sqrt(CurXm.eM11 * CurXm.eM11 + CurXm.eM12 * CurXm.eM12));
				unit = 3 * w;
			}
			else
				unit = w = width;
			return WritePen(w, color, style & 0xf, unit, PenCapJoin[(style >> 8) & 3], PenCapJoin[(style >> 12) & 3]);
		}

		/// <summary>
		/// Writes the stroking state: width, cap, join, the dashes of pen style style (PS_SOLID to
		/// PS_DASHDOTDOT) in units of unit, and the colour.
		/// </summary>
		bool WritePen(float width, uint color, int style, float unit, int cap, int join)
		{
			int i;
			string s = String.Format("{0} w {1} J {2} j ", FloatToStr(width), cap, join);

			if (style >= 1 && style <= 4)
			{
				// An all-zero dash array is an error in PDF.
				if (unit <= 0)
					unit = 1;
				s += "[";
				for (i = 0; i < PenDash[style - 1].Length; i++)
					s += FloatToStr(PenDash[style - 1][i] * unit) + " ";
				s += "] 0 d ";
			}
			WritePdfText(pPdf, s, false);
			return WriteColor(color, true);
		}

		/// <summary>
		/// Writes the fill of brush idx of HandleTable, or of a stock brush (high bit set); false for
		/// a brush that paints nothing.
		/// </summary>
		bool SetBrush(uint idx)
		{
			const uint BS_SOLID = 0, BS_HATCHED = 2;
			const uint OPAQUE = 2;
			StrHandleTable h;

			if (True(idx & 0x80000000))
			{
				idx &= 0x7fffffff;
				return (idx < StockBrushColor.Length) && WriteColor(StockBrushColor[idx], false);
			}
			if (idx >= HandleTableSize || HandleTable[idx] == null || !HandleTable[idx].InUse)
				return false;
			h = HandleTable[idx];
			if (h.style == BS_HATCHED)
				return WriteHatch((int)h.hatch, h.color, GetBkColor(), GetBkMode() == OPAQUE);
			return (h.style == BS_SOLID) && WriteColor(h.color, false);
		}

		/// <summary>
		/// Selects as the fill the tiling pattern of hatch style hatch (HS_HORIZONTAL to
		/// HS_DIAGCROSS) drawn in color, over BkColor when opaque; it adds the pattern to PatObject
		/// when new. Other styles fill with the colour.
		/// </summary>
		bool WriteHatch(int hatch, uint color, uint BkColor, bool opaque)
		{
			int i;

			if (hatch < 0 || hatch >= HatchTile.Length)
				return WriteColor(color, false);
			if (!opaque)
				BkColor = 0;
			for (i = 0; i < TotalPatObjects; i++)
			{
				if (PatObject[i].hatch == hatch && PatObject[i].color == color && PatObject[i].BkColor == BkColor
					&& PatObject[i].opaque == opaque)
					break;
			}
			if (i == TotalPatObjects)
			{
				if (TotalPatObjects + 1 > MaxPatObjects)
				{
					MaxPatObjects = TotalPatObjects + 10;
					PatObject = ReAlloc(PatObject, MaxPatObjects + 1);
				}
				PatObject[i] = new ClsPatObject();
				PatObject[i].hatch = hatch;
				PatObject[i].color = color;
				PatObject[i].BkColor = BkColor;
				PatObject[i].opaque = opaque;
				TotalPatObjects++;
			}
			return WritePdfText(pPdf, String.Format("/Pattern cs /P{0} scn ", i), false);
		}

		/// <summary>
		/// Writes the path operator op after its points (x, y pairs), each as x and the negated y.
		/// </summary>
		void PathOp(string op, params float[] xy)
		{
			int i;
			StringBuilder s = new StringBuilder();

			for (i = 0; i + 1 < xy.Length; i += 2)
				s.Append(FloatToStr(xy[i])).Append(' ').Append(FloatToStr(-xy[i + 1])).Append(' ');
			WritePdfText(pPdf, s.Append(op).Append(' ').ToString(), false);
		}

		void RectPath(float x, float y, float width, float height)
		{
			WritePdfText(pPdf, String.Format("{0} {1} {2} {3} re ", FloatToStr(x), FloatToStr(-y),
				FloatToStr(width), FloatToStr(-height)), false);
		}

		/// <summary>
		/// Writes the Bezier curves of the arc of the ellipse around cx, cy with radii rx, ry from
		/// angle a over sweep (radians; positive is counterclockwise as seen, the logical y being
		/// down). The current point is the arc's start.
		/// </summary>
		void ArcCurves(float cx, float cy, float rx, float ry, double a, double sweep)
		{
			int i, n = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (PI / 2) - 1e-9));
			double b, d = sweep / n, k = 4.0 / 3 * Math.Tan(d / 4);

			for (i = 0; i < n; i++, a = b)
			{
				b = a + d;
				PathOp("c", cx + rx * (float)(Math.Cos(a) - k * Math.Sin(a)), cy - ry * (float)(Math.Sin(a) + k * Math.Cos(a)),
					cx + rx * (float)(Math.Cos(b) + k * Math.Sin(b)), cy - ry * (float)(Math.Sin(b) - k * Math.Cos(b)),
					cx + rx * (float)Math.Cos(b), cy - ry * (float)Math.Sin(b));
			}
		}

		void EllipsePath(float left, float top, float right, float bottom)
		{
			float cx = (left + right) / 2, cy = (top + bottom) / 2;

			PathOp("m", right, cy);
			ArcCurves(cx, cy, (right - left) / 2, (bottom - top) / 2, 0, 2 * PI);
			WritePdfText(pPdf, "h ", false);
		}

		/// <summary>
		/// The rectangle with corners that are quarters of an ellipse rx wide and ry high.
		/// </summary>
		void RoundRectPath(float left, float top, float right, float bottom, float rx, float ry)
		{
			int i;
			float a, b, t;
			float[] cx, cy;
			double angle;

			if (left > right)
			{
				t = left;
				left = right;
				right = t;
			}
			if (top > bottom)
			{
				t = top;
				top = bottom;
				bottom = t;
			}
			a = Math.Min(Math.Abs(rx) / 2, (right - left) / 2);
			b = Math.Min(Math.Abs(ry) / 2, (bottom - top) / 2);
			// The corners' centres clockwise from the top right; each corner's arc starts where the
			// side before it ends.
			cx = new float[] { right - a, right - a, left + a, left + a };
			cy = new float[] { top + b, bottom - b, bottom - b, top + b };
			PathOp("m", left + a, top);
			for (i = 0; i < 4; i++)
			{
				angle = PI / 2 - i * PI / 2;
				PathOp("l", cx[i] + a * (float)Math.Cos(angle), cy[i] - b * (float)Math.Sin(angle));
				ArcCurves(cx[i], cy[i], a, b, angle, -PI / 2);
			}
			WritePdfText(pPdf, "h ", false);
		}

		/// <summary>
		/// Paints the path just written: fills and strokes it, either, or ends it unpainted.
		/// </summary>
		bool PaintPath(bool fill, bool stroke, bool EvenOdd)
		{
			string s = stroke ? "S " : "n ";

			if (fill)
				s = (stroke ? "B" : "f") + (EvenOdd ? "* " : " ");
			return WritePdfText(pPdf, s, true);
		}

		/// <summary>
		/// The DC's polygon fill mode: ALTERNATE (1) is PDF's even-odd rule, WINDING its nonzero
		/// one.
		/// </summary>
		bool EvenOddFill()
		{
			return Win32.GetPolyFillMode(GetMetaDC()) == 1;
		}

		/// <summary>
		/// The count points (x, y pairs) at off of a record: POINTL, or POINTS when small; no more
		/// than the record holds.
		/// </summary>
		float[] ReadPoints(IntPtr pData, int DataSize, int off, int count, bool small)
		{
			int i, v;
			float[] pts;

			count = Math.Min(count, (DataSize - off) / (small ? 4 : 8));
			pts = new float[2 * count];
			for (i = 0; i < count; i++)
			{
				if (small)
				{
					v = Marshal.ReadInt32(pData, off + 4 * i);
					pts[2 * i] = (short)v;
					pts[2 * i + 1] = (short)(v >> 16);
				}
				else
				{
					pts[2 * i] = Marshal.ReadInt32(pData, off + 8 * i);
					pts[2 * i + 1] = Marshal.ReadInt32(pData, off + 8 * i + 4);
				}
			}
			return pts;
		}

		/// <summary>
		/// The points with the current position before them; the current position moves to the
		/// last point.
		/// </summary>
		float[] FromCurPos(float[] pts)
		{
			float[] all = new float[pts.Length + 2];

			all[0] = MoveToX;
			all[1] = MoveToY;
			Array.Copy(pts, 0, all, 2, pts.Length);
			if (pts.Length > 0)
			{
				MoveToX = (int)pts[pts.Length - 2];
				MoveToY = (int)pts[pts.Length - 1];
			}
			return all;
		}

		/// <summary>
		/// Writes count points from point first on as a move and lines, closed when close.
		/// </summary>
		void PolyPath(float[] pts, int first, int count, bool close)
		{
			int i;

			PathOp("m", pts[2 * first], pts[2 * first + 1]);
			for (i = first + 1; i < first + count; i++)
				PathOp("l", pts[2 * i], pts[2 * i + 1]);
			if (close)
				WritePdfText(pPdf, "h ", false);
		}

		/// <summary>
		/// A polygon (filled and stroked) or a polyline (stroked), from the current position when
		/// to.
		/// </summary>
		bool DrawPoly(bool polygon, bool to, float[] pts)
		{
			bool stroke, fill;

			if (to)
				pts = FromCurPos(pts);
			if (pts.Length < 4)
				return true;
			stroke = SetPen();
			fill = polygon && SetBrush(CurBrushIdx);
			if (!fill && !stroke)
				return true;
			PolyPath(pts, 0, pts.Length / 2, polygon);
			return PaintPath(fill, stroke, fill && EvenOddFill());
		}

		/// <summary>
		/// PreProcess has written the DC's path before the pen and brush could be set, which PDF
		/// does not allow between a path and its painting: that copy is ended unpainted, and the
		/// path is written again after them.
		/// </summary>
		bool PaintGdiPath(bool fill, bool stroke)
		{
			IntPtr dc = GetMetaDC();
			int i, t, count = Win32.GetPath(dc, IntPtr.Zero, IntPtr.Zero, 0);
			POINT[] pt;
			byte[] types;

			if (count <= 1)
				return true;
			pt = new POINT[count];
			types = new byte[count];
			Win32.GetPath(dc, pt, types, count);
			WritePdfText(pPdf, "n ", false);
			stroke = stroke && SetPen();
			fill = fill && SetBrush(CurBrushIdx);
			if (!fill && !stroke)
				return true;
			for (i = 0; i < count; i++)
			{
				t = types[i] & ~PT_CLOSEFIGURE;
				if (t == PT_MOVETO)
					PathOp("m", pt[i].x, pt[i].y);
				else if (t == PT_LINETO)
					PathOp("l", pt[i].x, pt[i].y);
				else if (t == PT_BEZIERTO && i + 2 < count)
				{
					PathOp("c", pt[i].x, pt[i].y, pt[i + 1].x, pt[i + 1].y, pt[i + 2].x, pt[i + 2].y);
					i += 2;
				}
				if (True(types[i] & PT_CLOSEFIGURE))
					WritePdfText(pPdf, "h ", false);
			}
			return PaintPath(fill, stroke, fill && EvenOddFill());
		}

		////////////////////////////////////////////////////////////////
		// Drawing records
		////////////////////////////////////////////////////////////////
		internal bool DoMoveTo(int x, int y)
		{
			PathOp("m", x, y);
			return true;
		}

		internal bool DoLineTo(int x1, int y1, int x2, int y2)
		{
			if (!SetPen())
				return true;
			PathOp("m", x1, y1);
			PathOp("l", x2, y2);
			return PaintPath(false, true, false);
		}

		/// <summary>
		/// A line in the given width, colour and pen style, as text's underline and strike-out;
		/// butt caps end it with the text.
		/// </summary>
		internal bool DoLineTo2(int x1, int y1, int x2, int y2, int width, uint color, int style)
		{
			WritePen(width, color, style, width, 0, 0);
			PathOp("m", x1, y1);
			PathOp("l", x2, y2);
			return PaintPath(false, true, false);
		}

		internal bool DoRectangle(EmfPlusRecordType type, StrRectangle rp, int rx, int ry)
		{
			bool stroke = SetPen(), fill = SetBrush(CurBrushIdx);

			if (!fill && !stroke)
				return true;
			if (type == EmfPlusRecordType.EmfRoundRect)
				RoundRectPath(rp.BoundsLeft, rp.BoundsTop, rp.BoundsRight, rp.BoundsBottom, rx, ry);
			else
				RectPath(rp.BoundsLeft, rp.BoundsTop, rp.BoundsRight - rp.BoundsLeft, rp.BoundsBottom - rp.BoundsTop);
			return PaintPath(fill, stroke, false);
		}

		/// <summary>
		/// EMR_POLYGON, EMR_POLYLINE, EMR_POLYLINETO: bounds, count, then the POINTL points.
		/// </summary>
		internal bool DoPolygon(EmfPlusRecordType type, int DataSize, IntPtr pData)
		{
			return DrawPoly(type == EmfPlusRecordType.EmfPolygon, type == EmfPlusRecordType.EmfPolyLineTo,
				ReadPoints(pData, DataSize, 20, Marshal.ReadInt32(pData, 16), false));
		}

		/// <summary>
		/// EMR_POLYGON16, EMR_POLYLINE16, EMR_POLYLINETO16: bounds, count, then the POINTS points.
		/// </summary>
		internal bool DoPolygon16(EmfPlusRecordType type, int DataSize, IntPtr pData)
		{
			return DrawPoly(type == EmfPlusRecordType.EmfPolygon16, type == EmfPlusRecordType.EmfPolylineTo16,
				ReadPoints(pData, DataSize, 20, Marshal.ReadInt32(pData, 16), true));
		}

		/// <summary>
		/// EMR_POLYPOLYGON16, EMR_POLYPOLYLINE16: bounds, the number of polygons, the number of
		/// points, each polygon's count, then the POINTS points.
		/// </summary>
		internal bool DoPolyPolygon16(EmfPlusRecordType type, int DataSize, IntPtr pData)
		{
			int i, n = Marshal.ReadInt32(pData, 16), first, count;
			bool polygon = (type == EmfPlusRecordType.EmfPolyPolygon16), stroke, fill;
			float[] pts = ReadPoints(pData, DataSize, 24 + 4 * n, Marshal.ReadInt32(pData, 20), true);

			stroke = SetPen();
			fill = polygon && SetBrush(CurBrushIdx);
			if (!fill && !stroke)
				return true;
			for (i = 0, first = 0; i < n; i++, first += count)
			{
				count = Marshal.ReadInt32(pData, 24 + 4 * i);
				if (count <= 0 || first + count > pts.Length / 2)
					break;
				PolyPath(pts, first, count, polygon);
			}
			return PaintPath(fill, stroke, fill && EvenOddFill());
		}

		/// <summary>
		/// EMR_POLYBEZIER16 (a start point, then three points a curve) and EMR_POLYBEZIERTO16 (from
		/// the current position): bounds, count, then the POINTS points. Stroked only.
		/// </summary>
		internal bool DoPolyBezier16(int DataSize, IntPtr pData, bool BezierTo)
		{
			int i;
			float[] pts = ReadPoints(pData, DataSize, 20, Marshal.ReadInt32(pData, 16), true);

			if (BezierTo)
				pts = FromCurPos(pts);
			if (pts.Length < 8 || !SetPen())
				return true;
			PathOp("m", pts[0], pts[1]);
			for (i = 2; i + 5 < pts.Length; i += 6)
				PathOp("c", pts[i], pts[i + 1], pts[i + 2], pts[i + 3], pts[i + 4], pts[i + 5]);
			return PaintPath(false, true, false);
		}

		/// <summary>
		/// EMR_ELLIPSE: the bounding box.
		/// </summary>
		internal bool DoEllipse(int DataSize, IntPtr pData)
		{
			StrRectangle r = (StrRectangle)Marshal.PtrToStructure(pData, typeof(StrRectangle));
			bool stroke = SetPen(), fill = SetBrush(CurBrushIdx);

			if (!fill && !stroke)
				return true;
			EllipsePath(r.BoundsLeft, r.BoundsTop, r.BoundsRight, r.BoundsBottom);
			return PaintPath(fill, stroke, false);
		}

		/// <summary>
		/// EMR_ARC, EMR_ARCTO, EMR_PIE, EMR_CHORD: the ellipse's box, then the points whose rays
		/// from the centre start and end the arc. An arc-to draws a line from the current position
		/// to the arc and moves the position to its end; a pie joins the ends to the centre, a
		/// chord to each other, and both are filled.
		/// </summary>
		internal bool DoArc(int DataSize, IntPtr pData, bool pie, bool ArcTo, bool chord)
		{
			const int AD_CLOCKWISE = 2;
			StrRectangle r = (StrRectangle)Marshal.PtrToStructure(pData, typeof(StrRectangle));
			int x1 = Marshal.ReadInt32(pData, 16), y1 = Marshal.ReadInt32(pData, 20);
			int x2 = Marshal.ReadInt32(pData, 24), y2 = Marshal.ReadInt32(pData, 28);
			float cx = (r.BoundsLeft + r.BoundsRight) / 2f, cy = (r.BoundsTop + r.BoundsBottom) / 2f;
			float rx = Math.Abs(r.BoundsRight - r.BoundsLeft) / 2f, ry = Math.Abs(r.BoundsBottom - r.BoundsTop) / 2f;
			// The angles of the ellipse's points on the rays, counterclockwise as seen.
			double a1 = Math.Atan2((cy - y1) * rx, (x1 - cx) * ry), a2 = Math.Atan2((cy - y2) * rx, (x2 - cx) * ry);
			double sweep = a2 - a1;
			bool stroke, fill;
			float sx = cx + rx * (float)Math.Cos(a1), sy = cy - ry * (float)Math.Sin(a1);
			int x0 = MoveToX, y0 = MoveToY;

			// Equal ends make the whole ellipse.
			if (Win32.GetArcDirection(GetMetaDC()) == AD_CLOCKWISE)
			{
				if (sweep >= 0)
					sweep -= 2 * PI;
			}
			else if (sweep <= 0)
				sweep += 2 * PI;
			if (ArcTo)
			{
				MoveToX = (int)Math.Round(cx + rx * Math.Cos(a1 + sweep));
				MoveToY = (int)Math.Round(cy - ry * Math.Sin(a1 + sweep));
			}
			stroke = SetPen();
			fill = (pie || chord) && SetBrush(CurBrushIdx);
			if (!fill && !stroke)
				return true;
			if (pie)
				PathOp("m", cx, cy);
			else if (ArcTo)
				PathOp("m", x0, y0);
			PathOp((pie || ArcTo) ? "l" : "m", sx, sy);
			ArcCurves(cx, cy, rx, ry, a1, sweep);
			if (pie || chord)
				WritePdfText(pPdf, "h ", false);
			return PaintPath(fill, stroke, false);
		}

		/// <summary>
		/// EMR_FILLRGN: bounds, the size of the region data, the brush's handle, then the RGNDATA:
		/// a 32-byte header with the rectangle count at 8, and the rectangles.
		/// </summary>
		internal bool DoFillRgn(int DataSize, IntPtr pData)
		{
			int i, n = Math.Min(Marshal.ReadInt32(pData, 32), (DataSize - 56) / 16);
			StrRectangle r;

			if (!SetBrush((uint)Marshal.ReadInt32(pData, 20)))
				return true;
			for (i = 0; i < n; i++)
			{
				r = (StrRectangle)Marshal.PtrToStructure(IntPtrOffset(pData, 56 + 16 * i), typeof(StrRectangle));
				RectPath(r.BoundsLeft, r.BoundsTop, r.BoundsRight - r.BoundsLeft, r.BoundsBottom - r.BoundsTop);
			}
			return PaintPath(true, false, false);
		}

		internal bool DoStrokePath(int DataSize, IntPtr pData)
		{
			return PaintGdiPath(false, true);
		}

		internal bool DoFillPath(int DataSize, IntPtr pData)
		{
			return PaintGdiPath(true, false);
		}

		internal bool DoStrokeFillPath(int DataSize, IntPtr pData)
		{
			return PaintGdiPath(true, true);
		}

		////////////////////////////////////////////////////////////////
		// Objects
		////////////////////////////////////////////////////////////////
		/// <summary>
		/// EMR_SELECTOBJECT: a brush of HandleTable or a stock brush (0x80000000 | WHITE_BRUSH to
		/// NULL_BRUSH) becomes CurBrushIdx. Pens, fonts and the rest the DC selects when the record
		/// is played.
		/// </summary>
		internal bool DoSelectObject(int DataSize, IntPtr pData)
		{
			uint idx = (uint)Marshal.ReadInt32(pData);

			if (True(idx & 0x80000000) ? (idx & 0x7fffffff) <= 5
				: (idx < HandleTableSize && HandleTable[idx] != null && HandleTable[idx].InUse))
				CurBrushIdx = idx;
			return true;
		}

		internal bool DoDeleteObject(int DataSize, IntPtr pData)
		{
			uint idx = (uint)Marshal.ReadInt32(pData);

			if (idx < HandleTableSize && HandleTable[idx] != null)
				HandleTable[idx].InUse = false;
			return true;
		}

		/// <summary>
		/// EMR_CREATEBRUSHINDIRECT: the brush's handle, then the LOGBRUSH32 style, colour and hatch.
		/// </summary>
		internal bool DoCreateBrushIndirect(int DataSize, IntPtr pData)
		{
			int idx = Marshal.ReadInt32(pData);
			StrHandleTable h = new StrHandleTable();

			if (idx >= HandleTableSize)
			{
				HandleTableSize = idx + 1;
				HandleTable = ReAlloc(HandleTable, HandleTableSize);
			}
			h.InUse = true;
			h.style = (uint)Marshal.ReadInt32(pData, 4);
			h.color = (uint)Marshal.ReadInt32(pData, 8);
			h.hatch = (uint)Marshal.ReadInt32(pData, 12);
			HandleTable[idx] = h;
			return true;
		}

		////////////////////////////////////////////////////////////////
		// EMF+
		////////////////////////////////////////////////////////////////
		/// <summary>
		/// An EMF+ ARGB colour as a COLORREF.
		/// </summary>
		static uint ArgbToColorRef(uint argb)
		{
			return ((argb >> 16) & 0xff) | (argb & 0xff00) | ((argb & 0xff) << 16);
		}

		/// <summary>
		/// Writes the rectangles of an EMF+ record from off on: a count, then four floats each, or
		/// four shorts each when flag 0x4000 is set.
		/// </summary>
		void EmfPlusRects(int flags, int DataSize, IntPtr pData, int off)
		{
			int i, v, h, count = ReadRecordInt(pData, off, DataSize);
			bool small = True(flags & 0x4000);
			int size = small ? 8 : 16;

			for (i = 0, off += 4; i < count && off + size <= DataSize; i++, off += size)
			{
				if (small)
				{
					v = ReadRecordInt(pData, off, DataSize);
					h = ReadRecordInt(pData, off + 4, DataSize);
					RectPath((short)v, (short)(v >> 16), (short)h, (short)(h >> 16));
				}
				else
					RectPath(ReadRecordFloat(pData, off, DataSize), ReadRecordFloat(pData, off + 4, DataSize),
						ReadRecordFloat(pData, off + 8, DataSize), ReadRecordFloat(pData, off + 12, DataSize));
			}
		}

		/// <summary>
		/// EMF+ DrawRects with the pen object the flags' low byte names, in its brush's colour.
		/// </summary>
		internal bool DoDrawRects(int flags, int DataSize, IntPtr pData)
		{
			int idx = flags & 0xff;
			StrMetaObject m;
			uint color;

			if (idx > 63 || !MetaObject[idx].InUse)
				return true;
			m = MetaObject[idx];
			color = (m.BrushType == 1) ? m.ForeColor : m.BrushColor;
			// Alpha 0 draws nothing.
			if ((color >> 24) == 0)
				return true;
			WritePen(m.PenWidth, ArgbToColorRef(color), m.LineStyle, m.PenWidth, 0, EmfPlusJoin[m.LineJoin & 3]);
			EmfPlusRects(flags, DataSize, pData, 0);
			return PaintPath(false, true, false);
		}

		/// <summary>
		/// EMF+ FillRects: the brush, an ARGB colour itself when flag 0x8000 is set or else the
		/// object it names (solid or hatched), then the rectangles.
		/// </summary>
		internal bool DoFillRects(int flags, int DataSize, IntPtr pData)
		{
			uint brush = (uint)ReadRecordInt(pData, 0, DataSize);
			StrMetaObject m;

			if (True(flags & 0x8000))
			{
				if ((brush >> 24) == 0)
					return true;
				WriteColor(ArgbToColorRef(brush), false);
			}
			else
			{
				if (brush > 63 || !MetaObject[brush].InUse)
					return true;
				m = MetaObject[brush];
				if (m.BrushType == 1 && (m.ForeColor >> 24) != 0)
					WriteHatch(m.HatchStyle, ArgbToColorRef(m.ForeColor), ArgbToColorRef(m.BackColor), (m.BackColor >> 24) != 0);
				else if (m.BrushType == 0 && (m.BrushColor >> 24) != 0)
					WriteColor(ArgbToColorRef(m.BrushColor), false);
				else
					return true;
			}
			EmfPlusRects(flags, DataSize, pData, 4);
			return PaintPath(true, false, false);
		}

		////////////////////////////////////////////////////////////////
		// Comments and patterns
		////////////////////////////////////////////////////////////////
		/// <summary>
		/// The 'SH' comment: a line, rectangle or ellipse, filled and outlined as it says.
		/// </summary>
		internal bool WriteShape(StrPdfShape sp)
		{
			bool stroke = (sp.LineWidth > 0), fill = (sp.filled && sp.type != StrPdfShape.TypeLine);

			if (stroke)
				WritePen(sp.LineWidth, sp.LineColor, 0, sp.LineWidth, 0, 0);
			if (fill)
				WriteColor(sp.FillColor, false);
			if (sp.type == StrPdfShape.TypeLine)
			{
				PathOp("m", sp.x, sp.y);
				PathOp("l", sp.x + sp.width, sp.y + sp.height);
			}
			else if (sp.type == StrPdfShape.TypeEllipse)
				EllipsePath(sp.x, sp.y, sp.x + sp.width, sp.y + sp.height);
			else
				RectPath(sp.x, sp.y, sp.width, sp.height);
			return PaintPath(fill, stroke, false);
		}

		/// <summary>
		/// Writes hatch PatObject[idx] as a tiling pattern of 8 x 8 screen pixels, as GDI's
		/// hatches, in the page's default space; returns its object number.
		/// </summary>
		internal int WritePatternObject(int idx)
		{
			ClsPdfOut p = pPdf;
			ClsPatObject po = PatObject[idx];
			int obj, id = p.indents;

			// The tile goes to the resource buffer, and from there into the object's stream.
			p.StreamType = 2;
			p.ResourceLen = 0;
			p.indents = 0;
			if (po.opaque)
			{
				WriteColor(po.BkColor, false);
				WritePdfText(p, "0 0 8 8 re f ", false);
			}
			WriteColor(po.color, true);
			WritePdfText(p, "1 w " + HatchTile[po.hatch] + "S", true);
			p.StreamType = 0;
			obj = BeginPdfObject();
			WritePdfStream(obj, String.Format("/Type/Pattern /PatternType 1 /PaintType 1 /TilingType 1 /BBox [0 0 8 8] "
				+ "/XStep 8 /YStep 8 /Matrix [{0} 0 0 {1} 0 0] /Resources <<>> ", FloatToStr(PageSx), FloatToStr(PageSy)),
				p.pResource, p.ResourceLen, false);
			EndPdfObject();
			p.indents = id;
			return obj;
		}
	}
}
