using System;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using CalvoTia.PD;
using Xunit;

namespace CalvoTia.PD.Tests
{
	public class SlipTests
	{
		[Fact]
		public void ClipPointsFollowARotatedTransform()
		{
			Pdn pdn = new Pdn();
			COp.OP_POINT pt = new COp.OP_POINT { x = 3, y = 4 };
			pdn.ApplyMatrix(new Matrix(0, 1, -1, 0, 10, 20), ref pt);
			Assert.Equal(6, pt.x);
			Assert.Equal(23, pt.y);
		}

		[Fact]
		public void ObjectIdsAboveFifteenKeepTheirOwnSlot()
		{
			Pdn pdn = new Pdn();
			pdn.MetaObject = new pc.StrMetaObject[64];
			IntPtr p1 = JoinTests.Record(0, 0, 0, 0, 0, 0, 0, 0x111111);
			IntPtr p17 = JoinTests.Record(0, 0, 0, 0, 0, 0, 0, 0x171717);
			pdn.DoObject(0x0200 | 1, 32, p1);
			pdn.DoObject(0x0200 | 17, 32, p17);
			Marshal.FreeHGlobal(p1);
			Marshal.FreeHGlobal(p17);
			Assert.Equal(0x111111u, pdn.MetaObject[1].BrushColor);
			Assert.Equal(0x171717u, pdn.MetaObject[17].BrushColor);
			Assert.False(pdn.DoObject(0x0200 | 64, 32, IntPtr.Zero));
		}
	}
}
