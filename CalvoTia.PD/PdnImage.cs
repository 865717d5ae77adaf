using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using static CalvoTia.PD.pc;

namespace CalvoTia.PD
{
	public partial class Pdn : COp
	{
		internal bool DoStretchDiBits(int DataSize, IntPtr pData)
		{
			StrStretchDiBits sp = (StrStretchDiBits)Marshal.PtrToStructure(pData, typeof(StrStretchDiBits));
			ClsPdfPict pi;
			int idx, rop = (int)(sp.rop >> 16) & 0xff;

			if (sp.cbBmiSrc == 0)
				return PaintRop(rop, sp.xDest, sp.yDest, sp.cxDest, sp.cyDest);
			if (rop == 0xaa)	// the destination stays
				return true;
			if ((idx = FindPict()) < 0)
			{
				if ((pi = ReadDib(RecordBytes(pData, DataSize), sp.offBmiSrc - 8, sp.offBitsSrc - 8)) == null)
					return false;
				pi.alpha = null;
				// The source rectangle of a bottom-up DIB (biHeight > 0; biHeight is 8 bytes into the
				// header, which starts 8 bytes before pData + offBmiSrc) counts from the last row.
				CutPict(pi, sp.xSrc, (Marshal.ReadInt32(pData, sp.offBmiSrc) > 0) ? pi.height - sp.ySrc - sp.cySrc : sp.ySrc, sp.cxSrc, sp.cySrc);
				idx = AddPict(pi);
			}
			DrawPict(idx, RopGs(rop), sp.cxDest, 0, 0, sp.cyDest, sp.xDest, -(sp.yDest + sp.cyDest));
			return true;
		}

		internal bool DoStretchBlt(int DataSize, IntPtr pData)
		{
			return DoBlt(EmfPlusRecordType.EmfStretchBlt, DataSize, pData);
		}

		internal bool DoAlphaBlend(int DataSize, IntPtr pData)
		{
			return DoBlt(EmfPlusRecordType.EmfAlphaBlend, DataSize, pData);
		}

		internal bool DoBitBlt(EmfPlusRecordType type, int flags, int DataSize, IntPtr pData)
		{
			return DoBlt(type, DataSize, pData);
		}

		internal bool DoMaskBlt(EmfPlusRecordType type, int flags, int DataSize, IntPtr pData)
		{
			return DoBlt(type, DataSize, pData);
		}

