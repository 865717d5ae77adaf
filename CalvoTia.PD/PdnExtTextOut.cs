/*
 * Converts one EMF ExtTextOut record, ANSI or wide, into PDF text operators written to the current
 * PDF output. It reads the record header and checks the advance and string offsets against
 * DataSize. It then chooses between glyph-index output (shaped through GetCharacterPlacement or
 * Uniscribe, with glyphs registered in the glyph table) and literal single-byte strings. Next it
 * works out alignment, rotation and the vertical flip, fills any opaque or background rectangles,
 * writes the BT…ET block, and draws underline or strikeout. It reads and clears one-shot Ext*
 * fields, updates MoveToX when the DC uses the current position, and adds entries to the ele/mcid
 * tagging tables.
 */
using System;
using System.Runtime.InteropServices;

namespace CalvoTia.PD
{
	public partial class Pdn : COp
	{
		/// <summary>
		/// Every path returns true, including records it drops, so the caller always treats the
		/// record as consumed. pData points just past the 8-byte EMF type/size header, while the
		/// record's offsets count from the record start.
		/// </summary>
		internal unsafe bool DoExtTextOut(System.Drawing.Imaging.EmfPlusRecordType type,int DataSize, IntPtr pData)
		{
			// Win32 flag values, used to test the record's fOptions, the DC text alignment and the
			// GetCharacterPlacement flags.
			const int ETO_OPAQUE=0x0002;
			const int ETO_GLYPH_INDEX=0x0010;
			const int ETO_RTLREADING=0x0080;
			const int ETO_PDY=0x2000;
			const uint TA_UPDATECP=0x0001;
			const uint TA_RIGHT=0x0002;
			const uint TA_CENTER=0x0006;
			const uint TA_HORZ_MASK=0x0006;
			const uint TA_TOP=0x0000;
			const uint TA_BOTTOM=0x0008;
			const uint TA_VERT_MASK=0x0018;
			const int GCP_REORDER=0x0002;
			const int GCP_GLYPHSHAPE=0x0010;
			const int GCP_LIGATE=0x0020;
			const int GCP_CLASSIN=0x80000;
			const int MM_LOMETRIC=2, MM_HIMETRIC=3, MM_LOENGLISH=4, MM_HIENGLISH=5;
			// Subtracted from every record offset to make it relative to pData rather than to the
			// record start.
			const int xadj=8;

			pc.StrExtTextOut es=(pc.StrExtTextOut)Marshal.PtrToStructure(pData,typeof(pc.StrExtTextOut));
			int offString=(int)es.offString;
			int ExtOptions=(int)es.fOptions;
			int nChars=(int)es.nChars;
			int i,j,k;
			int FontDataFile=-1, TotalLetters;
			int RecX, RecY, RecW, RecH;
			int off;
			bool UseGlyphs=false;
			bool FigureOut=false;
			int TotalWidth=0;
			IntPtr pRc, p2;
			byte[] line2=null;
			ushort[] Glyphs=null;
			ushort[] TagText=null;
			int TagCount=0;
			int[] OffWidth;
			int TotalOffWidth;
			string S;
			int Escapement;
			int CharWidth;
			COp.LOGFONT lf=new COp.LOGFONT();
			int fontid=0;
			int XCharWidth;
			string PdfText;
			uint BkColor;
			pc.ClsPdfOut EOP=pPdf;
			COp.TEXTMETRIC tm=new COp.TEXTMETRIC();
			uint TextColor;
			bool IsRotated;
			bool MappingY=false;
			bool SingleByte=true;
			bool PlaceEachChar=false;
			int BoldPasses=5;
			int ExpandX=0;
			int McidIdx=0;
			bool Italic=false, Bold=false;
			float WidthScale=1f;
			int[] pdx=new int[256];
			IntPtr hfSave=IntPtr.Zero, htnew=IntPtr.Zero;
			bool DidFont=false;
			int[] OffsetX=null;
			int[] OffsetY=null;
			bool SearchForArabic=false;
			int ptr, IntSize;
			int AvgWidth;
			float SinE, CosE;
			float PosX;
			int PosY;

			// When filtering web bands, the record is dropped in three cases: a lone character
			// whose right bound lies in the extra strip just past the band width, a band Y at or
			// beyond the height limit, or a negative band Y on the first band.
			if(InWebHpn && FilterHpnRecords)
			{
				if(nChars==1 && es.BoundsRight>WebBandWidth && es.BoundsRight<WebBandWidth+WebExtraWidth) return true;
				if(WebRecY!=null && RecNo<WebRecCount)
				{
					int BandY=WebRecY[RecNo];
					if(BandY>=WebBandLimitHeight) return true;
					if(WebPageBandNo==0 && BandY<0) return true;
				}
			}
			if(nChars<0) return true;
			if(nChars>0)
			{
				// Checks that the advance array and the string both lie inside the record. For
				// example, 10 chars with ETO_PDY need 80 bytes of x/y pairs and a wide string
				// needs 20 bytes. If either range runs past DataSize, the record is silently
				// skipped.
				long DxBytes=(long)nChars*(True(ExtOptions & ETO_PDY) ? 8 : 4);
				long DxOff=(long)es.offDx-xadj;
				long StrBytes=(long)nChars*(type==System.Drawing.Imaging.EmfPlusRecordType.EmfExtTextOutW ? 2 : 1);
				long StrOff=(long)offString-xadj;
				if(DxOff<0 || DxOff+DxBytes>DataSize) return true;
				if(StrOff<0 || StrOff+StrBytes>DataSize) return true;
			}
			int[] letters;
			// For nChars of zero, letters holds one unused slot and every copy below moves
			// nothing.
			off=(int)(es.offDx-xadj);
			pRc=IntPtrOffset(pData,off);
			letters=new int[nChars+1];
			if(True(ExtOptions & ETO_PDY))
			{
				int[] temp;
				temp=new int[2*(nChars+1)];
				Marshal.Copy(pRc,temp,0,2*nChars);
				for(i=0;i<nChars;i++) letters[i]=temp[2*i];
			}
			else
			{
				Marshal.Copy(pRc,letters,0,nChars);
			}
			// TotalWidth is the recorded run width in logical units. It drives the alignment
			// shift, the background box width, the underline length and the current-position
			// update, and it is never rescaled later.
			for(i=0;i<nChars;i++) TotalWidth+=letters[i];
			OffWidth=null;
			Escapement=0;
			RecX=es.RefPointX;
			// ExtYAdj is a one-shot offset, cleared right after use so that it affects only this
			// record.
			RecY=es.RefPointY-ExtYAdj;
			ExtYAdj=0;
			uint TextAlign=(uint)GetTextAlign();
			// RecW/RecH are the bounds converted to world units and are used only for the
			// ETO_OPAQUE fill.
			RecW=es.BoundsRight-es.BoundsLeft;
			RecW=MetaLogToWorldX(RecW);
			RecH=es.BoundsBottom-es.BoundsTop;
			RecH=MetaLogToWorldY(RecH);
			// if TA_UPDATECP then need to use CP
			if(True(TextAlign & TA_UPDATECP))
			{
				RecX=MoveToX;
				RecY=MoveToY;
			}
			// TA_CENTER contains the TA_RIGHT bit, so the code compares the masked value instead
			// of testing bits. A plain TA_RIGHT bit test would also match centered text.
			uint Hor = TextAlign & TA_HORZ_MASK;
			bool CenterAlign = (Hor==TA_CENTER);
			bool RightAlign  = (Hor==TA_RIGHT);
			// TA_TOP is zero, so top alignment is the default. TA_BASELINE is neither top nor
			// bottom and leaves RecY on the baseline.
			uint Ver = TextAlign & TA_VERT_MASK;
			bool TopAlign    = (Ver==TA_TOP);
			bool BottomAlign = (Ver==TA_BOTTOM);
			// Keeps the unadjusted reference Y, which is later the origin of flipped or rotated
			// text matrices.
			int SaveRecY=RecY;
			tm=GetTextMetric();
			// A pending ExtBaseHeight replaces the font ascent for this record only.
			if(ExtBaseHeight>0) 
			{
				tm.tmAscent=ExtBaseHeight;
			}
			ExtBaseHeight=0;
			// PDF text is placed by its baseline, so the reference point moves there. For example,
			// top-aligned y=100 with ascent 16 gives a baseline of 116.
			if(BottomAlign)
			{
				RecY-=tm.tmDescent;
			}
			else if(TopAlign)
			{
				RecY+=tm.tmAscent;
			}
			// Wide records, and all records when fonts are embedded, go through character
			// analysis. Other ANSI records are copied as raw bytes further down.
			if(type==System.Drawing.Imaging.EmfPlusRecordType.EmfExtTextOutW || PropEmbedFonts)
			{
				ushort[] line;
				off=offString-xadj;
				line=new ushort[nChars+1];
				// A code above 255 forces glyph output and clears SingleByte. A code from 128 to
				// 255 only forces per-character placement.
				if(type==System.Drawing.Imaging.EmfPlusRecordType.EmfExtTextOutW)
				{
					short[] temp=new short[nChars+1];
					p2=IntPtrOffset(pData,off);
					Marshal.Copy(p2,temp,0,nChars);
					for(i=0;i<nChars;i++)
					{
						line[i]=(ushort)temp[i];
						bool DidLF=false;
						if(line[i]>255)
						{
							UseGlyphs=true;
							SingleByte=false;
							if(!DidLF)
							{
								lf=GetLogFont();
								DidLF=true;
							}
							// Unless the font uses charset 2 (symbol), this one code point is
							// replaced by another before glyph lookup.
							if(lf.lfCharSet!=2 && line[i]==0xF09F) line[i]=0x25FB;
						}
						else if(line[i]>127) PlaceEachChar=true;
					}
				}
				else
				{
					p2=IntPtrOffset(pData,off);
					line2=new byte[nChars+1];
					Marshal.Copy(p2,line2,0,nChars);
					for(i=0;i<nChars;i++)
					{
						line[i]=line2[i];
					}
				}
				hMetaDC=GetMetaDC();
				// Width compensation for small fonts. If 'w' measures 10 units or less, the font
				// is recreated 2, 3 or 4 times taller and its widths are measured again. Tf and
				// every advance are later divided by WidthScale. For example, a 'w' of 7 gives
				// WidthScale 3.
				if(SingleByte && nChars>0 && False(ExtOptions & ETO_GLYPH_INDEX) 
					&& COp.Win32.GetCharWidth(hMetaDC,'w','w',pdx))
				{
					if(pdx[0]<=10)
					{
						int ScaledWidth=0;
						int MeasuredWidth=0; 
						for(i=0;i<nChars;i++)
						{
							ScaledWidth+=letters[i];
						}
						WidthScale=2f;
						if(pdx[0]<=7) WidthScale=3f;
						if(pdx[0]<=6) WidthScale=4f;
						// The target is the recorded width scaled up to the enlarged font, so
						// measured widths can be nudged to match it.
						ScaledWidth=(int)(ScaledWidth*WidthScale);
						lf=GetLogFont();
						lf.lfHeight=(int)(lf.lfHeight*WidthScale);
						lf.lfWidth=0; 
						htnew=COp.Win32.CreateFontIndirect(ref lf);
						if(htnew!=IntPtr.Zero)
						{
							hfSave=COp.Win32.SelectObject(hMetaDC,htnew);
						}
						if(COp.Win32.GetCharWidth(hMetaDC,0,255,pdx))
						{
							for(i=0;i<nChars;i++)
							{
								letters[i]=pdx[(byte)line[i]];
								MeasuredWidth+=letters[i];
							}
							// First pass: non-space characters no wider than average each gain or
							// lose 1 unit until the gap is used up. For a gap of 4 over 10
							// characters, the first 4 qualifying ones gain 1.
							if(MeasuredWidth!=ScaledWidth)
							{
								int extra=ScaledWidth-MeasuredWidth;
								AvgWidth=MeasuredWidth/nChars;
								for(i=0;i<nChars;i++)
								{
									if(line[i]!=' ' && letters[i]<=AvgWidth)
									{
										if(extra>0)
										{
											letters[i]++;
											extra--;
										}
										else
										{
											letters[i]--;
											extra++;
										}
									}
									if(extra==0) break;
								}
								// still more space needed. Divide it over all characters
								if(extra!=0)
								{
									int Spread=extra/nChars;
									int rem=extra-Spread*nChars;
									for(i=0;i<nChars;i++)
									{
										letters[i]+=Spread;
										if(i<Math.Abs(rem))
										{
											if(rem>0) letters[i]++;
											else      letters[i]--;
										}
									}
								}
							}	
							// FigureOut makes the Tf size be written divided by WidthScale.
							FigureOut=true;
						}
						else
						{
							// If the full 0–255 measurement fails, the enlarged font is deselected
							// and deleted, and the scale returns to 1.
							COp.Win32.SelectObject(hMetaDC,hfSave);
							COp.Win32.DeleteObject(htnew);
							htnew=IntPtr.Zero;
							WidthScale=1f;
						}
					}
				}
				// This chain decides glyph-index output. It is forced by RTL reading, font
				// embedding, charset 2, glyph-index records, a pending ExtFontId with font data,
				// certain bold faces, or any '-' in the text. Non-single-byte text also depends on
				// pitch/family, face name and a charset above 2. An empty string never uses
				// glyphs.
				if(True(ExtOptions & ETO_RTLREADING)) UseGlyphs=true;
				if(PropEmbedFonts) UseGlyphs=true;
				if(!UseGlyphs && !SingleByte)
				{
					lf=GetLogFont();
					byte pf=(byte)(lf.lfPitchAndFamily & 0xf0);
					if(pf!=0x10 && pf!=0x20 && pf!=0x30)
					{
						String LogfontName=GetTextFace();
						UseGlyphs=true;
						LogfontName=LogfontName.ToLower();
						if(LogfontName.IndexOf("arial")!=0) UseGlyphs=false;
						else if(LogfontName.IndexOf("roman")!=0) UseGlyphs=false;
						else if(LogfontName.IndexOf("courier")!=0) UseGlyphs=false;
					}
					if(lf.lfCharSet>2) UseGlyphs=true;
				}
				if(!UseGlyphs)
				{
					lf=GetLogFont();
					if(lf.lfCharSet==2) UseGlyphs=true;
					if(!UseGlyphs && lf.lfWeight>FW_REGULAR && lf.lfFaceName.IndexOf("Klavika")>=0) UseGlyphs=true;
					if(!UseGlyphs && lf.lfWeight>FW_REGULAR && strcmpi(lf.lfFaceName,"Franklin Gothic Book")==0) UseGlyphs=true;
				}
				if(!UseGlyphs && True(ExtOptions & ETO_GLYPH_INDEX)) UseGlyphs=true; 
				if(!UseGlyphs && ExtFontId>=0 && ExtFontData!=null) UseGlyphs=true; 
				if(!UseGlyphs)
				{
					for(i=0;i<nChars;i++)
					{
						if(line[i]=='-') {UseGlyphs=true; break;}
					}
				}
				if(nChars==0) UseGlyphs=false;
				// Decides whether characters are placed one by one. RecordWidth sums letters,
				// which the width compensation above may have rescaled, while TotalWidth keeps the
				// original advances.
				if(!PlaceEachChar)
				{
					if(PropExactTextPlacement) PlaceEachChar=true;
					else
					{
						ExpandX=0;
						PlaceEachChar=false;
						int RecordWidth=0;
						for(i=0;i<nChars;i++) RecordWidth+=letters[i];
						COp.SIZE size;
						GetTextExtentPoint(line,nChars,out size);
						if(size.cx!=0 && size.cx!=RecordWidth)
						{
							// With ExtExpand the gap is spread as a per-character ExpandX. For
							// example, recorded 500, measured 470 and 10 chars give ExpandX=3.
							if(ExtExpand!=0) ExpandX=(RecordWidth-size.cx)/nChars;
							else if(TotalWidth!=0)
							{
								// A mismatch above 5% forces per-character placement. For example,
								// 470 against 500 gives 30*100/500=6.
								PlaceEachChar=Math.Abs(size.cx-TotalWidth)*100/TotalWidth>5;
								if(!PlaceEachChar && size.cx>RecordWidth && nChars>0 && !PropMinimizeFileSize)
								{
									// Text that runs long by more than 20% of the average advance
									// is also placed per character. With 500 over 10 chars the
									// average is 50 and the limit is 10, so a measured 512
									// overflows by 12 and triggers it.
									AvgWidth=RecordWidth/nChars;
									int Overflow=size.cx-RecordWidth;
									if(Overflow>(int)(AvgWidth*0.2)) PlaceEachChar=true;
								}
							}
						}
					}
				}
				// The glyph path finds a font file for the text, shapes the string into glyph ids,
				// maps each glyph back to its source characters, and builds per-glyph advances.
				if(UseGlyphs) 
				{
					IntPtr OriginalTextDC=IntPtr.Zero, htold2=IntPtr.Zero, htnew2=IntPtr.Zero;
					int flags=GCP_REORDER|GCP_GLYPHSHAPE;
					bool UseClass=True(ExtOptions & ETO_RTLREADING);
					int []order=null;
					ushort[] BaseGlyphs=null;
					ushort[] BaseGlyphs2=null;
					ushort[] BaseGlyphs3=null;
					IntPtr hfRegular=IntPtr.Zero, hfPrev=IntPtr.Zero;
					if(True(ExtOptions & ETO_RTLREADING)) flags|=GCP_LIGATE;
					if(True(ExtOptions & ETO_RTLREADING)) 
					{
						SearchForArabic=HasArabicText(line,nChars);
					}
					lf=GetLogFont();
					if(lf.lfWeight>FW_REGULAR) Bold=true;
					if(lf.lfItalic!=0) Italic=true;
					// For this face when bold, a regular-weight copy is selected into the metafile
					// DC for the lookup. It is restored on both the failure branch and after
					// shaping.
					if(lf.lfFaceName=="Microsoft YaHei" && lf.lfWeight>FW_REGULAR)
					{
						lf.lfWeight=FW_REGULAR;
						hfRegular=COp.Win32.CreateFontIndirect(ref lf);
						if(hfRegular!=IntPtr.Zero)
						{
							hfPrev=COp.Win32.SelectObject(hMetaDC,hfRegular);
						}
					}
					IsRotated=true;
					FontDataFile=GetUnicodeFontFile(line,nChars,out IsRotated,SingleByte,True(ExtOptions & ETO_GLYPH_INDEX));
					if(FontDataFile<0)
					{
						if(hfPrev != IntPtr.Zero)
						{
							COp.Win32.SelectObject(hMetaDC,hfPrev);
							COp.Win32.DeleteObject(hfRegular);
						}
						// Without a matching font file, multi-byte text is dropped entirely, and
						// single-byte text falls back to literal bytes.
						if(!SingleByte) return true;
						line2=new byte[nChars+1];
						for(i=0;i<nChars;i++) 
							line2[i]=(byte)line[i];
						line2[i]=0;
						UseGlyphs=false;
					}
					else
					{
						// A font file that is already bold or italic needs no synthetic bold
						// passes or skew.
						if(FontFile[FontDataFile].IsItalic) Italic=false;
						if(FontFile[FontDataFile].IsBold) Bold=false;
						// For some faces whose file is the regular weight, bold is simulated by
						// overprinting. BoldPasses sets how many times the run is drawn.
						if(strcmpi(lf.lfFaceName,FontFile[FontDataFile].lFont.lfFaceName)==0 && lf.lfWeight>FW_REGULAR && !Bold)  
						{
							if(!Bold && lf.lfFaceName.IndexOf("Klavika")>=0) {Bold=true;BoldPasses=6;}
							if(!Bold && strcmpi(lf.lfFaceName,"Franklin Gothic Book")==0) 
							{Bold=true;BoldPasses=6;}
							if(!Bold && strcmpi(lf.lfFaceName,"Futura Lt BT")==0 && !PropEmbedFonts)
							{Bold=true;BoldPasses=4;}
						}  
						// Text starting with an Indic character is overprinted only twice.
						if(Bold && IsIndianChar((char) line[0])) BoldPasses=2;
						// When the font is not rotated, shaping runs on a screen DC holding a font
						// built from the file's face, charset and pitch. Weight and italic are
						// cleared when the file lacks them. Rotated text is shaped on the metafile
						// DC itself.
						if (!IsRotated)
						{
							lf=GetLogFont();
							lf.lfFaceName=FontFile[FontDataFile].lFont.lfFaceName;
							lf.lfCharSet=FontFile[FontDataFile].lFont.lfCharSet;
							if(lf.lfCharSet<=1 && !SingleByte && HasArabicText(line,nChars)) 
							{
								lf.lfCharSet=178; // Arabic
							}
							lf.lfPitchAndFamily=FontFile[FontDataFile].lFont.lfPitchAndFamily;
							if(!FontFile[FontDataFile].IsBold && lf.lfWeight>FW_REGULAR) lf.lfWeight=FW_REGULAR;
							if(!FontFile[FontDataFile].IsItalic && lf.lfItalic!=0) lf.lfItalic=0;
							DidFont=true;
							htnew2=COp.Win32.CreateFontIndirect(ref lf);
							if(htnew2==IntPtr.Zero)
							{
								return true;
							}
							OriginalTextDC=COp.Win32.GetDC(IntPtr.Zero);
							htold2=COp.Win32.SelectObject(OriginalTextDC,htnew2);
						}
						else
						{
							if(False(hMetaDC)) hMetaDC=GetMetaDC();
							OriginalTextDC=hMetaDC;
						}
						// Shaping may produce more glyphs than characters, so the glyph buffers
						// get twice the character count plus slack.
						TotalLetters=(nChars*2)+16;
						Glyphs=new ushort[TotalLetters+1];
						// Glyph-index records already hold glyph ids. They are registered with
						// 0xffff in place of source characters.
						if(True(ExtOptions & ETO_GLYPH_INDEX))
						{
							for(i=0;i<nChars;i++) 
							{
								Glyphs[i]=line[i];
								AddToGlyphTable(OriginalTextDC,FontDataFile,Glyphs[i],0xffff,0xffff,0xffff);
							}
						}
						else
						{
							OffWidth=new int[TotalLetters+1];
							order=new int[nChars+1];
							byte[] Class=new byte[nChars+1];
							// The original characters are kept for tagged output, because nChars
							// becomes a glyph count below.
							if(PdfA || tagged)
							{
								TagText=new ushort[nChars+1];
								for(i=0;i<nChars;i++) TagText[i]=line[i];
								TagCount=nChars;
							}
							// The GCP_RESULTS arrays live in unmanaged memory and are zeroed
							// first. On input nGlyphs is the buffer capacity, and on output it is
							// the number of glyphs produced.
							COp.GCP_RESULTS gcp=new COp.GCP_RESULTS();
							gcp.lStructSize=Marshal.SizeOf(gcp);
							gcp.lpOrder=Marshal.AllocCoTaskMem((nChars+1)*Marshal.SizeOf(order[0]));
							for(i=0;i<nChars;i++) Marshal.WriteInt32(gcp.lpOrder,(i*Marshal.SizeOf(order[0])),0);
							gcp.lpGlyphs=Marshal.AllocCoTaskMem((TotalLetters+1)*Marshal.SizeOf(Glyphs[0]));
							for(i=0;i<TotalLetters;i++) Marshal.WriteInt16(gcp.lpGlyphs,(i*Marshal.SizeOf(Glyphs[0])),0);
							gcp.nGlyphs=TotalLetters;
							int InChars=nChars;
							// With RTL reading, a class array is passed in with its first entry
							// preset, and GCP_CLASSIN tells GDI to read it.
							if(UseClass)
							{
								gcp.lpClass=Marshal.AllocCoTaskMem((nChars+1)*Marshal.SizeOf(Class[0]));
								for(i=0;i<nChars;i++) Marshal.WriteByte(gcp.lpClass,i,0);
								Marshal.WriteByte(gcp.lpClass,0,80);
								flags|=GCP_CLASSIN;
							}
							// Indic or Arabic text tries Uniscribe first because it also yields
							// per-glyph x/y offsets. A zero low word in the result means failure,
							// and GetCharacterPlacement then supplies widths through lpDx while
							// the offsets are discarded.
							if(IsIndianChar((char) line[0]) || SearchForArabic)
							{
								OffsetX=new int[TotalLetters+1];
								OffsetY=new int[TotalLetters+1];
								TotalOffWidth=UniscribeCharacterPlacement(OriginalTextDC,line,nChars,
									null,gcp.lpOrder,null,gcp.lpGlyphs,ref gcp.nGlyphs,OffWidth,OffsetX,OffsetY);
								if((TotalOffWidth&0x0ffff)==0)
								{
									gcp.lpDx=Marshal.AllocCoTaskMem((TotalLetters+1)*Marshal.SizeOf(OffWidth[0]));
									TotalOffWidth=COp.Win32.GetCharacterPlacement(OriginalTextDC,line,nChars,0,ref gcp,flags); 
									OffsetY=null;
									OffsetX=null;
									if((TotalOffWidth&0x0ffff)!=0)
									{
										ptr=0;
										IntSize=Marshal.SizeOf(System.Type.GetType("System.Int32"));
										for(i=0;i<gcp.nGlyphs;i++)
										{
											OffWidth[i]=Marshal.ReadInt32(gcp.lpDx,ptr);
											ptr+=IntSize;
										}
									}
									Marshal.FreeCoTaskMem(gcp.lpDx);
								}
							}
							else
							{
								// Other text uses GetCharacterPlacement first and falls back to
								// Uniscribe without offsets.
								TotalOffWidth=COp.Win32.GetCharacterPlacement(OriginalTextDC,line,nChars,0,ref gcp,flags);
								if((TotalOffWidth&0x0ffff)==0)
								{
									TotalOffWidth=UniscribeCharacterPlacement(OriginalTextDC,line,nChars,
										null,gcp.lpOrder,null,gcp.lpGlyphs,ref gcp.nGlyphs,OffWidth,null,null);
								}
							}
							if(nChars==0) { gcp.nGlyphs=0;}
							// After successful shaping, nChars counts glyphs and InChars keeps the
							// record's character count. Everything below depends on keeping the
							// two apart.
							if((TotalOffWidth&0x0ffff)!=0) nChars=gcp.nGlyphs;
							BaseGlyphs=new ushort[nChars+1];
							BaseGlyphs2=new ushort[nChars+1];
							BaseGlyphs3=new ushort[nChars+1];
							for(i=0;i<nChars;i++)
							{
								BaseGlyphs[i]=BaseGlyphs2[i]=BaseGlyphs3[i]=0;
							}
							ptr=0;
							IntSize=Marshal.SizeOf(System.Type.GetType("System.Int32"));
							// lpOrder maps each source character to its glyph slot, and up to
							// three characters are kept per glyph. For example, if 'f' and 'i'
							// both map to slot 0, BaseGlyphs[0]='f' and BaseGlyphs2[0]='i'.
							for(i=0;i<InChars;i++)
							{
								j=i;
								if(TotalOffWidth!=0)
								{
									j=Marshal.ReadInt32(gcp.lpOrder,ptr);
									ptr+=IntSize;
								}
								if(BaseGlyphs[j]==0) BaseGlyphs[j]=line[i];
								else if(BaseGlyphs2[j]==0) BaseGlyphs2[j]=line[i];
								else                       BaseGlyphs3[j]=line[i];
							}
							ptr=0;
							IntSize=Marshal.SizeOf(System.Type.GetType("System.Int16"));
							// A zero glyph, or failed shaping, falls back to GetGlyphIndex. A
							// missing glyph (0xffff) uses the font file's low-glyph table for
							// codes below 256, and its '.' glyph otherwise.
							for(i=0;i<nChars;i++)
							{
								bool Placed=(TotalOffWidth & 0x0ffff)!=0;
								Glyphs[i]=unchecked((ushort)Marshal.ReadInt16(gcp.lpGlyphs,ptr));
								if(Glyphs[i]==0 || !Placed)
								{
									Glyphs[i]=GetGlyphIndex(OriginalTextDC,line[i]);
									if(Glyphs[i]==0xffff)
									{
										if(line[i]<256)
										{
											Glyphs[i]=FontFile[FontDataFile].LowGlyphs[line[i]];
											BaseGlyphs[i]=line[i];
										}
										else
										{
											BaseGlyphs[i]=FontFile[FontDataFile].LowGlyphs['.'];
											Glyphs[i]=FontFile[FontDataFile].LowGlyphs['.'];
										}
									}
								}
								ptr+=IntSize;
							}
							Marshal.FreeCoTaskMem(gcp.lpGlyphs);
							if(UseClass) Marshal.FreeCoTaskMem(gcp.lpClass);
							ptr=0;
							IntSize=Marshal.SizeOf(System.Type.GetType("System.Int32"));
							for(i=0;i<InChars;i++)
							{
								order[i]=Marshal.ReadInt32(gcp.lpOrder,ptr);
								ptr+=IntSize;
							}
							Marshal.FreeCoTaskMem(gcp.lpOrder);
							// Each glyph is registered in the font's glyph table with up to three
							// source characters.
							for(i=0;i<nChars;i++)
							{
								AddToGlyphTable(OriginalTextDC,FontDataFile,Glyphs[i],BaseGlyphs[i],BaseGlyphs2[i],BaseGlyphs3[i]);
							}
							BaseGlyphs3=null;
							BaseGlyphs2=null;
							BaseGlyphs=null;
							// Builds one advance per glyph from the recorded character advances.
							int[] NewWidths=new int[nChars+1];
							for(i=0;i<nChars;i++)
							{
								NewWidths[i]=0;
							}
							// Shaped Indic widths are scaled so their total matches the record.
							// For example, shaped 30,20 with a recorded total of 100 gives MulDiv
							// results of 60,40.
							if(IsIndianChar((char) line[0]) && nChars>1 && (TotalOffWidth&0x0ffff)!=0)
							{
								int RecordTotal=0;
								int ShapedTotal=0;
								for(i=0;i<nChars;i++) ShapedTotal+=OffWidth[i];
								for(i=0;i<InChars;i++) RecordTotal+=letters[i];
								if(ShapedTotal>0)
								{
									for(i=0;i<nChars;i++) 
										NewWidths[i]=MulDiv(OffWidth[i],RecordTotal,ShapedTotal);
								}
								else 
								{
									if(nChars==InChars)
									{
										for(i=0;i<nChars;i++) NewWidths[i]=letters[i];
									}
									else
									{
										for(i=0;i<InChars;i++)
										{
											int mapTo;
											if(TotalOffWidth!=0) mapTo=order[i];
											else                 mapTo=i;
											NewWidths[mapTo]+=letters[i];
										}
									}
								}
							}
							else if(SearchForArabic && OffsetY!=null)
							{
								int RecordTotal=0;
								int ShapedTotal=0;
								for(i=0;i<nChars;i++) ShapedTotal+=OffWidth[i];
								for(i=0;i<InChars;i++) RecordTotal+=letters[i];
								for(i=0;i<nChars;i++) NewWidths[i]=MulDiv(OffWidth[i],RecordTotal,ShapedTotal);
							}
							else 
							{
								// Otherwise each character's recorded advance is added to its
								// glyph's slot, so a ligature gets the sum of its characters.
								for(i=0;i<InChars;i++)
								{
									int mapTo;
									if(TotalOffWidth!=0) mapTo=order[i];
									else                 mapTo=i;
									NewWidths[mapTo]+=letters[i];
								}
							}
							letters=NewWidths;
							if(ExtExpand!=0) 
							{
								// expansion happens PDF operator
								ExpandX=0;
							}
						}
						// Releases the temporary font and screen DC used for unrotated shaping.
						if(!IsRotated)
						{
							COp.Win32.SelectObject(OriginalTextDC,htold2);
							COp.Win32.DeleteObject(htnew2);
							COp.Win32.ReleaseDC(IntPtr.Zero,OriginalTextDC);
						}
						if(hfPrev != IntPtr.Zero)
						{
							COp.Win32.SelectObject(hMetaDC,hfPrev);
							COp.Win32.DeleteObject(hfRegular);
						}
					}
				} 
				else
				{
					// Narrowing loses nothing here, because any code above 255 would have forced
					// glyph output.
					line2=new byte[nChars+1];
					for(i=0;i<nChars;i++) line2[i]=(byte)line[i];
					line2[i]=0;
				}
			}
			else
			{
				// ANSI records without font embedding copy the string bytes unchanged.
				off=offString-xadj;
				p2=IntPtrOffset(pData,off);
				line2=new byte[nChars+1];
				Marshal.Copy(p2,line2,0,nChars);
				line2[nChars]=0;
			}
			// The font-table name comes from the built font when one was created, otherwise from
			// the metafile DC's face.
			if(DidFont)
			{
				S=lf.lfFaceName;
			}
			else
			{
				S = GetTextFace();
				lf=GetLogFont();
				if(!UseGlyphs) lf.lfFaceName=S;
			}
			// lfEscapement is in tenths of a degree, so 900 becomes 90, and the division
			// truncates.
			Escapement = lf.lfEscapement/10;

			// MappingY means the output needs a vertical flip. Map modes other than the four fixed
			// metric/English ones always set it. Those four set it only when a positive logical y
			// maps to a smaller device y.
			COp.POINT [] op=new COp.POINT[2];
			op[0]=new COp.POINT();
			op[1]=new COp.POINT();
			op[0].x=op[0].y=op[1].x=0;
			op[1].y=Math.Abs(lf.lfHeight)*10;
			LPtoDP(op,2);

			if(CurMapMode!=MM_LOMETRIC && CurMapMode!=MM_HIMETRIC
				&& CurMapMode!=MM_LOENGLISH && CurMapMode!=MM_HIENGLISH) MappingY=true;
			else 
				MappingY=(op[1].y<op[0].y);

			// Normalizes rotation for flipped output. 300 becomes -60 and then 240, and 270
			// becomes -90 and then stays 270.
			if(MappingY && Escapement!=0)
			{
				if(Escapement>=270 && Escapement<360) Escapement-=360;
				if(Escapement<0 && Escapement>=-90) Escapement=Math.Abs(Escapement)+180;
			}
			CharWidth=Math.Abs(lf.lfHeight);
			COp.XFORM inf=GetWorldTransform();
			XCharWidth=(int)(2f*CharWidth*inf.eM22*CurSy*MetaSy*PageSy);

			// The returned id becomes the /F name in the Tf operator.
			fontid=AddToFontTable(S,lf,UseGlyphs,FontDataFile);
			// Centered or right-aligned text moves back along its baseline by half or all of
			// TotalWidth. For rotated text the move follows the angle 180+escapement. For example,
			// at 90° a right-aligned width of 200 gives j=270 and YOffset=-200, so RecY grows by
			// 200. SaveRecY is then rebuilt from the new baseline.
			if(CenterAlign || RightAlign)
			{
				if(Escapement==0)
				{
					if(CenterAlign) RecX=RecX-TotalWidth/2;
					else if(RightAlign) 
						RecX=RecX-TotalWidth;
				}
				else
				{
					j=180+Escapement;
					int Offset=CenterAlign ? TotalWidth/2 : TotalWidth;
					int XOffset =(int)(Offset*Math.Cos(j*PI/180d));
					int YOffset =(int)(Offset*Math.Sin(j*PI/180d));
					RecX+=XOffset;
					RecY-=YOffset;
					SaveRecY=RecY;
					if(BottomAlign)
					{
						SaveRecY+=tm.tmDescent;
					}
					else if(TopAlign)
					{
						SaveRecY-=tm.tmAscent;
					}
				}
			}
			// With TA_UPDATECP the current position advances by the recorded width.
			if(True(TextAlign & TA_UPDATECP))
			{
				MoveToX=MoveToX+TotalWidth;
			}
			BkColor=GetBkColor();
			// ETO_OPAQUE fills the record bounds with the background color inside its own q/Q
			// pair. Under rotation the corner moves into a cm translation and the rectangle is
			// drawn at the origin. Y values are negated for PDF.
			if (True(ExtOptions & ETO_OPAQUE))
			{
				bool PushedState;
				int  RectX=es.BoundsLeft;
				int  RectY=es.BoundsTop;
				WritePdfText(EOP,"q ",false);
				PushState();
				if(Escapement!=0)
				{
					SinE=(float)Math.Sin(Escapement*PI/180d);
					CosE=(float)Math.Cos(Escapement*PI/180d);
					if(MappingY)
					{
						PdfText=String.Format("-1 0 0 1 {0} {1} cm ",RectX,-RectY);
						WritePdfText(EOP,PdfText,false);
						RectY=RectX=0;
					}
					PdfText=String.Format("{0} {1} {2} {3} {4} {5} cm ",FloatToStr(CosE),
						FloatToStr(SinE),FloatToStr(-SinE),
						FloatToStr(CosE),RectX,-RectY);
					WritePdfText(EOP,PdfText,false);
					RectY=RectX=0;
				}
				PushedState=BeginNonStruct();
				WriteColor(BkColor,false);
				PdfText=String.Format("{0} {1} {2} {3} re f ",RectX,-RectY,RecW,-RecH); 
				WritePdfText(EOP,PdfText,false);
				WritePdfText(EOP,"Q",true);
				PopState();
				if(PushedState) EndNonStruct();
			}
			// An opaque background mode (not 1) paints a TotalWidth-wide box, ascent plus descent
			// tall, starting at the top of the text cell.
			if(nChars>0 && GetBkMode()!=1u)
			{
				bool PushedState;
				int  RectX=RecX;
				int  RectY=RecY-tm.tmAscent;
				WritePdfText(EOP,"q ",false);
				PushState();
				if(Escapement!=0)
				{
					SinE=(float)Math.Sin(Escapement*PI/180d);
					CosE=(float)Math.Cos(Escapement*PI/180d);
					if(MappingY)
					{
						PdfText=String.Format("-1 0 0 1 {0} {1} cm ",RectX,-RectY);
						WritePdfText(EOP,PdfText,false);
						RectY=RectX=0;
					}
					PdfText=String.Format("{0} {1} {2} {3} {4} {5} cm ",FloatToStr(CosE),
						FloatToStr(SinE),FloatToStr(-SinE),
						FloatToStr(CosE),RectX,-RectY);
					WritePdfText(EOP,PdfText,false);
					RectY=RectX=0;
				}
				else
				{
					if(MappingY)
					{
						PdfText=String.Format("1 0 0 -1 {0} {1} cm ",RectX,-SaveRecY);
						WritePdfText(EOP,PdfText,false);
						RectX=0;
						RectY-=SaveRecY;
					}
				}
				if(ExtScaleX!=0 && Escapement==0)
				{
					PdfText=String.Format("{0} 0 0 1 0 0 cm ",FloatToStr((100+ExtScaleX)/100f));
					WritePdfText(EOP,PdfText,false);
				}
				PushedState=BeginNonStruct();
				WriteColor(BkColor,false);
				PdfText=String.Format("{0} {1} {2} {3} re f ",RectX,-RectY,TotalWidth,-(tm.tmAscent+tm.tmDescent)); 
				WritePdfText(EOP,PdfText,false);
				WritePdfText(EOP,"Q",true);
				PopState();
				if(PushedState) EndNonStruct();
			}
			// When widths were measured with an enlarged font, the size is written as a float
			// divided by WidthScale, matching the division applied to every advance.
			PdfText=String.Format("BT /F{0} {1} Tf ",fontid,!FigureOut ? Math.Abs(lf.lfHeight).ToString() : FloatToStr(Math.Abs(lf.lfHeight)/WidthScale)); 
			WritePdfText(EOP,PdfText,false);
			if(PropCharScale!=100)
			{
				PdfText=String.Format("{0} Tz ",PropCharScale);
				WritePdfText(EOP,PdfText,false);
			}
			TextColor=GetTextColor();
			// Black and this near-black value are both written as grayscale 0.
			if(TextColor!=0x00000000 && TextColor!=0x00010101)
			{
				WriteColor(TextColor,false);
			}
			else
			{
				WritePdfText(EOP,"0 g ",false);
			}
			// Rotation goes into the text matrix, preceded by a mirroring cm when flipped.
			// Afterwards RecX is 0 and RecY is relative to the new origin.
			if(Escapement!=0)
			{
				SinE=(float)Math.Sin(Escapement*PI/180d);
				CosE=(float)Math.Cos(Escapement*PI/180d);
				if(MappingY)
				{
					PdfText=String.Format("-1 0 0 1 {0} {1} cm ",RecX,-SaveRecY);
					WritePdfText(EOP,PdfText,false);
					RecX=0;
					RecY-=SaveRecY;
					SaveRecY=0;
				}
				PdfText=String.Format("{0} {1} {2} {3} {4} {5} Tm ",FloatToStr(CosE),
					FloatToStr(SinE),FloatToStr(-SinE),
					FloatToStr(CosE),RecX,-SaveRecY);
				WritePdfText(EOP,PdfText,false);
				RecX=0;
				RecY-=SaveRecY;
			}
			else
			{
				if(MappingY)
				{
					PdfText=String.Format("1 0 0 -1 {0} {1} Tm ",RecX,-SaveRecY);
					WritePdfText(EOP,PdfText,false);
					RecX=0;
					RecY-=SaveRecY;
				}
			}
			// The scale Tm replaces the text matrix, so advances shrink by the same factor. For
			// example, ExtScaleX=25 gives scale 1.25, and an advance of 100 becomes 80.
			if(ExtScaleX!=0)
			{
				float scale=(100+ExtScaleX)/100f;
				PdfText=String.Format("{0} 0 0 1 {1} 0 Tm ",FloatToStr(scale),RecX);
				WritePdfText(EOP,PdfText,false);
				RecX=0;
				for(i=0;i<nChars;i++) letters[i]=(int)(letters[i]/scale +.5);
				ExpandX=(int)(ExpandX/scale+.5);
			}
			// Synthetic italic applies a 15° skew. The next Td then starts at RecY times the skew.
			if(Italic && Escapement==0)
			{
				double angle=15d*PI/180d; 
				float skew=(float)Math.Tan(angle);
				PdfText=String.Format("1 0 {0} 1 {1} 0 Tm ",FloatToStr(skew),RecX);
				WritePdfText(EOP,PdfText,false);
				RecX=(int)(RecY*skew);
			}
			// Each glyph gets its own relative Td and a two-byte hex TJ. After the first glyph,
			// PosX holds the previous advance.
			if(UseGlyphs)
			{
				PosX=RecX;
				PosY=RecY;
				int Passes=Bold ? BoldPasses : 1;
				float LineWidth=0f;
				bool MarkedContent=false;
				// For tagged output, the element with the current ExtCellId is found by searching
				// from the end, or the last element is used. An MCID is filled from the Ext*
				// fields and from the kept characters as ActualText. A BDC opens here and is
				// closed by the EMC after drawing.
				if(TagCount>0 && (PdfA || tagged))
				{
					int EleIdx=0;
					if(ele==null || TotalEles==0) AllocEleTable();
					for(i=TotalEles-1;i>=0;i--) if(ele[i].CellId==ExtCellId) break;
					if(i>=0) EleIdx=i;
					else EleIdx=TotalEles-1;
					if(TagArtifact==0)
					{
						McidIdx=AllocMcid();
						mcid[McidIdx].page=EOP.TotalPages;
						mcid[McidIdx].McidNbr=CurMCID;
						CurMCID++;
						mcid[McidIdx].ParaId=EleIdx;
						if(ele[EleIdx].FirstMcid==-1) ele[EleIdx].FirstMcid=McidIdx;
						ele[EleIdx].LastMcid=McidIdx;
						mcid[McidIdx].FontId=fontid;
						mcid[McidIdx].TextColor=(int)TextColor;
						mcid[McidIdx].PointSize2=ExtTwipsSize/10;
						mcid[McidIdx].TextAngle=Escapement;
						mcid[McidIdx].BkColor=(int)ExtTextBkColor;
						mcid[McidIdx].SuppressText=ExtHideText;
						mcid[McidIdx].lang=ExtLang;
						mcid[McidIdx].IsLink=ExtIsLink;
						mcid[McidIdx].LinkIdx=-1;
						if(mcid[McidIdx].IsLink)
						{
							mcid[McidIdx].LinkIdx=ExtLinkIdx;
							PdfLnk[ExtLinkIdx].LinkMcid=McidIdx;
						}
						if(!ExtHideText) 
						{
							if(type==System.Drawing.Imaging.EmfPlusRecordType.EmfExtTextOutW)
							{
								short [] temp;
								// copy unicode to actual text; nChars counts glyphs by now,
								// TagCount the record's chars
								p2=IntPtrOffset(pData,off);
								temp=new short[TagCount];
								Marshal.Copy(p2,temp,0,TagCount);
								char []ChArray=new char[TagCount];
								for(j=0;j<TagCount;j++) ChArray[j]=(char)temp[j];
								mcid[McidIdx].ActualText=new String(ChArray);
							}
							else
							{
								byte[] temp;
								off=offString-xadj;
								p2=IntPtrOffset(pData,off);
								temp=new byte[TagCount+1];
								Marshal.Copy(p2,temp,0,TagCount);
								char []ChArray=new char[TagCount];
								for(j=0;j<TagCount;j++) ChArray[j]=(char)temp[j];
								mcid[McidIdx].ActualText=new String(ChArray);
							}
						}
						if(mcid[McidIdx].IsLink) 
							PdfText=String.Format("/Link <</MCID {0} >> BDC ",mcid[McidIdx].McidNbr);
						else
							PdfText=String.Format("/Span <</MCID {0} >> BDC ",mcid[McidIdx].McidNbr);
						WritePdfText(EOP,PdfText,false);
						MarkedContent=true;
					}
				}
				// Each pass draws the whole run. Uniscribe offsets are applied to each glyph and
				// undone on the next one through PrevOffX/PrevOffY.
				for(int pass=0;pass<Passes;pass++)
				{
					int PrevOffY=0;
					int PrevOffX=0;
					for(i=0;i<nChars;i++) 
					{
						ushort gi=Glyphs[i];
						int sx=0, sy=0;
						if(OffsetX!=null) sx=OffsetX[i];
						if(OffsetY!=null) sy=OffsetY[i];
						PdfText=String.Format("{0} {1} Td",FloatToStr(PosX-PrevOffX+sx),-PosY-PrevOffY+sy);
						WritePdfText(EOP,PdfText,false);
						PrevOffX=sx;
						PrevOffY=sy;
						WritePdfText(EOP,"[<",false);
						int hex=gi>>8;
						PutPdfHexChar(EOP,(char)hex);
						hex=gi & 0x00ff;
						PutPdfHexChar(EOP,(char)hex);
						WritePdfText(EOP,">] TJ ",false);
						PosX=(letters[i]+ExpandX)/WidthScale;
						LineWidth+=(letters[i]+ExpandX)/WidthScale;
						PosY=0;
					}
					if(pass+1<Passes)
					{
						// Before the next pass, the line origin moves back to the first glyph plus
						// a small shift of the average advance divided by 200. For example, 1000
						// over 10 chars gives 0.5. The last advance is subtracted because the pen
						// still sits at the last glyph's origin.
						float Shift=LineWidth/nChars/200f;
						if(Shift==0f) Shift=1f;
						LineWidth-=(letters[nChars-1]-PrevOffX+ExpandX)/WidthScale;
						PdfText=String.Format("{0} {1} Td ",FloatToStr(-RecX-LineWidth+Shift),0);  // ie line feed
						WritePdfText(EOP,PdfText,true);
						PosX=RecX;
						LineWidth=0f;
					}
				}
				if(MarkedContent) WritePdfText(EOP,"EMC ",false);
			}
			else
			{
				// Literal path: one Tj string when no expansion, per-character placement or
				// character scale applies. Backslash and parentheses must be escaped, so they are
				// counted first and an unescaped string goes out in one write.
				if(ExpandX==0 && !PlaceEachChar && PropCharScale==100)
				{
					int Escapes=0;
					PdfText=String.Format("{0} {1} Td",RecX,-RecY);
					WritePdfText(EOP,PdfText,false);
					WritePdfText(EOP,"(",false);
					int Count=nChars;
					for(i=0;i<Count;i++)
					{
						if(line2[i]==0x5C || line2[i]==0x28 || line2[i]==0x29) Escapes++;
					}
					if(Escapes==0)
					{
						WritePdfText(EOP,line2,Count,false);
					}
					else
					{
						byte cur=0;
						byte[] temp=new byte[Count+1];
						k=0;
						// Copies runs between special bytes and writes a backslash before each
						// special. For example, "a(b" flushes "a", writes "\", then flushes "(b".
						for(i=0;i<=Count;i++,k++)
						{
							if(i<Count) cur=line2[i];
							bool Special=(cur==0x5c || cur==0x28 || cur==0x29);
							if(i==Count || Special)
							{
								if(k>0)
								{
									temp[k]=0;
									WritePdfText(EOP,temp,k,false);
									k=0;
								}
								if(i==Count) break;
								WritePdfText(EOP,"\\",false);
							}
							temp[k]=cur;
						}
					}
					WritePdfText(EOP,") Tj ",false);
				}
				else // do one character at a time
				{
					// Per-character placement: each byte gets its own Td and Tj, and each step is
					// the previous advance divided by WidthScale.
					PosX=RecX;
					PosY=RecY;
					for(i=0;i<nChars;i++)
					{
						char c1=(char)line2[i];
						PdfText=String.Format("{0} {1} Td",FloatToStr(PosX),-PosY);
						WritePdfText(EOP,PdfText,false);
						WritePdfText(EOP,"(",false);
						if(c1=='\\' || c1=='(' || c1==')')
						{
							WritePdfText(EOP,"\\",false);
						}
						WritePdfText(EOP,new string(c1,1),false);
						WritePdfText(EOP,") Tj ",false);
						PosX=letters[i]/WidthScale;
						PosY=0;
					}
				}
			}
			WritePdfText(EOP,"ET ",false);
			// Underline is drawn along the baseline and strikeout a quarter of the ascent above
			// it. Both are TotalWidth long and ascent/20 thick.
			if(lf.lfUnderline!=0)
			{
				DoLineTo2(RecX,RecY,RecX+TotalWidth,RecY,tm.tmAscent/20,TextColor,0);
			}
			if(lf.lfStrikeOut!=0)
			{
				int YO;
				YO=RecY-tm.tmAscent/4;
				DoLineTo2(RecX,YO,RecX+TotalWidth,YO,tm.tmAscent/20,TextColor,0);
			}
			// Clears the one-shot Ext* fields and restores the metafile DC font that width
			// compensation replaced, so the next record starts clean.
			ExtFontId=-1;
			ExtExpand=0;
			ExtScaleX=0;
			ExtIsLink=false;
			if(hfSave!=IntPtr.Zero) 
			{
				COp.Win32.SelectObject(hMetaDC,hfSave);
			}
			COp.Win32.DeleteObject(htnew);
			return true;
		}
	}
}
