using System;
using System.Drawing;
using System.Drawing.Imaging;
using static CalvoTia.PD.pc;

namespace CalvoTia.PD
{
	public partial class Pdn : COp
	{
		internal int GetTextAlign() { throw new NotImplementedException(); }
		internal uint GetTextColor() { throw new NotImplementedException(); }
		internal uint GetBkColor() { throw new NotImplementedException(); }
		internal uint GetBkMode() { throw new NotImplementedException(); }
		internal TEXTMETRIC GetTextMetric() { throw new NotImplementedException(); }
		internal LOGFONT GetLogFont() { throw new NotImplementedException(); }
		internal string GetTextFace() { throw new NotImplementedException(); }
		internal bool GetTextExtentPoint(ushort[] text, int count, out SIZE size) { throw new NotImplementedException(); }
		internal bool LPtoDP(OP_POINT[] pts, int count) { throw new NotImplementedException(); }
		internal XFORM GetWorldTransform() { throw new NotImplementedException(); }
		internal int MetaLogToWorldX(int x) { throw new NotImplementedException(); }
		internal int MetaLogToWorldY(int y) { throw new NotImplementedException(); }
		internal bool WriteWorldTransform() { throw new NotImplementedException(); }
		internal bool DoMoveTo(int x, int y) { throw new NotImplementedException(); }
		internal bool DoLineTo(int x1, int y1, int x2, int y2) { throw new NotImplementedException(); }
		internal bool DoLineTo2(int x1, int y1, int x2, int y2, int width, uint color, int style) { throw new NotImplementedException(); }
		internal bool DoRectangle(EmfPlusRecordType type, StrRectangle rp, int rx, int ry) { throw new NotImplementedException(); }
		internal bool DoPolygon(EmfPlusRecordType type, int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoPolygon16(EmfPlusRecordType type, int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoPolyPolygon16(EmfPlusRecordType type, int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoPolyBezier16(int DataSize, IntPtr pData, bool BezierTo) { throw new NotImplementedException(); }
		internal bool DoEllipse(int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoArc(int DataSize, IntPtr pData, bool pie, bool ArcTo, bool chord) { throw new NotImplementedException(); }
		internal bool DoFillRgn(int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoStrokePath(int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoFillPath(int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoStrokeFillPath(int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoSelectObject(int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoDeleteObject(int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoCreateBrushIndirect(int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoDrawRects(int flags, int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoFillRects(int flags, int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool WriteShape(StrPdfShape sp) { throw new NotImplementedException(); }
		internal int WritePatternObject(int idx) { throw new NotImplementedException(); }
	}
}