		/// <summary>
		/// EMR_BITBLT, EMR_STRETCHBLT, EMR_MASKBLT and EMR_ALPHABLEND: the StrBitBlt fields, then at
		/// offset 92 the source size (StretchBlt, AlphaBlend) or the mask (MaskBlt: xMask, yMask,
		/// UsageMask, offBmiMask at 104, cbBmiMask at 108, offBitsMask at 112).
		/// </summary>
		private bool DoBlt(EmfPlusRecordType type, int DataSize, IntPtr pData)
		{
			StrBitBlt bp = (StrBitBlt)Marshal.PtrToStructure(pData, typeof(StrBitBlt));
			ClsPdfPict pi, mp;
			byte[] rec;
			int i, idx, cx = bp.cxDest, cy = bp.cyDest, rop = (int)(bp.rop >> 16) & 0xff, alpha = 255, draw = -1;

			if (type == EmfPlusRecordType.EmfStretchBlt || type == EmfPlusRecordType.EmfAlphaBlend)
			{
				cx = Marshal.ReadInt32(pData, 92);
				cy = Marshal.ReadInt32(pData, 96);
			}
			if (type == EmfPlusRecordType.EmfAlphaBlend)
			{
				// BLENDFUNCTION: operation, flags, SourceConstantAlpha, AlphaFormat
				alpha = rop;
				rop = 0xcc;
			}
			else if (type == EmfPlusRecordType.EmfMaskBlt && Marshal.ReadInt32(pData, 108) > 0)
			{
				// MAKEROP4 keeps the background operation in the high byte. Where one of the two
				// operations keeps the destination, the mask bits that draw (1 for the foreground, 0
				// for the background) become the picture's alpha.
				i = (int)(bp.rop >> 24);
				if (i == 0xaa)
					draw = 1;
				else if (rop == 0xaa)
				{
					draw = 0;
					rop = i;
				}
			}
			if (bp.cbBmiSrc == 0)
				return PaintRop(rop, bp.xDest, bp.yDest, bp.cxDest, bp.cyDest);
			if (rop == 0xaa)
				return true;
			if ((idx = FindPict()) < 0)
			{
				rec = RecordBytes(pData, DataSize);
				if ((pi = ReadDib(rec, bp.offBmiSrc - 8, bp.offBitsSrc - 8)) == null)
					return false;
				// only AlphaBlend with AC_SRC_ALPHA uses the fourth byte, premultiplied
				if (type == EmfPlusRecordType.EmfAlphaBlend && (bp.rop >> 24) == 1)
					Unpremultiply(pi);
				else
					pi.alpha = null;
				CutPict(pi, bp.xSrc, bp.ySrc, cx, cy);
				if (draw >= 0 && (mp = ReadDib(rec, Marshal.ReadInt32(pData, 104) - 8, Marshal.ReadInt32(pData, 112) - 8)) != null && mp.palette != null)
				{
					CutPict(mp, Marshal.ReadInt32(pData, 92), Marshal.ReadInt32(pData, 96), cx, cy);
					if (mp.width == pi.width && mp.height == pi.height)
					{
						pi.alpha = new byte[mp.data.Length];
						for (i = 0; i < mp.data.Length; i++)
							pi.alpha[i] = (byte)(((mp.data[i] != 0) == (draw == 1)) ? 255 : 0);
					}
				}
				idx = AddPict(pi);
			}
			DrawPict(idx, AlphaGs(alpha) + RopGs(rop), bp.cxDest, 0, 0, bp.cyDest, bp.xDest, -(bp.yDest + bp.cyDest));
			return true;
		}

		/// <summary>
		/// EMF+ DrawImagePoints: image attributes id, source unit, source rectangle (4 floats), count
		/// (3), then the destination's upper-left, upper-right and lower-left points, as floats or,
		/// with flag 0x4000, as shorts. The low byte of flags is the image object's id.
		/// </summary>
		internal bool DoDrawImagePoints(int flags, int DataSize, IntPtr pData)
		{
			StrMetaObject mo = MetaObject[flags & 0xff];
			ClsPdfPict pi;
			float[] v = new float[10];
			int i, idx;

			if (True(flags & 0x0800) || mo.data == null)	// relative points are not handled
				return false;
			for (i = 0; i < 4; i++)
				v[i] = ReadFloat(IntPtrOffset(pData, 8 + 4 * i));
			for (i = 0; i < 6; i++)
				v[4 + i] = True(flags & 0x4000) ? Marshal.ReadInt16(pData, 28 + 2 * i) : ReadFloat(IntPtrOffset(pData, 28 + 4 * i));
			if ((idx = FindPict()) < 0)
			{
				if ((pi = ReadMetaImage(mo)) == null)
					return false;
				if (mo.ImageType == 1)
					CutPict(pi, (int)Math.Round(v[0]), (int)Math.Round(v[1]), (int)Math.Round(v[2]), (int)Math.Round(v[3]));
				idx = AddPict(pi);
			}
			// The unit square's top edge goes from the first point to the second, its left edge down
			// to the third.
			DrawPict(idx, "", v[6] - v[4], v[5] - v[7], v[4] - v[8], v[9] - v[5], v[8], -v[9]);
			return true;
		}

		internal int WritePictObject(int idx)
		{
			ClsPdfPict pi = pict[idx];

			return WriteImageStream(pi, false, (pi.alpha != null) ? WriteImageStream(pi, true, -1) : -1);
		}

