/*
 * Converts Windows metafile records, handed over one at a time by a record-playback callback, into
 * PDF content and into tables for bookmarks, links, form fields and structure elements. Records
 * that set the window or viewport origin or extent only update mapping fields and raise
 * WriteMatrix. Records that save or restore the device context emit PDF q/Q operators kept in step
 * with PushState/PopState. Path records drive a small state machine (PathFlag, WritingPath,
 * PathWritten, PathEndWritten) that suppresses most drawing records between BeginPath and EndPath.
 * Drawing records go to Do* handlers bracketed by PreProcess and PostProcess. GDI comment records
 * carry signed private structures whose effects persist in shared fields that later records read.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;

using static CalvoTia.PD.pc;

namespace CalvoTia.PD
{
    public partial class Pdn : COp
    {
        /// <summary>
        /// Handles one record and returns true when it was processed. Any exception thrown while
        /// handling a non-mapping record is caught and the result of PrintError is returned
        /// instead. RecNo is only advanced on the non-exception path, so it counts records that
        /// finished handling.
        /// </summary>
        internal bool DoMetafileProc(
            EmfPlusRecordType type,
            int flags,
            int DataSize,
            System.IntPtr pData,
            PlayRecordCallback callback)
        {
            // Short alias for the PDF output object. StateCount, StreamType and TotalPages are
            // read from it below, and every WritePdfText call writes through it.
            ClsPdfOut o = pPdf;
            // With PropDebug on, the record type is displayed before any handling, so a record
            // that later throws is still reported.
            if (PropDebug)
                DispMetaRecType(type, true);
            // These per-record fields are reset before dispatch so that values set while handling
            // the previous record do not carry over into this one.
            played = false;
            RecType = type;
            ClipSet = false;
            // The four mapping records are handled outside the try block and never call PreProcess
            // or PostProcess. They only store numbers for a later matrix rebuild.
            if ((type == EmfPlusRecordType.EmfSetWindowOrgEx) ||
                (type == EmfPlusRecordType.EmfSetViewportOrgEx) ||
                (type == EmfPlusRecordType.EmfSetWindowExtEx) ||
                (type == EmfPlusRecordType.EmfSetViewportExtEx))
            {
                if (type == EmfPlusRecordType.EmfSetWindowOrgEx)
                {
                    // An origin record holds a point with x and y. The window origin and the
                    // viewport origin are kept in separate fields, because the mapping needs both.
                    StrOrgEx sp = (StrOrgEx)Marshal.PtrToStructure(pData, typeof(StrOrgEx));
                    WinOrgX = sp.x;
                    WinOrgY = sp.y;
                }
                else if (type == EmfPlusRecordType.EmfSetViewportOrgEx)
                {
                    StrOrgEx sp = (StrOrgEx)Marshal.PtrToStructure(pData, typeof(StrOrgEx));
                    VpOrgX = sp.x;
                    VpOrgY = sp.y;
                }
                else if (type == EmfPlusRecordType.EmfSetWindowExtEx)
                {
                    // Extent records hold cx and cy. Window and viewport extents are kept apart,
                    // like the origins.
                    StrExtEx ep = (StrExtEx)Marshal.PtrToStructure(pData, typeof(StrExtEx));
                    WinExtX = ep.cx;
                    WinExtY = ep.cy;
                }
                else if (type == EmfPlusRecordType.EmfSetViewportExtEx)
                {
                    StrExtEx ep = (StrExtEx)Marshal.PtrToStructure(pData, typeof(StrExtEx));
                    VpExtX = ep.cx;
                    VpExtY = ep.cy;
                }
                // Flags that the coordinate mapping has changed. The matrix itself is not written
                // here, so the later origin and extent records of a run can update their fields
                // before it is.
                WriteMatrix = true;
            }
            else
            {
                try
                {
                    if (type == EmfPlusRecordType.EmfSaveDC)
                    {
                        // A saved DC becomes a PDF graphics-state save. PushState keeps a matching
                        // copy of the converter's own state, so that a later Q and PopState
                        // restore both sides together.
                        WritePdfText(o, "q ", false);
                        PushState();
                    }
                    else if (type == EmfPlusRecordType.EmfRestoreDC)
                    {
                        StrRestoreDC dp = (StrRestoreDC)
                            Marshal.PtrToStructure(pData, typeof(StrRestoreDC));
                        // Only a negative SavedDC is acted on, as a count of levels to pop back. A
                        // zero or positive value gives k <= 0 and pops nothing. The loop also
                        // stops when o.StateCount reaches 0. For example, SavedDC = -2 with a
                        // StateCount of 1 emits a single Q.
                        int k = -dp.SavedDC;
                        while ((o.StateCount > 0) && (k > 0))
                        {
                            WritePdfText(o, "Q ", true);
                            PopState();
                            k--;
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfSetMapMode)
                    {
                        // The map mode is read as a bare 32-bit int at the start of the record
                        // data. No structure is used.
                        CurMapMode = Marshal.ReadInt32(pData);
                    }
                    else if (type == EmfPlusRecordType.EmfBeginPath)
                    {
                        // Opens a path bracket. PathFlag takes the begin marker, and CurXm is
                        // saved in PathBeginXm so later path handling can refer to the position
                        // where the path began.
                        PathFlag = cc.BIT0;
                        WritingPath = true;
                        PathWritten = false;
                        PathEndWritten = false;
                        PathBeginXm = CurXm;
                    }
                    else if (type == EmfPlusRecordType.EmfEndPath)
                    {
                        // Closes the bracket. PathFlag switches to the end marker, which
                        // StrokePath checks before it acts.
                        WritingPath = false;
                        PathFlag = cc.BIT1;
                    }
                    else if (type == EmfPlusRecordType.EmfAbortPath)
                    {
                        // An aborted path is discarded with the PDF "n" operator, which ends the
                        // path without painting it. Every path-state field then goes back to its
                        // idle value.
                        WritePdfText(o, "n ", true);
                        PathFlag = 0;
                        PathWritten = false;
                        WritingPath = false;
                        PathEndWritten = false;
                    }
                    else if (type == EmfPlusRecordType.EmfFillRgn)
                    {
                        // Region fills are not gated on WritingPath, so they are drawn even inside
                        // a path bracket.
                        PreProcess(true);
                        DoFillRgn(DataSize, pData);
                        PostProcess();
                    }
                    else if ((type == EmfPlusRecordType.EmfMoveToEx))
                    {
                        // MoveTo only takes effect outside a path bracket. It records both the
                        // current point (MoveToX/Y) and the start point (StartX/Y) that other
                        // records use.
                        if (!WritingPath)
                        {
                            StrPointRec cp = (StrPointRec)
                                Marshal.PtrToStructure(pData, typeof(StrPointRec));
                            MoveToX = StartX = cp.x;
                            MoveToY = StartY = cp.y;
                            // This block is nested inside the !WritingPath branch, so DoMoveTo is
                            // reached only if WritingPath is true at that point.
                            if (WritingPath)
                            {
                                PreProcess(true);
                                DoMoveTo(MoveToX, MoveToY);
                                PostProcess();
                            }
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfLineTo)
                    {
                        if (!WritingPath)
                        {
                            StrPointRec cp = (StrPointRec)
                                Marshal.PtrToStructure(pData, typeof(StrPointRec));
                            // The line runs from the stored current point to the new point. The
                            // current point is updated only after DoLineTo has used the old one,
                            // so a run of LineTo records draws a connected polyline.
                            int x2 = cp.x;
                            int y2 = cp.y;
                            PreProcess(true);
                            DoLineTo(MoveToX, MoveToY, x2, y2);
                            MoveToX = x2;
                            MoveToY = y2;
                            PostProcess();
                        }
                    }
                    else if ((type == EmfPlusRecordType.EmfRectangle) ||
                            (type == EmfPlusRecordType.EmfRoundRect))
                    {
                        if (!WritingPath)
                        {
                            // Rectangles and rounded rectangles share the same leading bounds
                            // structure. isValid starts as true and can only be cleared by the
                            // filter below.
                            bool isValid = true;
                            int rx = 0, ry = 0;
                            StrRectangle rp = (StrRectangle)
                                Marshal.PtrToStructure(pData, typeof(StrRectangle));
                            // Filtering applies only to plain rectangles, and only when InWebHpn
                            // and FilterHpnRecords are both set. Worked example with WebBandWidth
                            // 1000 and WebExtraWidth 200: a right edge of 1100 is dropped (1000 <
                            // 1100 < 1200), and left 1000 with right 1250 is dropped (1250 < 1000
                            // + 600/2 = 1300).
                            if ((type == EmfPlusRecordType.EmfRectangle) &&
                                (InWebHpn) && (FilterHpnRecords))
                            {
                                if ((rp.BoundsRight > WebBandWidth) &&
                                    (rp.BoundsRight < WebBandWidth + WebExtraWidth))
                                    isValid = false;
                                if ((isValid) && (rp.BoundsLeft >= WebBandWidth) &&
                                    (rp.BoundsRight < WebBandWidth + (3 * WebExtraWidth / 2)))
                                    isValid = false;
                                // Any rectangle whose top is at or below WebBandHeight is also
                                // dropped under the same filter conditions.
                                if ((isValid) && (rp.BoundsTop >= WebBandHeight))
                                    isValid = false;
                            }
                            if (isValid)
                            {
                                if (type == EmfPlusRecordType.EmfRoundRect)
                                {
                                    // For a rounded rectangle, the corner width and height are two
                                    // 32-bit ints that follow the bounds structure directly, at
                                    // offsets SizeOf(rp) and SizeOf(rp)+4. For a plain rectangle
                                    // they stay 0.
                                    IntPtr qp = IntPtrOffset(
                                        pData, Marshal.SizeOf(rp));
                                    rx = Marshal.ReadInt32(qp);
                                    ry = Marshal.ReadInt32(IntPtrOffset(qp, 4));
                                }
                                PreProcess(true);
                                DoRectangle(type, rp, rx, ry);
                                PostProcess();
                            }
                        }
                    }
                    else if ((type == EmfPlusRecordType.EmfExtTextOutA) ||
                            (type == EmfPlusRecordType.EmfExtTextOutW))
                    {
                        if (!WritingPath)
                        {
                            // Text output, like the vector shapes above, calls PreProcess(true).
                            // The bitmap transfer records below call PreProcess(false).
                            PreProcess(true);
                            DoExtTextOut(type, DataSize, pData);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfStretchDIBits)
                    {
                        if (!WritingPath)
                        {
                            // StretchDIBits, StretchBlt, AlphaBlend, BitBlt and MaskBlt all follow
                            // the same pattern: skipped inside a path bracket, handled with
                            // PreProcess(false).
                            PreProcess(false);
                            DoStretchDiBits(DataSize, pData);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfStretchBlt)
                    {
                        if (!WritingPath)
                        {
                            PreProcess(false);
                            DoStretchBlt(DataSize, pData);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfAlphaBlend)
                    {
                        if (!WritingPath)
                        {
                            PreProcess(false);
                            DoAlphaBlend(DataSize, pData);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfBitBlt)
                    {
                        if (!WritingPath)
                        {
                            PreProcess(false);
                            // BitBlt and MaskBlt also receive the record type and the callback
                            // flags, unlike the other bitmap handlers.
                            DoBitBlt(type, flags, DataSize, pData);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfMaskBlt)
                    {
                        if (!WritingPath)
                        {
                            PreProcess(false);
                            DoMaskBlt(type, flags, DataSize, pData);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfStrokePath)
                    {
                        // The stroke runs only if no path bracket is open (PathFlag 0) or if the
                        // bracket was closed by EndPath. A BeginPath without a matching EndPath
                        // keeps PathFlag at the begin marker, and the stroke is then skipped.
                        bool ok = (PathFlag == 0) || (PathFlag == cc.BIT1);
                        if (ok)
                        {
                            // PathEndWritten is raised before the handler runs, so the handler
                            // sees the path as being finished. All path state is cleared
                            // afterwards, ready for the next path.
                            PathEndWritten = true;
                            PreProcess(true);
                            DoStrokePath(DataSize, pData);
                            PostProcess();
                            PathFlag = 0;
                            PathWritten = false;
                            WritingPath = false;
                            PathEndWritten = false;
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfFillPath)
                    {
                        // Unlike StrokePath, FillPath does not test PathFlag. It always runs and
                        // then resets the path state in the same way.
                        PathEndWritten = true;
                        PreProcess(true);
                        DoFillPath(DataSize, pData);
                        PostProcess();
                        PathFlag = 0;
                        PathWritten = false;
                        WritingPath = false;
                        PathEndWritten = false;
                    }
                    else if (type == EmfPlusRecordType.EmfStrokeAndFillPath)
                    {
                        // Stroke-and-fill follows the same sequence as FillPath: raise
                        // PathEndWritten, draw, then reset every path field.
                        PathEndWritten = true;
                        PreProcess(true);
                        DoStrokeFillPath(DataSize, pData);
                        PostProcess();
                        PathFlag = 0;
                        PathWritten = false;
                        WritingPath = false;
                        PathEndWritten = false;
                    }
                    else if ((type == EmfPlusRecordType.EmfPolygon) ||
                                (type == EmfPlusRecordType.EmfPolyline) ||
                                (type == EmfPlusRecordType.EmfPolyLineTo))
                    {
                        if (!WritingPath)
                        {
                            // The 32-bit coordinate polygon, polyline and polylineto records share
                            // one handler, which receives the type so it can tell them apart.
                            PreProcess(true);
                            DoPolygon(type, DataSize, pData);
                            PostProcess();
                        }
                    }
                    else if ((type == EmfPlusRecordType.EmfPolygon16) ||
                                (type == EmfPlusRecordType.EmfPolyline16) ||
                                (type == EmfPlusRecordType.EmfPolylineTo16))
                    {
                        if (!WritingPath)
                        {
                            // These are the 16-bit coordinate forms of the same three record
                            // types, with their own handler.
                            PreProcess(true);
                            DoPolygon16(type, DataSize, pData);
                            PostProcess();
                        }
                    }
                    else if ((type == EmfPlusRecordType.EmfPolyPolygon16) ||
                                (type == EmfPlusRecordType.EmfPolyPolyline16))
                    {
                        if (!WritingPath)
                        {
                            // Multi-polygon and multi-polyline records with 16-bit points use one
                            // handler, again told apart by type.
                            PreProcess(true);
                            DoPolyPolygon16(type, DataSize, pData);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfEllipse)
                    {
                        if (!WritingPath)
                        {
                            PreProcess(true);
                            DoEllipse(DataSize, pData);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfRoundArc)
                    {
                        if (!WritingPath)
                        {
                            PreProcess(true);
                            // Every arc-shaped record goes to DoArc. The three booleans pick the
                            // variant: all false for an arc, the second true for ArcTo, the first
                            // true for a pie, the third true for a chord.
                            DoArc(DataSize, pData, false, false, false);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfArcTo)
                    {
                        if (!WritingPath)
                        {
                            PreProcess(true);
                            DoArc(DataSize, pData, false, true, false);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfPie)
                    {
                        if (!WritingPath)
                        {
                            PreProcess(true);
                            DoArc(DataSize, pData, true, false, false);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfChord)
                    {
                        if (!WritingPath)
                        {
                            PreProcess(true);
                            DoArc(DataSize, pData, false, false, true);
                            PostProcess();
                        }
                    }
                    else if ((type == EmfPlusRecordType.EmfPolyBezier16) ||
                                (type == EmfPlusRecordType.EmfPolyBezierTo16))
                    {
                        if (!WritingPath)
                        {
                            PreProcess(true);
                            // The final argument is true only for PolyBezierTo16, telling the
                            // shared handler that the record continues from the current point.
                            DoPolyBezier16(DataSize, pData,
                                (type == EmfPlusRecordType.EmfPolyBezierTo16));
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.EmfSelectObject)
                    {
                        // Object selection and deletion change the converter's object state
                        // without drawing anything, so there is no PreProcess/PostProcess bracket
                        // around them.
                        if (!WritingPath)
                            DoSelectObject(DataSize, pData);
                    }
                    else if (type == EmfPlusRecordType.EmfDeleteObject)
                    {
                        if (!WritingPath)
                            DoDeleteObject(DataSize, pData);
                    }
                    else if (type == EmfPlusRecordType.EmfCreateBrushIndirect)
                    {
                        if (!WritingPath)
                        {
                            // Brush creation is also state-only and, like selection, is ignored
                            // inside a path bracket.
                            DoCreateBrushIndirect(DataSize, pData);
                        }
                    }
                    else if (type == EmfPlusRecordType.DrawRects)
                    {
                        if (!WritingPath)
                        {
                            // The EMF+ DrawRects, FillRects and DrawImagePoints records use
                            // PreProcess(false) and pass the EMF+ flags word on to their handlers.
                            PreProcess(false);
                            DoDrawRects(flags, DataSize, pData);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.FillRects)
                    {
                        if (!WritingPath)
                        {
                            PreProcess(false);
                            DoFillRects(flags, DataSize, pData);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.DrawImagePoints)
                    {
                        if (!WritingPath)
                        {
                            PreProcess(false);
                            DoDrawImagePoints(flags, DataSize, pData);
                            PostProcess();
                        }
                    }
                    else if (type == EmfPlusRecordType.Object)
                    {
                        // EMF+ object definitions are stored whether or not a path is being
                        // written, so drawing records that follow can still find them.
                        DoObject(flags, DataSize, pData);
                    }
                    else if (type == EmfPlusRecordType.EmfGdiComment)
                    {
                        // A GDI comment starts with a 32-bit byte count. The private structure
                        // begins 4 bytes later. Each check below compares this count, and the
                        // record's DataSize, against the size of one structure type before reading
                        // that type.
                        int len = Marshal.ReadInt32(pData);
                        StrPdfBkm bp = new StrPdfBkm();
                        StrPdfHlink lp = new StrPdfHlink();
                        StrPdfFontId fp = new StrPdfFontId();
                        StrPdfJpeg jp = new StrPdfJpeg();
                        StrPdfPictAltText pp = new StrPdfPictAltText();
                        StrPdfAlphaPict ap = new StrPdfAlphaPict();
                        StrPdfShape sp = new StrPdfShape();
                        StrPdfElem ep = new StrPdfElem();
                        StrPdfField fd = new StrPdfField();
                        StrPdfEmbedFont fep = new StrPdfEmbedFont();
                        int i, nChars, CSet, Cid, DataLen, HeaderSize, DataSize2;
                        char b1, b2;
                        char[] newc;
                        long k;
                        // pData0 keeps the start of the record. pData is moved to the payload
                        // again before each reading, so every structure check reads from the same
                        // base no matter which checks came before it.
                        IntPtr pData0 = pData;
                        // Alt-text block, signed "PAT". It holds a header followed by nChars
                        // characters, two bytes each. The record must be larger than the header
                        // alone.
                        if (len > Marshal.SizeOf(pp))
                        {
                            pData = IntPtrOffset(pData0, 4);
                            pp = (StrPdfPictAltText)
                                Marshal.PtrToStructure(pData, typeof(StrPdfPictAltText));
                            if ((pp.sign[0] == 'P') && (pp.sign[1] == 'A') && (pp.sign[2] == 'T'))
                            {
                                nChars = pp.len;
                                CSet = pp.charset;
                                Cid = pp.CellId;
                                HeaderSize = Marshal.SizeOf(pp);
                                // Expected record size is header + 2·nChars + 4, rounded up to a
                                // multiple of 4. For example, a header of 20 with nChars 3 gives
                                // 30, which rounds to 32. The text is only taken when this equals
                                // DataSize exactly.
                                DataSize2 = HeaderSize + (2 * nChars) + 4;
                                if ((DataSize2 % 4) > 0)
                                    DataSize2 = ((DataSize2 / 4) * 4) + 4;
                                if (DataSize2 == DataSize)
                                {
                                    newc = new char[nChars];
                                    // The characters are read byte by byte, starting right after
                                    // the header, as raw addresses.
                                    k = (long)pData + HeaderSize;
                                    for (i = 0; i < 2 * nChars; i++, k++)
                                    {
                                        // On a 32-bit process the long address is cast to int
                                        // first, because building an IntPtr from a long outside
                                        // the Int32 range throws there.
                                        if (IntPtr.Size == 8)
                                            b1 = (char)Marshal.ReadByte((IntPtr)k);
                                        else
                                            b1 = (char)Marshal.ReadByte((IntPtr)(int)k);
                                        // i moves twice per pass, so after the second byte it is
                                        // odd: i = 1 stores to slot 0, i = 3 to slot 1. The first
                                        // byte is the high byte, which gives big-endian UTF-16.
                                        i++;
                                        k++;
                                        if (IntPtr.Size == 8)
                                            b2 = (char)Marshal.ReadByte((IntPtr)k);
                                        else
                                            b2 = (char)Marshal.ReadByte((IntPtr)(int)k);
                                        newc[i / 2] = (char)((b1 << 8) + b2);
                                    }
                                    // The alt text, its charset and its cell id stay in shared
                                    // fields for the drawing records that follow.
                                    ExtAltText = new string(newc);
                                    ExtAltTextCharSet = CSet;
                                    ExtCellId = Cid;
                                }
                            }
                        }
                        // Form-field marker, signed "FL". It requires an exact structure size and
                        // DataSize = len + 4. fd.begin says whether the record opens or closes a
                        // field.
                        if (len == Marshal.SizeOf(fd))
                        {
                            if (len + 4 == DataSize)
                            {
                                pData = IntPtrOffset(pData0, 4);
                                fd = (StrPdfField)Marshal.PtrToStructure(pData, typeof(StrPdfField));
                                if ((fd.sign[0] == 'F') && (fd.sign[1] == 'L'))
                                {
                                    InField = fd.begin;
                                    // A field is opened only when the output is not already in
                                    // StreamType 3. A closing record acts only while in StreamType
                                    // 3, so stray or repeated markers are ignored.
                                    if ((InField) && (o.StreamType != 3))
                                    {
                                        // The field table grows by 10 at a time, plus one spare
                                        // slot. For example, 0 fields and a capacity of 0 gives
                                        // MaxPdfFields 10 and an array of 11.
                                        if (TotalPdfFields + 1 > MaxPdfFields)
                                        {
                                            MaxPdfFields = TotalPdfFields + 10;
                                            if (PdfField == null)
                                                PdfField = new StrPdfField[MaxPdfFields + 1];
                                            else
                                                PdfField = ReAlloc(PdfField, MaxPdfFields + 1);
                                        }
                                        // FieldX/FieldY keep the raw position. The stored y is
                                        // replaced by PageHeight / cc.TWIP minus y, which flips
                                        // the vertical axis so y is measured up from the bottom,
                                        // as PDF coordinates run. The original y is kept in OrigY.
                                        FieldX = fd.x;
                                        FieldY = fd.y;
                                        fd.OrigY = fd.y;
                                        fd.y = PageHeight / cc.TWIP - fd.y;
                                        // The entry records the page being written when the marker
                                        // arrives. obj starts at -1.
                                        fd.page = o.TotalPages;
                                        PdfField[TotalPdfFields] = fd.Copy();
                                        PdfField[TotalPdfFields].obj = -1;
                                        TotalPdfFields++;
                                        // The pending text line is flushed first, so text written
                                        // before the field does not end up inside the field's
                                        // stream.
                                        FlushPdfLine(o);
                                        BeginFieldStream(TotalPdfFields - 1);
                                    }
                                    else if ((!InField) && (o.StreamType == 3))
                                    {
                                        // Closes the field: the last-added field's stream is
                                        // written and the output returns to StreamType 1.
                                        WriteFieldStream(TotalPdfFields - 1);
                                        o.StreamType = 1;
                                    }
                                }
                            }
                        }
                        // Bookmarks, signed "TE", are collected only when PropBookmark is set, and
                        // need an exact size match.
                        if (PropBookmark)
                        {
                            if (len == Marshal.SizeOf(bp))
                            {
                                if (len + 4 == DataSize)
                                {
                                    pData = IntPtrOffset(pData0, 4);
                                    bp = (StrPdfBkm)Marshal.PtrToStructure(pData, typeof(StrPdfBkm));
                                    // y is scaled by ZoomFactor over UNICHAR_DEF_WIDTH via MulDiv
                                    // and then flipped against the page height. This happens
                                    // before the signature test, but the result is stored only if
                                    // the signature matches.
                                    bp.y = PageHeight / cc.TWIP - MulDiv(bp.y, ZoomFactor, UNICHAR_DEF_WIDTH);
                                    if ((bp.sign[0] == 'T') && (bp.sign[1] == 'E'))
                                    {
                                        // The bookmark table uses the same grow-by-10-plus-one
                                        // rule as the field table.
                                        if (TotalPdfBkms + 1 > MaxPdfBkms)
                                        {
                                            MaxPdfBkms = TotalPdfBkms + 10;
                                            if (PdfBkm == null)
                                                PdfBkm = new StrPdfBkm[MaxPdfBkms + 1];
                                            else
                                                PdfBkm = ReAlloc(PdfBkm, MaxPdfBkms + 1);
                                        }
                                        PdfBkm[TotalPdfBkms] = bp.Copy();
                                        TotalPdfBkms++;
                                    }
                                }
                            }
                        }
                        // Hyperlinks, signed "LN", are collected only with PropHyperlink set.
                        // Position and size are all scaled by ZoomFactor over UNICHAR_DEF_WIDTH,
                        // and y is also flipped.
                        if (PropHyperlink)
                        {
                            if (len == Marshal.SizeOf(lp))
                            {
                                if (len + 4 == DataSize)
                                {
                                    pData = IntPtrOffset(pData0, 4);
                                    lp = (StrPdfHlink)Marshal.PtrToStructure(pData, typeof(StrPdfHlink));
                                    lp.x = MulDiv(lp.x, ZoomFactor, UNICHAR_DEF_WIDTH);
                                    lp.y = PageHeight / cc.TWIP - MulDiv(lp.y, ZoomFactor, UNICHAR_DEF_WIDTH);
                                    lp.width = MulDiv(lp.width, ZoomFactor, UNICHAR_DEF_WIDTH);
                                    lp.height = MulDiv(lp.height, ZoomFactor, UNICHAR_DEF_WIDTH);
                                    if ((lp.sign[0] == 'L') && (lp.sign[1] == 'N'))
                                    {
                                        if (TotalPdfLnks + 1 > MaxPdfLnks)
                                        {
                                            MaxPdfLnks = TotalPdfLnks + 10;
                                            if (PdfLnk == null)
                                                PdfLnk = new StrPdfHlink[MaxPdfLnks + 1];
                                            else
                                                PdfLnk = ReAlloc(PdfLnk, MaxPdfLnks + 1);
                                        }
                                        // The new link gets obj -1 and its base is set. ExtIsLink
                                        // and ExtLinkIdx then mark the text that follows as
                                        // belonging to this link.
                                        PdfLnk[TotalPdfLnks] = lp.Copy();
                                        PdfLnk[TotalPdfLnks].obj = -1;
                                        SetLinkBase(TotalPdfLnks);
                                        ExtIsLink = true;
                                        ExtLinkIdx = TotalPdfLnks;
                                        TotalPdfLnks++;
                                    }
                                }
                            }
                        }
                        // One structure layout serves several two-letter signatures. Each needs an
                        // exact size match and DataSize = len + 4.
                        if (len == Marshal.SizeOf(fp))
                        {
                            if (len + 4 == DataSize)
                            {
                                pData = IntPtrOffset(pData0, 4);
                                fp = (StrPdfFontId)Marshal.PtrToStructure(
                                    pData, typeof(StrPdfFontId));
                                if ((fp.sign[0] == 'F') && (fp.sign[1] == 'I'))
                                {
                                    // "FI" sets font and text attributes in shared Ext* fields
                                    // that text output reads later. ExtFontData is cleared here,
                                    // so embedded font bytes from an earlier "EF" record are not
                                    // reused with this font.
                                    ExtFontId = fp.FontId;
                                    ExtExpand = fp.expand;
                                    ExtBaseHeight = fp.BaseHeight;
                                    ExtScaleX = fp.ScaleX;
                                    ExtTwipsSize = fp.TwipsSize;
                                    ExtHideText = fp.NonStruct;
                                    ExtFontData = null;
                                    ExtLang = fp.lang;
                                    // The cell id is updated only when the text is not hidden.
                                    // Hidden text leaves the previous cell id in place.
                                    if (!ExtHideText)
                                        ExtCellId = fp.CellId;
                                    ExtTextBkColor = (uint)fp.BkColor;
                                    ExtYAdj = fp.YAdj;
                                    // Artifact marking only changes when the kind changes. Any
                                    // open artifact is first closed with EMC, then a new BDC is
                                    // opened for kind 1 (header, top), kind 2 (footer, bottom), or
                                    // any other positive kind. For example, going from 1 to 0
                                    // writes only EMC.
                                    if (TagArtifact != fp.artifact)
                                    {
                                        if (TagArtifact > 0)
                                            WritePdfText(o, "EMC ", true);
                                        if (fp.artifact == 1)
                                            WritePdfText(o, "/Artifact <</Attached [/Top]/Type/Pagination/Subtype/Header>> BDC ", true);
                                        else
                                            if (fp.artifact == 2)
                                            WritePdfText(o, "/Artifact <</Attached [/Bottom]/Type/Pagination/Subtype/Footer>> BDC ", true);
                                        else
                                                if (fp.artifact > 0)
                                            WritePdfText(o, "/Artifact <</Type/Pagination>> BDC ", true);
                                    }
                                    // TagArtifact always takes the new kind, so the next FI record
                                    // can tell whether an artifact section is still open.
                                    TagArtifact = fp.artifact;
                                }
                                else if ((fp.sign[0] == 'P') && (fp.sign[1] == 'I'))
                                {
                                    // "PI" reuses the FontId slot as a picture id, for both
                                    // TerPictId and PictXparentId. SubPictId resets to -1, and the
                                    // transparency flag and colour apply to that picture.
                                    TerPictId = fp.FontId;
                                    SubPictId = -1;
                                    PictXparentId = fp.FontId;
                                    PictXparent = fp.IsXparent;
                                    PictXparentColor = fp.XparentColor;
                                }
                                else if ((fp.sign[0] == 'P') && (fp.sign[1] == 'C'))
                                {
                                    // "PC" only raises CropPict, which later picture output reads.
                                    CropPict = true;
                                }
                                else if ((fp.sign[0] == 'D') && (fp.sign[1] == 'B'))
                                {
                                    // "DB" just prints the FontId and expand values as a debug
                                    // trace.
                                    DbPrintf("************* Debug: ", fp.FontId, ",", fp.expand);
                                }
                            }
                        }
                        // Embedded font data, signed "EF". The header carries a byte length, and
                        // the whole record must match the padded size exactly before the bytes are
                        // copied into ExtFontData.
                        if (len > Marshal.SizeOf(fep))
                        {
                            pData = IntPtrOffset(pData0, 4);
                            fep = (StrPdfEmbedFont)
                                Marshal.PtrToStructure(pData, typeof(StrPdfEmbedFont));
                            if ((fep.sign[0] == 'E') && (fep.sign[1] == 'F'))
                            {
                                DataLen = fep.length;
                                // The same padded-size rule as the alt text applies. Here the
                                // trailing data is length bytes, not chars.
                                HeaderSize = Marshal.SizeOf(fep);
                                // For example, a header of 16 with length 10 gives 30, which
                                // rounds up to 32. A record of any other size is ignored.
                                DataSize2 = HeaderSize + DataLen + 4;
                                if ((DataSize2 % 4) > 0)
                                    DataSize2 = ((DataSize2 / 4) * 4) + 4;
                                if (DataSize2 == DataSize)
                                {
                                    ExtFontData = new Byte[DataLen];
                                    k = (long)pData + HeaderSize;
                                    for (i = 0; i < DataLen; i++, k++)
                                    {
                                        if (IntPtr.Size == 8)
                                            ExtFontData[i] =
                                                Marshal.ReadByte((IntPtr)k);
                                        else
                                            ExtFontData[i] =
                                                Marshal.ReadByte((IntPtr)(int)k);
                                    }
                                }
                            }
                        }
                        // JPEG data, signed "JP". The same padded-size check applies, then the
                        // bytes are copied out of the record into a managed array.
                        if (len > Marshal.SizeOf(jp))
                        {
                            pData = IntPtrOffset(pData0, 4);
                            jp = (StrPdfJpeg)Marshal.PtrToStructure(pData, typeof(StrPdfJpeg));
                            if ((jp.sign[0] == 'J') && (jp.sign[1] == 'P'))
                            {
                                DataLen = jp.length;
                                HeaderSize = Marshal.SizeOf(jp);
                                DataSize2 = HeaderSize + DataLen + 4;
                                if ((DataSize2 % 4) > 0)
                                    DataSize2 = ((DataSize2 / 4) * 4) + 4;
                                if (DataSize2 == DataSize)
                                {
                                    Byte[] TerPixs = new Byte[DataLen];
                                    k = (long)pData + HeaderSize;
                                    for (i = 0; i < DataLen; i++, k++)
                                    {
                                        if (IntPtr.Size == 8)
                                            TerPixs[i] =
                                                Marshal.ReadByte((IntPtr)k);
                                        else
                                            TerPixs[i] =
                                                Marshal.ReadByte((IntPtr)(int)k);
                                    }
                                    // The image is wrapped in q/Q, so any state changes made while
                                    // placing the image end when the image does.
                                    WritePdfText(o, "q ", false);
                                    WriteJpegImage(jp, TerPixs);
                                    WritePdfText(o, "Q ", true);
                                }
                            }
                        }
                        // Image with alpha, signed "AP". The header, padded-size check, copy and
                        // q/Q wrapping follow the JPEG case.
                        if (len > Marshal.SizeOf(ap))
                        {
                            pData = IntPtrOffset(pData0, 4);
                            ap = (StrPdfAlphaPict)
                                Marshal.PtrToStructure(pData, typeof(StrPdfAlphaPict));
                            if ((ap.sign[0] == 'A') && (ap.sign[1] == 'P'))
                            {
                                DataLen = ap.length;
                                HeaderSize = Marshal.SizeOf(ap);
                                DataSize2 = HeaderSize + DataLen + 4;
                                if ((DataSize2 % 4) > 0)
                                    DataSize2 = ((DataSize2 / 4) * 4) + 4;
                                if (DataSize2 == DataSize)
                                {
                                    Byte[] AlPixs = new Byte[DataLen];
                                    k = (long)pData + HeaderSize;
                                    for (i = 0; i < DataLen; i++, k++)
                                    {
                                        if (IntPtr.Size == 8)
                                            AlPixs[i] =
                                                Marshal.ReadByte((IntPtr)k);
                                        else
                                            AlPixs[i] =
                                                Marshal.ReadByte((IntPtr)(int)k);
                                    }
                                    WritePdfText(o, "q ", false);
                                    WriteAlphaImage(ap, AlPixs);
                                    WritePdfText(o, "Q ", true);
                                }
                            }
                        }
                        // Shape, signed "SH". It needs an exact size match and is drawn between
                        // PreProcess(false) and PostProcess, like the bitmap records.
                        if (len == Marshal.SizeOf(sp))
                        {
                            if (len + 4 == DataSize)
                            {
                                pData = IntPtrOffset(pData0, 4);
                                sp = (StrPdfShape)Marshal.PtrToStructure(pData, typeof(StrPdfShape));
                                if ((sp.sign[0] == 'S') && (sp.sign[1] == 'H'))
                                {
                                    PreProcess(false);
                                    WriteShape(sp);
                                    PostProcess();
                                }
                            }
                        }
                        // Structure elements, signed "EL", are recorded only for PDF/A or tagged
                        // output and need an exact size match.
                        if ((PdfA || tagged) && (len == Marshal.SizeOf(ep)))
                        {
                            if (len + 4 == DataSize)
                            {
                                pData = IntPtrOffset(pData0, 4);
                                ep = (StrPdfElem)Marshal.PtrToStructure(pData, typeof(StrPdfElem));
                                if ((ep.sign[0] == 'E') && (ep.sign[1] == 'L'))
                                {
                                    // AllocEleTable supplies the slot index, and each field is
                                    // copied over one at a time.
                                    int idx = AllocEleTable();
                                    ele[idx].type = ep.type;
                                    ele[idx].level = ep.level;
                                    // The element's line number is offset by PrevEleTotalLines, so
                                    // numbering carries on across earlier blocks. CurEleLastLine
                                    // keeps the highest line number seen so far.
                                    ele[idx].line = PrevEleTotalLines + ep.line;
                                    if (ele[idx].line > CurEleLastLine)
                                        CurEleLastLine = ele[idx].line;
                                    ele[idx].HeadingLevel = ep.HeadingLevel;
                                    ele[idx].LeftIndent = ep.LeftIndent;
                                    ele[idx].RightIndent = ep.RightIndent;
                                    ele[idx].FirstIndent = ep.FirstIndent;
                                    ele[idx].ParaFlags = ep.ParaFlags;
                                    ele[idx].pflags = ep.pflags;
                                    ele[idx].SpaceBefore = ep.SpaceBefore;
                                    ele[idx].SpaceAfter = ep.SpaceAfter;
                                    ele[idx].SpaceBetween = ep.SpaceBetween;
                                    ele[idx].flow = ep.flow;
                                    ele[idx].TextAngle = ep.TextAngle;
                                    ele[idx].filled = ep.filled;
                                    ele[idx].BkColor = ep.BkColor;
                                    ele[idx].x = ep.x;
                                    ele[idx].y = ep.y;
                                    ele[idx].width = ep.width;
                                    ele[idx].height = ep.height;
                                    ele[idx].LeftMargin = ep.LeftMargin;
                                    ele[idx].RightMargin = ep.RightMargin;
                                    ele[idx].TopMargin = ep.TopMargin;
                                    ele[idx].BotMargin = ep.BotMargin;
                                    ele[idx].LeftBrdrWidth = ep.LeftBrdrWidth;
                                    ele[idx].RightBrdrWidth = ep.RightBrdrWidth;
                                    ele[idx].TopBrdrWidth = ep.TopBrdrWidth;
                                    ele[idx].BotBrdrWidth = ep.BotBrdrWidth;
                                    ele[idx].flags = ep.flags;
                                    ele[idx].LeftBrdrColor = ep.LeftBrdrColor;
                                    ele[idx].RightBrdrColor = ep.RightBrdrColor;
                                    ele[idx].TopBrdrColor = ep.TopBrdrColor;
                                    ele[idx].BotBrdrColor = ep.BotBrdrColor;
                                    ele[idx].ListText = ep.ListText;
                                    ele[idx].RowSpan = ep.RowSpan;
                                    ele[idx].ColSpan = ep.ColSpan;
                                    ele[idx].CellId = ep.CellId;
                                    ele[idx].CellLevel = ep.CellLevel;
                                    ele[idx].row = ep.row;
                                    ele[idx].ParentCell = ep.ParentCell;
                                    ele[idx].ParaId = ep.ParaId;
                                    // FirstMcid starts at -1 rather than at a valid id.
                                    ele[idx].FirstMcid = -1;
                                }
                            }
                        }
                    }
                }
                catch (Exception E)
                {
                    // 31 is the error code passed to PrintError, along with the full exception
                    // text. Its return value becomes the method's result, and RecNo is not
                    // advanced.
                    return (PrintError(31, E.ToString()));
                }
            }
            // RecNo counts every record that finishes handling, including mapping records and
            // records that were skipped inside a path bracket.
            RecNo++;
            return true;
        }
    }
}
