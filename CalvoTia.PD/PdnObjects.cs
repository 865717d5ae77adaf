/*
 * Parses binary object records (pen, brush and image data) into the 64-slot MetaObject table, and
 * writes PDF content-stream operators for fields and for each drawing step. Every field read goes
 * through ReadRecordInt, ReadRecordFloat or SkipRecordItems, which check offsets against DataSize.
 * An overrun therefore gives 0 or jumps to the end of the record rather than reading past it.
 * BeginFieldStream and WriteFieldStream bracket a field's drawing into a Form XObject. PreProcess
 * and PostProcess bracket each drawing with a "q"/"Q" pair. Every "q" written here is paired with
 * PushState, and every "Q" with PopState, so the graphics state stack and the state count stay in
 * step.
 */
using System;
using System.Runtime.InteropServices;
using static CalvoTia.PD.pc;

namespace CalvoTia.PD {
    public partial class Pdn:COp {
        /// <summary>
        /// The low byte is the object id that selects the slot. Types other than 0x02 and 0x05 are
        /// accepted but leave MetaObject unchanged.
        /// </summary>
        internal bool DoObject(int flags, int DataSize, IntPtr pData)
        {
            // The type is taken from the bits above the low byte; for example, flags 0x0203 gives
            // type 2 and slot 3.
            int type = flags >> 8;
            int idx = flags & 0xff;

            // idx comes from a mask with 0xff, so it is never negative; only slots 64 to 255 are
            // rejected, and they return false without touching MetaObject.
            if (idx<0 || idx > 63)
                return false;

            if (type == 0x02) {
                MetaObject[idx].InUse = true;
                MetaObject[idx].ObjectType = type;
                // The pen parser starts at offset 0 and returns the offset just past the pen data.
                // That offset is where the brush data begins, and both write into the same slot.
                int off = DoPenObject(flags,idx, pData, DataSize, 0);
                off = DoBrushObject(flags, idx, pData, DataSize, off);
            } else if (type == 0x05) {
                MetaObject[idx].InUse = true;
                MetaObject[idx].ObjectType = type;
                DoImageObject(flags, idx, pData, DataSize, 0);
            }
            return true;
        }

        /// <summary>
        /// Returns the offset just past the image data. The layout is a 4-byte field that is
        /// skipped, then the image type. Type 1 continues with width, height, stride, pixel format
        /// and bitmap type, followed by pixel bytes. Type 2 continues with a meta type, a declared
        /// size and the body.
        /// </summary>
        internal int DoImageObject(int flags, int idx, IntPtr pData, int DataSize, int off)
        {
            int firstoff = off;


            // The leading 4 bytes are consumed but not stored.
            off += 4;

            int ImageType = ReadRecordInt(pData, off, DataSize);
            off += 4;
            MetaObject[idx].ImageType = ImageType;

            int SubDataSize = 0;
            IntPtr SubData = IntPtr.Zero;

            if (ImageType == 0x01) {
                MetaObject[idx].PixelWidth = ReadRecordInt(pData, off, DataSize);
                off += 4;
                MetaObject[idx].PixelHeight = ReadRecordInt(pData, off, DataSize);
                off += 4;

                MetaObject[idx].stride = ReadRecordInt(pData, off, DataSize);
                off += 4;
                MetaObject[idx].PixelFormat = (uint)ReadRecordInt(pData, off, DataSize);
                off += 4;
                MetaObject[idx].BitmapType = ReadRecordInt(pData, off, DataSize);
                off += 4;
                MetaObject[idx].MetaType = 0;


                // Type 1 pixel data takes everything left in the record: starting from off 0, the
                // header ends at 28, so a 100-byte record yields 72 bytes.
                SubData = IntPtrOffset(pData, off);
                SubDataSize = DataSize - off;


            } else if (ImageType == 0x02) {
                MetaObject[idx].MetaType = ReadRecordInt(pData, off, DataSize);
                off += 4;
                SubDataSize = ReadRecordInt(pData, off, DataSize);
                off += 4;
                // The declared size is clamped to what remains; for example, a declared 500 with
                // 80 bytes left becomes 80.
                if (SubDataSize > (DataSize - off))
                    SubDataSize = DataSize - off;

                SubData = IntPtrOffset(pData, off);
            }
            if (SubDataSize > 0) {
                // Meta type 2 gets a 22-byte prefix ahead of the body in the destination buffer,
                // so data is SubDataSize plus 22 bytes long.
                int hdroffset = 0;
                if (MetaObject[idx].MetaType == 0x02)
                    hdroffset = 22;


                MetaObject[idx].data = new byte[hdroffset+SubDataSize];

                if (MetaObject[idx].MetaType == 0x02) {
                    // The first 22 bytes at SubData fill the prefix. The body is then read from
                    // firstoff + 40, which is 24 bytes past SubData, and written from index 22.
                    // Both copies are clamped to the record, so any shortfall stays zero-filled.
                    int hdrlen = Math.Min(hdroffset, DataSize - off);
                    if (hdrlen > 0)
                        Marshal.Copy(SubData, MetaObject[idx].data, 0, hdrlen);
                    int bodylen = Math.Min(SubDataSize, DataSize - (firstoff + 16 + 24));
                    SubData = IntPtrOffset(pData, firstoff + 16+24);
                    if (bodylen > 0)
                        Marshal.Copy(SubData, MetaObject[idx].data, 22, bodylen);
                } else
                    Marshal.Copy(SubData, MetaObject[idx].data, 0, SubDataSize);
            }
            // off advances by the full SubDataSize even when the meta type 2 copies above were
            // shortened.
            off += SubDataSize;
            return off;
        }