		internal bool WriteJpegImage(StrPdfJpeg jp, byte[] data)
		{
			ClsPdfPict pi;
			int idx;

			if ((idx = FindPict()) < 0)
			{
				if ((pi = ReadImageFile(data, 0)) == null)
					return false;
				idx = AddPict(pi);
			}
			DrawPict(idx, "", jp.width, 0, 0, jp.height, jp.x, -(jp.y + jp.height));
			return true;
		}

		internal bool WriteAlphaImage(StrPdfAlphaPict ap, byte[] data)
		{
			ClsPdfPict pi;
			int idx;

			if ((idx = FindPict()) < 0)
			{
				if ((pi = ReadDib(data, 0, -1)) == null)
					return false;
				idx = AddPict(pi);
			}
			DrawPict(idx, "", ap.width, 0, 0, ap.height, ap.x, -(ap.y + ap.height));
			return true;
		}

		/// <summary>
		/// The records of a picture after its 'PI' comment are numbered by SubPictId, so a picture
		/// drawn again under the same id finds its pieces already in the table. Id 0 is no id (what
		/// PdcNewTEDoc leaves in the table).
		/// </summary>
		private int FindPict()
		{
			int i;

			SubPictId++;
			for (i = 0; i < TotalPicts && TerPictId > 0; i++)
				if (pict[i].TerPict == TerPictId && pict[i].SubPict == SubPictId)
					return i;
			return -1;
		}

		/// <summary>
		/// Enters a picture read from a record under the current picture id. With RoundImageData its
		/// colour values are rounded to a step that PictQuality sets (5 keeps them, 3 rounds to 4, 1
		/// to 16), so that Flate finds longer runs; the transparent colour of 'PI' becomes a colour
		/// key; indexed pixels are packed at their DIB's bits; the soft mask goes when every pixel is
		/// opaque or the output is PDF/A-1, which has no transparency.
		/// </summary>
		private int AddPict(ClsPdfPict pi)
		{
			int i, rb, w = pi.width, step = (PropRoundImageData) ? 1 << (5 - Math.Max(1, Math.Min(5, PropPictQuality))) : 1;
			uint c = (uint)PictXparentColor;
			byte[] d;

			if (pi.comps == 0 && pi.palette == null)
			{
				for (i = 0; i < pi.data.Length; i++)
					pi.data[i] = RoundColor(pi.data[i], step);
				if (PictXparent)
				{
					pi.key = new int[6];
					for (i = 0; i < 3; i++)
						pi.key[2 * i] = pi.key[2 * i + 1] = RoundColor((int)(c >> (8 * i)) & 0xff, step);
				}
				pi.bits = 8;
			}
			else if (pi.comps == 0)
			{
				for (i = 0; PictXparent && pi.key == null && i < pi.palette.Length / 3; i++)
					if (pi.palette[3 * i] == (c & 0xff) && pi.palette[3 * i + 1] == ((c >> 8) & 0xff) && pi.palette[3 * i + 2] == ((c >> 16) & 0xff))
						pi.key = new int[] { i, i };
				if (pi.bits < 8)
				{
					// rows start on a byte
					rb = (w * pi.bits + 7) / 8;
					d = new byte[rb * pi.height];
					for (i = 0; i < pi.data.Length; i++)
						d[i / w * rb + i % w * pi.bits / 8] |= (byte)(pi.data[i] << (8 - pi.bits - i % w * pi.bits % 8));
					pi.data = d;
				}
			}
			for (i = 0; pi.alpha != null && i < pi.alpha.Length && pi.alpha[i] == 255; i++)
				;
			if (pi.alpha != null && (i == pi.alpha.Length || (PdfA1b && !PdfA2b)))
				pi.alpha = null;
			pi.TerPict = TerPictId;
			pi.SubPict = SubPictId;
			if (TotalPicts + 1 > MaxPicts)
			{
				MaxPicts = TotalPicts + 10;
				pict = ReAlloc(pict, MaxPicts + 1);
			}
			pict[TotalPicts] = pi;
			return TotalPicts++;
		}

