using System;
using System.Drawing;
using System.Drawing.Imaging;
using static CalvoTia.PD.pc;

namespace CalvoTia.PD
{
	public partial class Pdn : COp
	{
		internal bool DoStretchDiBits(int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoStretchBlt(int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoAlphaBlend(int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoBitBlt(EmfPlusRecordType type, int flags, int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoMaskBlt(EmfPlusRecordType type, int flags, int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal bool DoDrawImagePoints(int flags, int DataSize, IntPtr pData) { throw new NotImplementedException(); }
		internal int WritePictObject(int idx) { throw new NotImplementedException(); }
		internal bool WriteJpegImage(StrPdfJpeg jp, byte[] data) { throw new NotImplementedException(); }
		internal bool WriteAlphaImage(StrPdfAlphaPict ap, byte[] data) { throw new NotImplementedException(); }
	}
}