        /// <summary>
        /// Skips 8 bytes, then reads the optional-data flags, unit and width. Each optional field
        /// present in the flags is consumed in bit order 0 to 12, so the order of these blocks
        /// decides which bytes each field gets.
        /// </summary>
        internal int DoPenObject(int flags, int idx, IntPtr pData, int DataSize, int off)
        {
            off += 8;
            uint PenDataFlags = (uint)ReadRecordInt(pData, off, DataSize);
            off += 4;
            float PenWidth;
            MetaObject[idx].PenUnit = ReadRecordInt(pData, off, DataSize);
            off += 4;
            PenWidth = ReadRecordFloat(pData, off, DataSize);
            MetaObject[idx].PenWidth = PenWidth;
            off += 4;

            int count;
            // Bit 0 marks a 24-byte block that is skipped, not stored.
            if (True(PenDataFlags & (1 << 0))) {
                off += 24;
            }
            if (True(PenDataFlags & (1 << 1))) {
                MetaObject[idx].StartCap = ReadRecordInt(pData, off, DataSize);
                off += 4;
            }
            if (True(PenDataFlags & (1 << 2))) {
                MetaObject[idx].EndCap = ReadRecordInt(pData, off, DataSize);
                off += 4;
            }
            if (True(PenDataFlags & (1 << 3))) {
                MetaObject[idx].LineJoin = ReadRecordInt(pData, off, DataSize);
                off += 4;
            }
            if (True(PenDataFlags & (1 << 4))) {
                MetaObject[idx].MiterLimit = ReadRecordFloat(pData, off, DataSize);
                off += 4;
            }
            if (True(PenDataFlags & (1 << 5))) {
                MetaObject[idx].LineStyle = ReadRecordInt(pData, off, DataSize);
                off += 4;
            }
            if (True(PenDataFlags & (1 << 6))) {
                MetaObject[idx].DashedLineCapType = ReadRecordInt(pData, off, DataSize);
                off += 4;
            }
            if (True(PenDataFlags & (1 << 7))) {
                MetaObject[idx].DashedLineOffset = ReadRecordInt(pData, off, DataSize);
                off += 4;
            }
            if (True(PenDataFlags & (1 << 8))) {
                // Bits 8 and 10 carry a count of 4-byte items that are skipped; a count of 3
                // advances off by 4 + 12.
                count = ReadRecordInt(pData, off, DataSize);
                off += 4;
                // On a bad count, SkipRecordItems returns DataSize, so every later read in this
                // record yields 0.
                off = SkipRecordItems(off, count, 4, DataSize);
            }
            if (True(PenDataFlags & (1 << 9))) {
                MetaObject[idx].PenAlignment = ReadRecordInt(pData, off, DataSize);
                off += 4;
            }
            if (True(PenDataFlags & (1 << 10))) {
                count = ReadRecordInt(pData, off, DataSize);
                off += 4;
                off = SkipRecordItems(off, count, 4, DataSize);
            }
            // Custom start and end caps lead with their size in bytes.
            if (True(PenDataFlags & (1 << 11))) {
                count = ReadRecordInt(pData, off, DataSize);
                off += 4;
                off = SkipRecordItems(off, count, 1, DataSize);
            }
            if (True(PenDataFlags & (1 << 12))) {
                count = ReadRecordInt(pData, off, DataSize);
                off += 4;
                off = SkipRecordItems(off, count, 1, DataSize);
            }

            return off;
        }