		private static byte RoundColor(int v, int step)
		{
			return (byte)Math.Min(255, (v + step / 2) / step * step);
		}

		private void DrawPict(int idx, string gs, float a, float b, float c, float d, float e, float f)
		{
			WritePdfText(pPdf, String.Format("q {0}{1} {2} {3} {4} {5} {6} cm /img{7} Do Q", gs, FloatToStr(a), FloatToStr(b),
				FloatToStr(c), FloatToStr(d), FloatToStr(e), FloatToStr(f), idx), true);
		}

		/// <summary>
		/// A constant alpha below 255 as the /ALPHA&lt;n&gt; graphics state that PdcEndDoc writes for
		/// each AlphaUsed level; none in PDF/A-1.
		/// </summary>
		private string AlphaGs(int alpha)
		{
			if (alpha >= 255 || (PdfA1b && !PdfA2b))
				return "";
			AlphaUsed[alpha] = true;
			return "/ALPHA" + alpha + " gs ";
		}

		// The raster operations that combine with the destination, as the blend modes of PdcEndDoc's
		// graphics states: SRCAND, SRCPAINT, SRCINVERT.
		private static string RopGs(int rop)
		{
			if (rop == 0x88)
				return "/SRCAND gs ";
			if (rop == 0xee)
				return "/SRCPAINT gs ";
			if (rop == 0x66)
				return "/SSDIFF gs ";
			return "";
		}

		/// <summary>
		/// A blit without a source bitmap: BLACKNESS, WHITENESS, DSTINVERT (white in Difference),
		/// PATCOPY and PATINVERT (the DC's solid brush, in Exclusion for PATINVERT). Other operations
		/// and brushes leave the destination.
		/// </summary>
		private bool PaintRop(int rop, int x, int y, int cx, int cy)
		{
			int[] lb = new int[4];
			uint color = WHITE;
			string gs = "";

			if (rop == 0x00)
				color = 0;
			else if (rop == 0x55)
				gs = "/SSDIFF gs ";
			else if (rop == 0xf0 || rop == 0x5a)
			{
				// OBJ_BRUSH; LOGBRUSH: style (BS_SOLID 0), colour, hatch
				if (Win32.GetObject(Win32.GetCurrentObject(GetMetaDC(), 2), 8 + IntPtr.Size, lb) == 0 || lb[0] != 0)
					return true;
				color = (uint)lb[1];
				if (rop == 0x5a)
					gs = "/PATINVERT gs ";
			}
			else if (rop != 0xff)
				return true;
			WriteColor(color, false);
			WritePdfText(pPdf, String.Format("{0}{1} {2} {3} {4} re f", gs, x, -y, cx, -cy), true);
			return true;
		}

		private static byte[] RecordBytes(IntPtr pData, int DataSize)
		{
			byte[] d = new byte[DataSize];

			Marshal.Copy(pData, d, 0, DataSize);
			return d;
		}

