/*
 * Tests that lay object records out as ints in unmanaged memory, pass them to Pdn.DoObject with a
 * kind and a slot number, and read back the MetaObject slot the record filled. Each such test
 * first gives Pdn a 64-entry table, and one test maps a point with ApplyMatrix.
 */
using System;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using CalvoTia.PD;
using Xunit;

namespace CalvoTia.PD.Tests
{
	public class ObjectTests
	{
		/// <summary>
		/// Each int takes four bytes, and four spare bytes are left unset at the end; the caller
		/// frees the block once DoObject has returned.
		/// </summary>
		internal static IntPtr Record(params int[] values)
		{
			IntPtr p = Marshal.AllocHGlobal(values.Length * 4 + 4);
			Marshal.Copy(values, 0, p, values.Length);
			return p;
		}

		[Fact]
		public void PenObjectIsFollowedByItsBrush()
		{
			Pdn pdn = new Pdn();
			pdn.MetaObject = new pc.StrMetaObject[64];
			// pen: version, type, flags (bit 3: line join), unit, width, join; brush: version, solid, colour
			IntPtr p = Record(0, 0, 1 << 3, 2, BitConverter.ToInt32(BitConverter.GetBytes(2.5f), 0), 2, 0, 0, 0x7f102030);
			Assert.True(pdn.DoObject(0x0200 | 3, 36, p));
			Marshal.FreeHGlobal(p);
			Assert.True(pdn.MetaObject[3].InUse);
			Assert.Equal(2.5f, pdn.MetaObject[3].PenWidth);
			Assert.Equal(2, pdn.MetaObject[3].LineJoin);
			Assert.Equal(0, pdn.MetaObject[3].BrushType);
			Assert.Equal(0x7f102030u, pdn.MetaObject[3].BrushColor);
		}

		[Fact]
		public void ClipPointsFollowARotatedTransform()
		{
			Pdn pdn = new Pdn();
			COp.POINT pt = new COp.POINT { x = 3, y = 4 };
			// Worked: x = 0*3 - 1*4 + 10 = 6 and y = 1*3 + 0*4 + 20 = 23, so the offset is applied
			// as well as the rotation.
			pdn.ApplyMatrix(new Matrix(0, 1, -1, 0, 10, 20), ref pt);
			Assert.Equal(6, pt.x);
			Assert.Equal(23, pt.y);
		}

		[Fact]
		public void ObjectIdsAboveFifteenKeepTheirOwnSlot()
		{
			Pdn pdn = new Pdn();
			pdn.MetaObject = new pc.StrMetaObject[64];
			IntPtr p1 = Record(0, 0, 0, 0, 0, 0, 0, 0x111111);
			IntPtr p17 = Record(0, 0, 0, 0, 0, 0, 0, 0x171717);
			pdn.DoObject(0x0200 | 1, 32, p1);
			pdn.DoObject(0x0200 | 17, 32, p17);
			Marshal.FreeHGlobal(p1);
			Marshal.FreeHGlobal(p17);
			Assert.Equal(0x111111u, pdn.MetaObject[1].BrushColor);
			Assert.Equal(0x171717u, pdn.MetaObject[17].BrushColor);
			// Slot 64 is one past the table, so the call returns false.
			Assert.False(pdn.DoObject(0x0200 | 64, 32, IntPtr.Zero));
		}

		[Fact]
		public void PenCapsTextureImageAndReusedSlotAreReadInPlace()
		{
			Pdn pdn = new Pdn();
			pdn.MetaObject = new pc.StrMetaObject[64];
			// slot 5 first holds a placeable metafile image: version, type 2, placeable, 24 bytes
			IntPtr p = Record(0, 2, 2, 24, 0, 0, 0, 0, 0, 0);
			pdn.DoObject(0x0500 | 5, 40, p);
			Marshal.FreeHGlobal(p);
			// then a pen with an 8-byte custom start cap, its texture brush without a transform,
			// and the brush's 1 x 1 bitmap
			p = Record(0, 0, 1 << 11, 2, 0x3f800000, 8, 0x55, 0x55, 0, 2, 0, 0, 0, 1, 1, 1, 4, 0x26200a, 0, 0x11223344);
			pdn.DoObject(0x0200 | 5, 80, p);
			Marshal.FreeHGlobal(p);
			Assert.Equal(2, pdn.MetaObject[5].BrushType);
			Assert.Equal(1, pdn.MetaObject[5].ImageType);
			// The second record reuses slot 5, and the bitmap's pixel word 0x11223344 lands in
			// data in little-endian order.
			Assert.Equal(new byte[] { 0x44, 0x33, 0x22, 0x11 }, pdn.MetaObject[5].data);
		}
	}
}