        internal int DoBrushObject(int flags, int idx, IntPtr pData, int DataSize, int off)
        {
            off += 4;    // brush version
            int BrushType = ReadRecordInt(pData, off, DataSize);

            off+=4;
            MetaObject[idx].BrushType = BrushType;
            // Types 0, 1 and 2 read further fields. Any other type stores only BrushType and
            // consumes 8 bytes.
            if (BrushType == 0) {
                MetaObject[idx].BrushColor = (uint)ReadRecordInt(pData, off, DataSize);
                off+=4;
            } else if (BrushType == 1) {
                MetaObject[idx].HatchStyle = ReadRecordInt(pData, off, DataSize);
                off += 4;
                MetaObject[idx].ForeColor = (uint)ReadRecordInt(pData, off, DataSize);
                off += 4;   // COlorRef
                MetaObject[idx].BackColor = (uint)ReadRecordInt(pData, off, DataSize);
                off += 4;   // COlorRef
            } else if (BrushType == 2)  {
                int TextureDataFlags = ReadRecordInt(pData, off, DataSize);
                off += 4;
                int TextureDataWrapMode = ReadRecordInt(pData, off, DataSize);
                off+=4;
                // The image, after the optional transform, is parsed into the same slot, so one
                // MetaObject entry can carry both brush and image fields.
                if (True(TextureDataFlags & (1 << 1))) {
                    // Bit 1 of the texture flags marks a 24-byte block ahead of the image, and
                    // that block is skipped.
                    off += 24;
                }
                // The returned offset becomes the brush's end offset, so the brush's length
                // includes the nested image.
                off=DoImageObject(flags, idx, pData, DataSize, off);
            }

            return off;
        
        }



        /// <summary>
        /// Starts buffering a field's content. It clears the field buffer and records the state
        /// depth, then writes "q". It resets window and viewport to origin 0 with screen-resolution
        /// extents. It then writes two "cm" operators and a second "q", so drawing that follows
        /// lands in field coordinates.
        /// </summary>
        private bool BeginFieldStream(int FieldNo)
        {
            ClsPdfOut p = pPdf;
            p.StreamType = 3;

            p.pField = null;
            p.FieldLen = 0;
            p.FieldMaxLen = 0;

            // WriteFieldStream pops back to this depth, closing the two states pushed here plus
            // any that drawing left open.
            FieldBeginStateCount = p.StateCount;

            // save graphic state for whole field
            WritePdfText(p, "q ", false);
            PushState();

            WinOrgY = VpOrgY = 0;
            WinOrgX = VpOrgX = 0;
            WinExtX = VpExtX = ScrResX;
            WinExtY = VpExtY = ScrResY;

            float psx, psy, psrx, psry, scalex, scaley;
            string str;

            psx = -PdfField[FieldNo].x;
            psy = PdfField[FieldNo].height + PdfField[FieldNo].OrigY;

            // The first cm maps screen pixels to points and moves the origin. At 96 dpi the scale
            // is 0.75, the x shift is -x, and the y shift is height + OrigY.
            scalex = 72.0f / ScrResX;
            scaley = 72.0f / ScrResY;

            str = String.Format("{0} 0 0 {1} {2} {3} cm ", FloatToStr(scalex), FloatToStr(scaley),
                FloatToStr(psx), FloatToStr(psy));
            WritePdfText(p, str, true);

            // The second cm scales logical units to screen pixels; for example, a logical
            // resolution of 1200 at 96 dpi gives 0.08.
            psrx = (float)ScrResX / MetaLogResX;
            psry = (float)ScrResY / MetaLogResY;

            str = String.Format("{0} 0 0 {1} {2} {3} cm ", FloatToStr(psrx), FloatToStr(psry), 0, 0);

            WritePdfText(p, str, true);
            WritePdfText(p, "q ", false);
            PushState();
            return true;
        }