		/// <summary>
		/// A DIB, header at hoff and pixels at boff (or just after the colour table when boff &lt; 0),
		/// as an unpacked picture (see ReadPixels). Null for what is not handled (RLE, JPEG, PNG,
		/// other depths) or does not fit in d.
		/// </summary>
		private ClsPdfPict ReadDib(byte[] d, int hoff, int boff)
		{
			ClsPdfPict pi = new ClsPdfPict();
			int i, n, hs = BitConverter.ToInt32(d, hoff), bpp = BitConverter.ToUInt16(d, hoff + 14), comp = BitConverter.ToInt32(d, hoff + 16), po = hoff + hs;
			uint rm = 0xff0000, gm = 0xff00, bm = 0xff;

			pi.width = BitConverter.ToInt32(d, hoff + 4);
			pi.height = Math.Abs(BitConverter.ToInt32(d, hoff + 8));
			if (comp == 3)
			{
				// BI_BITFIELDS: the masks end a header longer than 40 bytes, or follow a 40-byte one
				i = (hs > 40) ? hoff + 40 : po;
				rm = BitConverter.ToUInt32(d, i);
				gm = BitConverter.ToUInt32(d, i + 4);
				bm = BitConverter.ToUInt32(d, i + 8);
				if (hs == 40)
					po += 12;
			}
			else if (bpp == 16)
			{
				rm = 0x7c00;
				gm = 0x3e0;
				bm = 0x1f;
			}
			n = BitConverter.ToInt32(d, hoff + 32);	// biClrUsed
			if (bpp <= 8 && n == 0)
				n = 1 << bpp;
			if (boff < 0)
				boff = po + 4 * n;
			if ((comp != 0 && comp != 3) || (bpp != 1 && bpp != 4 && bpp != 8 && bpp != 16 && bpp != 24 && bpp != 32)
				|| boff + (pi.width * bpp + 31) / 32 * 4 * pi.height > d.Length)
				return null;
			if (bpp <= 8)
			{
				pi.palette = new byte[3 * n];
				for (i = 0; i < n; i++)
				{
					// RGBQUAD: blue, green, red, reserved
					pi.palette[3 * i] = d[po + 4 * i + 2];
					pi.palette[3 * i + 1] = d[po + 4 * i + 1];
					pi.palette[3 * i + 2] = d[po + 4 * i];
				}
			}
			ReadPixels(pi, d, boff, (pi.width * bpp + 31) / 32 * 4, BitConverter.ToInt32(d, hoff + 8) > 0, bpp, rm, gm, bm);
			return pi;
		}

		/// <summary>
		/// The image of an EMF+ image object: bitmap pixels read directly (top row first, the palette
		/// of an indexed format first: flags, count, ARGB entries), a compressed bitmap or a metafile
		/// through ReadImageFile. Null for the extended formats (48, 64 bpp, 16 bpp grey).
		/// </summary>
		private ClsPdfPict ReadMetaImage(StrMetaObject mo)
		{
			ClsPdfPict pi = new ClsPdfPict();
			int i, n, off = 0, bpp = (int)(mo.PixelFormat >> 8) & 0xff;
			uint rm = 0xff0000, gm = 0xff00, bm = 0xff;

			if (mo.ImageType != 1 || mo.BitmapType != 0)
				return ReadImageFile(mo.data, 0);
			pi.width = mo.PixelWidth;
			pi.height = mo.PixelHeight;
			if (True(mo.PixelFormat & 0x10000))	// PixelFormatIndexed
			{
				n = BitConverter.ToInt32(mo.data, 4);
				pi.palette = new byte[3 * n];
				for (i = 0; i < n; i++)
				{
					pi.palette[3 * i] = mo.data[8 + 4 * i + 2];
					pi.palette[3 * i + 1] = mo.data[8 + 4 * i + 1];
					pi.palette[3 * i + 2] = mo.data[8 + 4 * i];
				}
				off = 8 + 4 * n;
			}
			else if (bpp == 16 && (mo.PixelFormat & 0xff) == 6)	// RGB565
			{
				rm = 0xf800;
				gm = 0x7e0;
				bm = 0x1f;
			}
			else if (bpp == 16)
			{
				rm = 0x7c00;
				gm = 0x3e0;
				bm = 0x1f;
			}
			if (True(mo.PixelFormat & 0x100000) || (bpp != 1 && bpp != 4 && bpp != 8 && bpp != 16 && bpp != 24 && bpp != 32)
				|| off + mo.stride * pi.height > mo.data.Length)
				return null;
			ReadPixels(pi, mo.data, off, mo.stride, false, bpp, rm, gm, bm);
			if (False(mo.PixelFormat & 0x40000))	// no PixelFormatAlpha
				pi.alpha = null;
			else if (True(mo.PixelFormat & 0x80000))	// PixelFormatPAlpha
				Unpremultiply(pi);
			return pi;
		}