        /// <summary>
        /// Turns the buffered field content into a Form XObject. The object is optionally deflated
        /// and encrypted, then written with its stream.
        /// </summary>
        private bool WriteFieldStream(int FieldNo)
        {
            ClsPdfOut p = pPdf;
            int obj, Start;
            int id = p.indents;
            bool compress = PropCompressText;

            // An empty field writes no object and is removed from the TotalPdfFields count.
            if (p.FieldLen == 0) {
                TotalPdfFields -= 1;
                return true;
            }
            // Emits one "Q" per state opened since BeginFieldStream so the stream's q/Q pairs
            // balance.
            while (p.StateCount > FieldBeginStateCount) {
                WritePdfText(p, "Q", true);
                PopState();
            }
            p.StreamType = 0;
            p.indents = 0;
            obj = PdfField[FieldNo].obj = BeginPdfObject();
            string str;
            // The BBox spans 0,0 to the field's width and height, and the resources point at the
            // shared ObjResource object.
            str = string.Format("<</Type/XObject /Subtype/Form /BBox [{0} {1} {2} {3}] /Resources {4} 0 R ", 0, 0, PdfField[FieldNo].width, PdfField[FieldNo].height, ObjResource);
            WritePdfText(p, str, false);
            str = "";
            int tmplen;
            char[] tmpb;

            if (compress) {
                tmplen = 0;
                // If Deflate returns no bytes, the buffer is left as is and the uncompressed
                // Length form below is used.
                tmpb = Deflate(p.pField, p.FieldLen, out tmplen, false);
                if (tmplen > 0) {
                    p.pField = tmpb;
                    p.FieldLen = tmplen;
                    str = string.Format("/Filter /FlateDecode /Length {0}>>", enc.AesLen(p.FieldLen));
                } else
                    compress = false;
            }

            if (!compress)
                str = String.Format("/Length {0}>>", enc.AesLen(p.FieldLen));
            WritePdfText(p, str, true);
            WritePdfTextCrLf(p, "stream", true);
            // reset CR was written
            ResetUintFlag(ref p.flags, 1);
            p.indents += 2;
            if (encrypt && p.FieldLen > 0) {
                if (DoAes)
                    p.pField = ReAlloc(p.pField, p.FieldLen + 32 + 1);
                enc.EncryptString(p.pField, ref p.FieldLen, obj, 0);
            }

            FlushPdfField(p);

            p.indents -= 2;
            // Indentation is set to zero so "endstream" starts at the line start, then restored
            // for what follows.
            Start = p.indents;
            p.indents = 0;
            WritePdfText(p, "\r\nendstream", true);
            p.indents = Start;

            EndPdfObject();
            // Restores the indentation saved on entry, which was changed to 0 for the object
            // dictionary.
            p.indents = id;

            return true;
        }

        internal float ReadFloat(IntPtr ptr)
        {
            return ((StrValF)Marshal.PtrToStructure(ptr, typeof(StrValF))).val;
        }

        /// <summary>
        /// Returns 0 unless 4 whole bytes lie inside the record; with DataSize 10, off 6 is read
        /// but off 7 returns 0.
        /// </summary>
        private int ReadRecordInt(IntPtr pData, int off, int DataSize)
        {
            if (off < 0 || off > DataSize - 4)
                return 0;
            return Marshal.ReadInt32(IntPtrOffset(pData, off));
        }

        private float ReadRecordFloat(IntPtr pData, int off, int DataSize)
        {
            if (off < 0 || off > DataSize - 4)
                return 0;
            return ReadFloat(IntPtrOffset(pData, off));
        }

        /// <summary>
        /// Returns DataSize when count is negative, off is past the end, or the items do not fit.
        /// Dividing instead of multiplying keeps count * size from overflowing. For example, with
        /// off 20, DataSize 40 and size 4, count 3 gives 32 and count 6 gives 40.
        /// </summary>
        private int SkipRecordItems(int off, int count, int size, int DataSize)
        {
            if (count < 0 || off > DataSize || count > (DataSize - off) / size)
                return DataSize;
            return off + count * size;
        }

        /// <summary>
        /// Pointer arithmetic is done in the native pointer width so 64-bit addresses are not
        /// truncated.
        /// </summary>
        internal IntPtr IntPtrOffset(IntPtr ptr, int offset)
        {
            if (IntPtr.Size == 8)
                return (IntPtr)((long)ptr + offset);
            return (IntPtr)((int)ptr + offset);
        }

        /// <summary>
        /// Outside path writing, opens a graphics state. It then always writes the world transform.
        /// Outside path writing, it also writes the meta DC's clip region as a clip and any pending
        /// GDI path as path operators.
        /// </summary>
        internal bool PreProcess(bool UsableInPath)
        {
            ClsPdfOut p = pPdf;

            if (!WritingPath) {
                WritePdfText(p, "q ", false);
                PushState();
            }

            WriteWorldTransform();

            if (!WritingPath) {
                POINT pt = new POINT();


                IntPtr cliprgn;
                cliprgn = Win32.CreateRectRgn(0,0,1,1);
                // GetClipRgn returns 1 only when the DC has a clip region; otherwise no clip is
                // written.
                if (Win32.GetClipRgn(hMetaDC, cliprgn) == 1) {
                    int dlen;
                    dlen = Win32.GetRegionData(cliprgn, 0, IntPtr.Zero);
                    if (dlen > 0) {
                        string s;
                        // In the region data, the rectangle count sits at byte 8 of the 32-byte
                        // header.
                        int off=8;
                        IntPtr ptr;
                        IntPtr pStdRgn;
                        pStdRgn = Marshal.AllocCoTaskMem(dlen);
                        if (Win32.GetRegionData(cliprgn, dlen, pStdRgn) > 0) {
                            ptr = IntPtrOffset(pStdRgn, off);
                            int CRgnCount = Marshal.ReadInt32(ptr);


                            // Region rectangles are in device units. Since the world transform has
                            // just been written, the inverse of CurXm maps them back so the clip
                            // lands in place. A matrix that cannot be inverted writes no clip.
                            System.Drawing.Drawing2D.Matrix xm = new System.Drawing.Drawing2D.Matrix(CurXm.eM11, CurXm.eM12, CurXm.eM21, CurXm.eM22, CurXm.eDx, CurXm.eDy);
                            if (xm.IsInvertible) {
                                xm.Invert();

                                // Several rectangles are written as separate subpaths in a single
                                // clip. The other branch, taken for a count of 0 or 1, uses the
                                // header's bounding rectangle at byte 16.
                                if (CRgnCount > 1) {
                                    int i, idx;
                                    idx = 4 * 8;
                                    for (i = 0; i < CRgnCount; i++) {
                                        ptr = IntPtrOffset(pStdRgn, idx);
                                        StrRectangle r = (StrRectangle)Marshal.PtrToStructure(ptr, typeof(StrRectangle));
                                        s = "";
                                        pt.x = r.BoundsLeft; pt.y = r.BoundsTop;
                                        ApplyMatrix(xm, ref pt);
                                        // y is negated to flip GDI's downward y axis.
                                        s += string.Format("{0} {1} m ", pt.x, -pt.y);
                                        pt.x = r.BoundsRight; pt.y = r.BoundsTop;
                                        ApplyMatrix(xm, ref pt);
                                        s += string.Format("{0} {1} l ", pt.x, -pt.y);
                                        pt.x = r.BoundsRight; pt.y = r.BoundsBottom;
                                        ApplyMatrix(xm, ref pt);
                                        s += string.Format("{0} {1} l ", pt.x, -pt.y);
                                        pt.x = r.BoundsLeft; pt.y = r.BoundsBottom;
                                        ApplyMatrix(xm, ref pt);
                                        s += string.Format("{0} {1} l ", pt.x, -pt.y);
                                        ClipSet = true;
                                        // ClipY2 keeps the transformed y of the bottom-left
                                        // corner; with several rectangles, the last one wins.
                                        ClipY2 = pt.y;
                                        pt.x = r.BoundsLeft;
                                        pt.y = r.BoundsTop;
                                        ApplyMatrix(xm, ref pt);
                                        s += string.Format("{0} {1} l ", pt.x, -pt.y);
                                        s += "h ";
                                        WritePdfText(p, s, false);
                                        idx += 16; // sizeof rect
                                    }
                                    // "W* n" sets an even-odd clip from the subpaths without
                                    // painting them.
                                    WritePdfText(p, "W* n ", true);
                                } else { 
                                    int idx = 16;
                                    ptr = IntPtrOffset(pStdRgn, idx);
                                    StrRectangle r = (StrRectangle)Marshal.PtrToStructure(ptr, typeof(StrRectangle));
                                    s = "";
                                    pt.x = r.BoundsLeft;
                                    pt.y = r.BoundsTop;
                                    ApplyMatrix(xm, ref pt);
                                    s += string.Format("{0} {1} m ", pt.x, -pt.y);
                                    pt.x = r.BoundsRight;
                                    pt.y = r.BoundsTop;
                                    ApplyMatrix(xm, ref pt);
                                    s += string.Format("{0} {1} l ", pt.x, -pt.y);
                                    pt.x = r.BoundsRight;
                                    pt.y = r.BoundsBottom;
                                    ApplyMatrix(xm, ref pt);
                                    s += string.Format("{0} {1} l ", pt.x, -pt.y);
                                    pt.x = r.BoundsLeft;
                                    pt.y = r.BoundsBottom;
                                    ApplyMatrix(xm, ref pt);
                                    s += string.Format("{0} {1} l ", pt.x, -pt.y);
                                    ClipSet = true;
                                    ClipY2 = pt.y;
                                    pt.x = r.BoundsLeft;
                                    pt.y = r.BoundsTop;
                                    ApplyMatrix(xm, ref pt);
                                    s += string.Format("{0} {1} l ", pt.x, -pt.y);
                                    WritePdfText(p, s, false);
                                    WritePdfText(p, "W* n ", true);
                                }
                            }
                            xm.Dispose();
                        }
                        Marshal.FreeCoTaskMem(pStdRgn);
                    }
                }
                Win32.DeleteObject(cliprgn);
                CropPict = false;
            }

            if (!WritingPath) {
                hMetaDC = GetMetaDC();
                // Called with null buffers, GetPath returns the number of points in the DC's
                // current path.
                int count = Win32.GetPath(hMetaDC, IntPtr.Zero, IntPtr.Zero, 0);
                if (count > 1) {
                    IntPtr pts, types;
                    int[]X;
                    int[]Y;
                    byte[]tys;
                    int i;
                    string s;

                    // Each point is two 32-bit ints, so 8 bytes are allocated per point.
                    pts = Marshal.AllocCoTaskMem((count + 1) * 8);
                    types = Marshal.AllocCoTaskMem(count + 1);

                    IntPtr tmppts, tmptypes;
                    tmppts = pts;
                    tmptypes = types;


                    Win32.GetPath(hMetaDC, pts, types, count);  // fill path buffer

                    X = new int[count + 1];
                    Y = new int[count + 1];
                    tys = new byte[count + 1];
                    for (i = 0; i < count; i++) {
                        X[i] = Marshal.ReadInt32(tmppts);
                        tmppts = IntPtrOffset(tmppts, 4);
                        Y[i] = Marshal.ReadInt32(tmppts);
                        tmppts = IntPtrOffset(tmppts, 4);
                        tys[i] = Marshal.ReadByte(tmptypes);
                        tmptypes = IntPtrOffset(tmptypes, 1);
                    }
                    // When PathFlag is set, "n " first ends any path already under construction.
                    if (PathFlag != 0)
                        WritePdfText(p, "n ", true);

                    for (i = 0; i < count; i++) {
                        s = "";
                        if (tys[i] == PT_MOVETO)
                            s += string.Format("{0} {1} m ", X[i], -Y[i]);
                        else if (True(tys[i] & PT_LINETO))
                            s += string.Format("{0} {1} l ", X[i], -Y[i]);
                        else if ((tys[i] & PT_BEZIERTO) != 0 && i + 2 < count) {
                            s += string.Format("{0} {1} {2} {3} {4} {5} c ",
                                X[i], -Y[i], X[i + 1], -Y[i + 1], X[i + 2], -Y[i + 2]);
                            i += 2;
                        }

                        // After a Bezier, i points at the triple's last point, so the close flag
                        // is taken from that point.
                        if (True(tys[i] & PT_CLOSEFIGURE))
                            s += "h ";
                        if (s.Length > 0)
                            WritePdfText(p, s, i + 1 >= count);
                    }
                    Marshal.FreeCoTaskMem(pts);
                    Marshal.FreeCoTaskMem(types);
                }
            }
            return true;
        }

        /// <summary>
        /// Applies an affine matrix whose elements are m11, m12, m21, m22, dx, dy, and truncates
        /// the result to ints. For example, with elements 1,0,0,1,10,5, the point (3,4) becomes
        /// (13,9).
        /// </summary>
        internal bool ApplyMatrix(System.Drawing.Drawing2D.Matrix xm, ref POINT pt)
        {
            float[] e = xm.Elements;
            int nx, ny;
            nx = (int)(e[0] * pt.x + e[2] * pt.y + e[4]);
            ny = (int)(e[1] * pt.x + e[3] * pt.y + e[5]);
            pt.x = nx;
            pt.y = ny;
            return true;
        }

        /// <summary>
        /// Closes the state PreProcess opened. WritingPath must have the same value at both calls
        /// or the q/Q pairs no longer balance.
        /// </summary>
        internal bool PostProcess()
        {
            ClsPdfOut p=pPdf;
            if (!WritingPath) {
                WritePdfText(p, "Q", true);
                PopState();
            }
            return true;
        }
    }
}