		/// <summary>
		/// w x h pixels of bpp bits, rows stride bytes apart from off (the last row first when
		/// BottomUp), into pi.data top row first: a palette index a pixel when pi has a palette, else
		/// red, green, blue from the masks. The fourth byte of 32 bpp pixels goes into pi.alpha.
		/// </summary>
		private static void ReadPixels(ClsPdfPict pi, byte[] d, int off, int stride, bool BottomUp, int bpp, uint rm, uint gm, uint bm)
		{
			int x, y, k, i, w = pi.width, h = pi.height;
			uint v;

			pi.bits = bpp;
			pi.data = new byte[w * h * ((pi.palette != null) ? 1 : 3)];
			pi.alpha = (bpp == 32) ? new byte[w * h] : null;
			for (y = 0; y < h; y++)
			{
				k = off + ((BottomUp) ? h - 1 - y : y) * stride;
				for (x = 0; x < w; x++)
				{
					i = y * w + x;
					if (pi.palette != null)
					{
						pi.data[i] = (byte)((d[k + x * bpp / 8] >> (8 - bpp - x * bpp % 8)) & ((1 << bpp) - 1));
						continue;
					}
					if (bpp == 16)
						v = BitConverter.ToUInt16(d, k + 2 * x);
					else if (bpp == 24)
						v = (uint)(d[k + 3 * x] | (d[k + 3 * x + 1] << 8) | (d[k + 3 * x + 2] << 16));
					else
						v = BitConverter.ToUInt32(d, k + 4 * x);
					pi.data[3 * i] = MaskValue(v, rm);
					pi.data[3 * i + 1] = MaskValue(v, gm);
					pi.data[3 * i + 2] = MaskValue(v, bm);
					if (pi.alpha != null)
						pi.alpha[i] = (byte)(v >> 24);
				}
			}
		}

		// The field of a pixel that a colour mask selects, scaled to 0..255.
		private static byte MaskValue(uint v, uint m)
		{
			if (m == 0)
				return 0;
			for (; False(m & 1); m >>= 1)
				v >>= 1;
			return (byte)((v & m) * 255 / m);
		}

		private static void Unpremultiply(ClsPdfPict pi)
		{
			int i, a;

			for (i = 0; pi.alpha != null && i < pi.data.Length; i++)
				if ((a = pi.alpha[i / 3]) > 0)
					pi.data[i] = (byte)Math.Min(255, (pi.data[i] * 255 + a / 2) / a);
		}

		/// <summary>
		/// Keeps the w x h pixels from x, y (top row 0) when they lie inside the picture and are not
		/// all of it; a source rectangle reaching outside the bitmap leaves the whole.
		/// </summary>
		private static void CutPict(ClsPdfPict pi, int x, int y, int w, int h)
		{
			int i, n = (pi.palette != null) ? 1 : 3;
			byte[] d, a = null;

			if (pi.comps > 0 || x < 0 || y < 0 || w <= 0 || h <= 0 || x + w > pi.width || y + h > pi.height || (w == pi.width && h == pi.height))
				return;
			d = new byte[w * h * n];
			if (pi.alpha != null)
				a = new byte[w * h];
			for (i = 0; i < h; i++)
			{
				Array.Copy(pi.data, ((y + i) * pi.width + x) * n, d, i * w * n, w * n);
				if (a != null)
					Array.Copy(pi.alpha, (y + i) * pi.width + x, a, i * w, w);
			}
			pi.data = d;
			pi.alpha = a;
			pi.width = w;
			pi.height = h;
		}

		/// <summary>
		/// A picture from an image file's bytes: a JPEG kept whole for DCTDecode, any other format
		/// (PNG, a metafile, ...) drawn by GDI+ into 32 bpp pixels with alpha.
		/// </summary>
		private ClsPdfPict ReadImageFile(byte[] d, int off)
		{
			ClsPdfPict pi = new ClsPdfPict();
			Image img;
			Bitmap bmp;
			Graphics g;
			BitmapData bd;
			byte[] px;

			if (d[off] == 0xff && d[off + 1] == 0xd8)
			{
				pi.data = new byte[d.Length - off];
				Array.Copy(d, off, pi.data, 0, pi.data.Length);
				return (ReadJpegSize(pi)) ? pi : null;
			}
			img = Image.FromStream(new MemoryStream(d, off, d.Length - off));
			bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
			g = Graphics.FromImage(bmp);
			g.DrawImage(img, 0, 0, img.Width, img.Height);
			g.Dispose();
			img.Dispose();
			bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			px = new byte[bd.Stride * bmp.Height];
			Marshal.Copy(bd.Scan0, px, 0, px.Length);
			bmp.UnlockBits(bd);
			pi.width = bmp.Width;
			pi.height = bmp.Height;
			bmp.Dispose();
			ReadPixels(pi, px, 0, bd.Stride, false, 32, 0xff0000, 0xff00, 0xff);
			return pi;
		}

		// Height, width and components from a JPEG's frame header (SOF0 to SOF15 but DHT, JPG, DAC).
		private static bool ReadJpegSize(ClsPdfPict pi)
		{
			byte[] d = pi.data;
			int i = 2, m;

			while (i + 9 < d.Length && d[i] == 0xff)
			{
				m = d[i + 1];
				if (m >= 0xc0 && m <= 0xcf && m != 0xc4 && m != 0xc8 && m != 0xcc)
				{
					pi.height = (d[i + 5] << 8) | d[i + 6];
					pi.width = (d[i + 7] << 8) | d[i + 8];
					pi.comps = d[i + 9];
					pi.bits = 8;
					return true;
				}
				i += 2 + ((d[i + 2] << 8) | d[i + 3]);
			}
			return false;
		}

		/// <summary>
		/// One image XObject in the stream pattern of WriteColorProfileObject: the picture's pixels,
		/// or with SoftMask its alpha as a DeviceGray soft mask; Flate data unless DCT; the palette
		/// string and the stream encrypted with the object's key when encrypting.
		/// </summary>
		private int WriteImageStream(ClsPdfPict pi, bool SoftMask, int SMaskObj)
		{
			ClsPdfOut p = pPdf;
			byte[] data = (SoftMask) ? pi.alpha : pi.data;
			char[] c = new char[data.Length], pal;
			int i, n, obj, id = p.indents;
			bool dct = pi.comps > 0 && !SoftMask;
			string s;
			StringBuilder sb;

			for (i = 0; i < data.Length; i++)
				c[i] = (char)data[i];
			p.StreamType = 0;
			p.indents = 0;
			obj = BeginPdfObject();
			s = String.Format("/Type/XObject /Subtype/Image /Width {0} /Height {1} /BitsPerComponent {2} /ColorSpace ",
				pi.width, pi.height, (SoftMask) ? 8 : pi.bits);
			if (SoftMask || pi.comps == 1)
				s += "/DeviceGray";
			else if (pi.comps == 4)
				s += "/DeviceCMYK /Decode [1 0 1 0 1 0 1 0]";	// CMYK JPEGs are written inverted (Adobe)
			else if (pi.palette == null)
				s += "/DeviceRGB";
			else
			{
				n = pi.palette.Length;
				pal = new char[n + 33];
				for (i = 0; i < n; i++)
					pal[i] = (char)pi.palette[i];
				if (encrypt)
					enc.EncryptString(pal, ref n, obj, 0);
				sb = new StringBuilder();
				for (i = 0; i < n; i++)
					sb.Append(ToHex((byte)pal[i]));
				s += String.Format("[/Indexed /DeviceRGB {0} <{1}>]", pi.palette.Length / 3 - 1, sb);
			}
			if (!SoftMask && pi.key != null)
				s += " /Mask [" + String.Join(" ", pi.key) + "]";
			if (SMaskObj >= 0)
				s += String.Format(" /SMask {0} 0 R", SMaskObj);
			if (dct)
				s += " /Filter /DCTDecode";
			WritePdfStream(obj, s + " ", c, c.Length, !dct);
			EndPdfObject();
			p.indents = id;
			return obj;
		}
	}
}
