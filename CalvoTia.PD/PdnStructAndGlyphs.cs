/*
 * Writes the tagged-PDF structure tree and an ICC colour-profile stream, and keeps the per-font
 * glyph lists used for embedded fonts. WriteStructTreeObject first calls SortStructEleTable to
 * order the element table and link parents to children. It then emits objects in a fixed sequence:
 * font and paragraph attribute objects, one structure element per marked run, one per
 * element-table entry, a Part, a Document, the parent tree, one array per page, and finally the
 * root. Forward object numbers are computed from pPdf.TotalObjects, so the order of BeginPdfObject
 * calls must stay as it is. AllocMcid and AllocEleTable grow the run and element tables it reads.
 * The glyph methods read TrueType tables from FontFile entries: GetFontTablePtr locates a table,
 * GetGlyphWidth reads advance widths, and AddToGlyphTable and UpdateInUseGlyphTable record glyphs
 * in use, including composite components.
 */
using System;

namespace CalvoTia.PD
{
	using WORD = System.UInt16;

	public partial class Pdn : COp
	{
		/// <summary>
		/// Builds the colour-profile stream object and returns its object number. The profile bytes
		/// are deflated into pPdf.pResource while StreamType is 2, and the dictionary declares
		/// three components with DeviceRGB as the alternate.
		/// </summary>
		private int WriteColorProfileObject()
		{
			pc.ClsPdfOut pPdf = this.pPdf;
			int PdfObject = 0;
			string str;
			string sFilter="";
			bool bFilterFlate = true;
			int glen= 0;

			pPdf.StreamType = 2;
			pPdf.ResourceLen = 0;
			pPdf.indents = 8;

			if (bFilterFlate)
			{
				int olen = 0;

				byte [] profile = GetColorProfileBin();
				glen = profile.Length;

				byte [] p = this.Deflate(profile, glen, out olen, false);																

				if (olen > 0)
				{
					pPdf.pResource = new char[olen];
					// Each deflated byte is widened to a char one-to-one because the resource
					// buffer is a char array, so every value stays within 0–255.
					for (int k = 0; k < olen; k++) pPdf.pResource[k] = (char)p[k];
					pPdf.ResourceLen = olen;
					sFilter="FlateDecode";
				}
				else bFilterFlate = false;			
			}

			// If deflate produced nothing, the hex text form from GetColorProfile is written
			// instead, followed by '>', which is the ASCIIHexDecode end-of-data marker.
			if (!bFilterFlate)
			{	
				str = GetColorProfile();//colorspace
				glen = str.Length;
				WritePdfText(pPdf, str, true);
				WritePdfText(pPdf, ">", true);
				sFilter="ASCIIHexDecode";
			}
			pPdf.StreamType = 0;
			pPdf.indents = 0;

			PdfObject = BeginPdfObject();
			pPdf.indents = 0;
			// Length is derived from ResourceLen before encryption; EncryptString below takes
			// ResourceLen by ref, so this value is read first.
			str = string.Format("<</Length {0}", enc.AesLen(pPdf.ResourceLen));
			WritePdfText(pPdf, str, false);
			str = string.Format("/N 3 /Alternate /DeviceRGB /Filter /{0}>>", sFilter);
			WritePdfText(pPdf, str, true);
			WritePdfTextCrLf(pPdf, "stream", true);	
			pPdf.indents = 0;

			if (encrypt && pPdf.ResourceLen > 0)
			{
				// Under AES the buffer is first enlarged by 33 chars so the in-place encryption
				// has room beyond the current length.
				if(this.DoAes)pPdf.pResource = this.ReAlloc(pPdf.pResource, pPdf.ResourceLen + 32 + 1);
				enc.EncryptString(pPdf.pResource, ref pPdf.ResourceLen, PdfObject, 0);
			}

			FlushPdfResource(pPdf);
			WritePdfText(pPdf, "\r\nendstream", true);				
			EndPdfObject();
			return PdfObject;
		}

		/// <summary>
		/// Writes the whole structure tree and returns the StructTreeRoot object number. It expects
		/// the mcid, ele and font tables to be filled and pPdf.pPageObj to hold the page objects.
		/// </summary>
		internal int WriteStructTreeObject() 
		{			
			pc.ClsPdfOut pPdf = this.pPdf;
			int i,j,m,k;
			int oid = 0;
			int id=0;
			int n;
			int op,oj,ol,oPart;
			string str;
			string sName = "";
			string sType=null, sWrite=null;
			int[] ele_table=null;
			int idx;
			int NonStructCharSet=0;
			bool bSeen=false;

			// calculate font sizes
			for (i=0; i<this.TotalMcids; i++)
			{
				// Each structured run copies its size into its font, so a font shared by several
				// runs keeps the size of the last one.
				k = this.mcid[i].FontId;
				if(this.font != null && this.mcid[i].IsNonStruct == false)
					this.font[k].PointSize2 = this.mcid[i].PointSize2;
			}

			// write out font attribute objects
			for(i=0; i<this.TotalFonts; i++) 
			{
				// Each font gets its own attribute object, and its number is kept in AttribObj for
				// the /A references written by Span elements.
				this.font[i].AttribObj = BeginPdfObject();
				
				WritePdfText(pPdf, "<<", false);
				sName = this.font[i].lFont.lfFaceName;
				if(sName==null)sName = "";

				int slen = sName.Length; 
				char [] ssz = new char[slen + 1];

				// Spaces and the PDF delimiters ( ) [ ] < > are dropped. j is stepped back for
				// each skipped char, so it ends as the kept length; for example, "Times New Roman"
				// becomes "TimesNewRoman".
				for(k=0, j=0; k<slen; k++, j++) 
				{
					char ch = sName[k];
					switch(ch) {
						case ' ':
						case '(':
						case ')':
						case '[':
						case ']':
						case '<':
						case '>':
							j--;
							continue;
					}
					ssz[j] = ch;
				}
				sName = new string(ssz, 0, j);

				WritePdfDict("FontFamily",  sName, 0, true, this.font[i].AttribObj);
				// PointSize2 is halved, so 24 gives /FontSize 12.
				str = string.Format(" /FontSize {0} ", FloatToStr((float)this.font[i].PointSize2/2.0f));																		
				WritePdfText(pPdf, str, false);
				WritePdfText(pPdf, "/FontStyle/Normal ", false);
				str = string.Format("/FontWeight {0}/O/Layout/StrikeOut/{1}", 
					this.font[i].lFont.lfWeight, True((int)this.font[i].lFont.lfStrikeOut)?'Y':'N');
				WritePdfText(pPdf, str, false);				
				// the colours of the first marked run in this font, if any
				for(m=0; m<this.TotalMcids && this.mcid[m].FontId != i; m++)
					;
				// m stops at the first run that uses this font; when no run does, both colours are
				// omitted.
				if(m<this.TotalMcids)
				{
					WritePdfText(pPdf, "/TextColor[", false);
					WriteColor2((uint)mcid[m].TextColor, false, true);
					WritePdfText(pPdf, "] ", false);
					WritePdfText(pPdf, "/BackgroundColor[", false);
					WriteColor2((uint)mcid[m].BkColor, false, true);
					WritePdfText(pPdf, "] ", false);
				}
				str = string.Format("/Italic/{0}", True((int)this.font[i].lFont.lfItalic)?'Y':'N');				
				WritePdfText(pPdf, str, false);
				str = string.Format("/Underline/{0}", True((int)this.font[i].lFont.lfUnderline)?'Y':'N');				
				WritePdfText(pPdf, str, false);
				WritePdfText(pPdf, ">>", false);
				EndPdfObject();
			}

			// write out para attribute objects
			for(i=0; i<this.TotalEles; i++) 
			{
				if(ele[i].type != pc.ClsPdfElem.TypeText)continue;
				// Text elements of one paragraph share a single Layout attribute object. The
				// nearest earlier text element with the same ParaId is searched for, and only the
				// first element of each paragraph writes a new object.
				j = i-1;
				for(; j>=0; j--) 
				{
					if(ele[j].type == pc.ClsPdfElem.TypeText && ele[i].ParaId == ele[j].ParaId)
						break;
				}			
				
				if(j>=0) 
				{
					ele[i].AttribObj = ele[j].AttribObj;
				} 
				else {
					ele[i].AttribObj = BeginPdfObject();
					WritePdfText(pPdf, "<<", false);					
					// Flag bit 0 selects centre and bit 1 right, with centre winning if both are
					// set; flow 2 selects right-to-left writing mode.
					if(True(ele[i].flags & 1)) sType = "Center";
					else if(True(ele[i].flags & 2)) sType = "Right";
					else sType = "Start";
					sWrite = True( ele[i].flow == 2 )? "RlTb":"LrTb";					
					// Indents and spacing are divided by cc.TWIP. StartIndent adds FirstIndent to
					// LeftIndent.
					str = string.Format("/EndIndent {0}/O/Layout/SpaceAfter {1}/SpaceBefore {2}/StartIndent {3}/TextAlign/{4}/TextIndent {5}/WritingMode /{6}",
						FloatToStr((float)ele[i].RightIndent/cc.TWIP),
						FloatToStr((float)ele[i].SpaceAfter/cc.TWIP),
						FloatToStr((float)ele[i].SpaceBefore/cc.TWIP),
						FloatToStr((float)ele[i].LeftIndent/cc.TWIP + (float)ele[i].FirstIndent/cc.TWIP),
						sType,
						FloatToStr((float)ele[i].LeftIndent/cc.TWIP),
						sWrite												
					);
					WritePdfText(pPdf, str, true);
					WritePdfText(pPdf, ">>", false);
					EndPdfObject();
				}						
			}
	
			// Sorting reorders ele and rebuilds the parent/child links, but ParaId values still
			// name pre-sort positions, so ele_table maps an UnsortedIdx to the element's new
			// index.
			SortStructEleTable();

			ele_table = new int[this.TotalEles + 1];

			for(i=0; i<this.TotalEles; i++)
			{
				idx = ele[i].UnsortedIdx;
				ele_table[idx] = i;
			}

			// write structure element table
			op=pPdf.TotalObjects + 1 + this.TotalMcids;

			// op is the number the first element object will get. The TotalMcids run objects are
			// written first, one per iteration of this loop, so element n becomes op + n. This
			// relies on BeginPdfObject numbering objects consecutively after TotalObjects.
			for(i=0; i<this.TotalMcids; i++) 
			{
				n=0;												
				mcid[i].obj = BeginPdfObject();
				bSeen = false;
				if(this.mcid[i].IsNonStruct)
				{
					// A NonStruct run carries only ActualText (empty when suppressed) plus that
					// run's character set, or a single-space Alt when it has no text.
					WritePdfText(pPdf, "<</Type/StructElem/S/NonStruct ",false);
					if (this.mcid[i].ActualText != null && this.mcid[i].ActualText.Length > 0) 
					{
						bSeen = true;
						if(this.mcid[i].SuppressText) WritePdfDict("ActualText", "", 0, true, this.mcid[i].obj);											
						else WritePdfDictU("ActualText", this.mcid[i].ActualText, 0, true, this.mcid[i].obj);											
						NonStructCharSet = this.mcid[i].NonStructCharSet;
						 bSeen=true;
					}
					else WritePdfDict("Alt", " ", 0, true, this.mcid[i].obj);
				}
				else 
				{
					if(this.mcid[i].IsLink)WritePdfText(pPdf, "<</Type/StructElem/S/Link ",false);
					else WritePdfText(pPdf, "<</Type/StructElem/S/Span ",false);
					// k is reset to 0, so unless ActualText is present, the language fallback
					// reads the character set of font 0.
					k=0;

					if(this.mcid[i].SuppressText)
					{
						WritePdfDict("ActualText", "", 0, true, this.mcid[i].obj);	
					}
					else if(this.mcid[i].ActualText != null) 
					{
						WritePdfDictU("ActualText", this.mcid[i].ActualText, 0, true, this.mcid[i].obj);	
						k=this.mcid[i].FontId;	
						str = string.Format("/A {0} 0 R ", this.font[k].AttribObj);
						WritePdfText(pPdf, str, false);					
					}		
					NonStructCharSet = this.font[k].lFont.lfCharSet;
					n = this.mcid[i].lang;
					bSeen=true;
				}

				if(bSeen)
				{
					str="";
					// Lang comes from GetLangId when the run has a language id. Otherwise, or when
					// GetLangId returns an empty string, the character-set number is mapped to a
					// tag, with en-US as the default.
					if(n != 0)str = GetLangId(n);
					if (str=="") 
					{
						if (NonStructCharSet==186) str = "lt-LT";
						else if (NonStructCharSet==136) str = "zh-CN";
						else if (NonStructCharSet==238) str = "pl-PL";							
						else if (NonStructCharSet==130) str = "ko-KR";
						else if (NonStructCharSet==134) str = "zh-CN";
						else if (NonStructCharSet==161) str = "el-GR";
						else if (NonStructCharSet==129) str = "ko-KR";			
						else if (NonStructCharSet==204) str = "ru-RU";
						else if (NonStructCharSet==128) str = "ja-JP";							
						else if (NonStructCharSet==162) str = "tr-TR";
						else if (NonStructCharSet==163) str = "vi-VN";
						else if (NonStructCharSet==177) str = "he-IL";
						else if (NonStructCharSet==178) str = "ar-SA";
						else if (NonStructCharSet==222) str = "th-TH";						
						else str = "en-US";
					}
					WritePdfDict("Lang", str, 0, true, this.mcid[i].obj);	
				}
				
				m = this.mcid[i].page;
				// /K names the marked-content id on its page object, and /P names the paragraph
				// element through ele_table; for example, ParaId 3 sorted to index 5 gives op + 5.
				str = string.Format("/K<</MCID {0} /Pg {1} 0 R /Type/MCR>>", mcid[i].McidNbr, pPdf.pPageObj[m]);
				WritePdfText(pPdf, str, true);
				idx = this.mcid[i].ParaId;
				n = ele_table[idx];
				str = string.Format("/P {0} 0 R ", op + n);
				WritePdfText(pPdf, str, false);					
				WritePdfText(pPdf, ">>", false);
				EndPdfObject();
			}

			ele_table = null;
			// write StructElem objects
			oPart=pPdf.TotalObjects + 1 + this.TotalEles;			

			// oPart is the Part object, which is written right after the TotalEles element objects
			// of this loop.
			for(i=0; i<this.TotalEles; i++) {
				ele[i].obj = BeginPdfObject();
				if(ele[i].type == pc.ClsPdfElem.TypeText) 
				{
					oj = ele[i].parent;
					// Heading level n gives role Hn, text whose parent is a list body becomes
					// LBody, and other text becomes P.
					if(ele[i].HeadingLevel>0) {
						WritePdfText(pPdf, "<</Type/StructElem/S/H",false);
						str = string.Format("{0} ", ele[i].HeadingLevel);
						WritePdfText(pPdf, str, false);
					}
					else if(oj>0 && ele[oj].type == pc.ClsPdfElem.TypeLbody) 
						WritePdfText(pPdf, "<</Type/StructElem/S/LBody ",false);
					else WritePdfText(pPdf, "<</Type/StructElem/S/P ",false);
				}
				else if(ele[i].type == pc.ClsPdfElem.TypeList) WritePdfText(pPdf, "<</Type/StructElem/S/L ",false);
				else if(ele[i].type == pc.ClsPdfElem.TypeLgroup) WritePdfText(pPdf, "<</Type/StructElem/S/L ",false);
				else if(ele[i].type == pc.ClsPdfElem.TypeLbody) WritePdfText(pPdf, "<</Type/StructElem/S/LI ",false);
				else if(ele[i].type == pc.ClsPdfElem.TypeTable) WritePdfText(pPdf, "<</Type/StructElem/S/Table ",false);
				else if(ele[i].type == pc.ClsPdfElem.TypeThead) WritePdfText(pPdf, "<</Type/StructElem/S/THead ",false);
				else if(ele[i].type == pc.ClsPdfElem.TypeTbody) WritePdfText(pPdf, "<</Type/StructElem/S/TBody ",false);
				else if(ele[i].type == pc.ClsPdfElem.TypeTr) WritePdfText(pPdf, "<</Type/StructElem/S/TR ",false);
				else if(ele[i].type == pc.ClsPdfElem.TypeTd) {
					// A cell becomes TH when its row's parent is a THead, otherwise TD.
					oj = ele[i].parent;
					ol = oj > 0 ? ele[oj].parent : -1;

					if(ol >= 0 && ele[ol].type == pc.ClsPdfElem.TypeThead) WritePdfText(pPdf, "<</Type/StructElem/S/TH ",false);
					else WritePdfText(pPdf, "<</Type/StructElem/S/TD ",false);					
				}
				else if(ele[i].type == pc.ClsPdfElem.TypeSect) WritePdfText(pPdf, "<</Type/StructElem/S/Div ",false);
				else WritePdfText(pPdf, "<</Type/StructElem/S/P ",false);

				if(ele[i].type == pc.ClsPdfElem.TypeText) 
				{
					str = string.Format("/A {0} 0 R ", ele[i].AttribObj);
					WritePdfText(pPdf, str, true);
					if(ele[i].FirstMcid >= 0)
					{
						// A single run is referenced directly. Otherwise the runs in
						// FirstMcid..LastMcid are listed, filtered so only those whose ParaId
						// equals this element's pre-sort index appear.
						if(ele[i].FirstMcid == ele[i].LastMcid) 
						{
							m = ele[i].FirstMcid;
							str = string.Format("/K {0} 0 R ", this.mcid[m].obj);
							WritePdfText(pPdf, str, true);
						} 
						else 
						{
							WritePdfText(pPdf, "/K[ ", false);
							for(m=ele[i].FirstMcid; m <= ele[i].LastMcid; m++) 
							{
								idx = ele[i].UnsortedIdx;
								if(this.mcid[m].ParaId != idx)continue;
								str = string.Format("{0} 0 R ", this.mcid[m].obj);
								WritePdfText(pPdf, str, false);
							}
							WritePdfText(pPdf, "]", true);
						}
					}
				} 
				else 
				{
					 // Children are referenced as op + index. The FirstChild..LastChild range is
					 // filtered by parent because it can include elements linked to another
					 // parent.
					 if(ele[i].FirstChild >= 0 && ele[i].LastChild >= ele[i].FirstChild) 
					 {
						n = ele[i].LastChild - ele[i].FirstChild + 1;
						WritePdfText(pPdf, "/K[ ", false);
						for(j=0; j<n; j++) 
						{
							idx = ele[i].FirstChild + j;

							if(ele[idx].parent != i)continue;
							
							str = string.Format("{0} 0 R ", op + idx);
							WritePdfText(pPdf, str, false);
						}
						WritePdfText(pPdf, "]", false);
					}
					
					if(ele[i].type == pc.ClsPdfElem.TypeTd) 
					{
						str = string.Format("/A<</O/Table/Width {0} ", ele[i].width/cc.TWIP);
						WritePdfText(pPdf, str, false);
						if(ele[i].RowSpan > 1) 
						{
							str = string.Format("/RowSpan {0} ", ele[i].RowSpan);
							WritePdfText(pPdf, str, false);
						}							
						if(ele[i].ColSpan > 1) 
						{
							str = string.Format("/ColSpan {0} ", ele[i].ColSpan);
							WritePdfText(pPdf, str, false);
						}							
						if(ele[i].BkColor != WHITE) 
						{							
							WritePdfText(pPdf, "/BackgroundColor[", false);
							WriteColor2((uint)ele[i].BkColor, false, true);
							WritePdfText(pPdf, "] ", false);
						}

						if(ele[i].TextAngle == 90 || ele[i].TextAngle == 270)
						{
							WritePdfText(pPdf, "/WritingMode /TbRl", false);
						}
						if(ele[i].LeftBrdrWidth > 0 || ele[i].RightBrdrWidth > 0 || ele[i].TopBrdrWidth > 0 || ele[i].BotBrdrWidth > 0)
						{							
							// Both arrays use the order top, bottom, left, right, and a side with
							// zero width gets null in BorderColor.
							str = string.Format("/BorderThickness [{0} {1} {2} {3}] ", 
								FloatToStr(ele[i].TopBrdrWidth), 
								FloatToStr(ele[i].BotBrdrWidth), 
								FloatToStr(ele[i].LeftBrdrWidth), 
								FloatToStr(ele[i].RightBrdrWidth));
							WritePdfText(pPdf, str, false);

							WritePdfText(pPdf, "/BorderColor [", false);
							if(ele[i].TopBrdrWidth>0) 
							{
								WritePdfText(pPdf, "[", false);
								WriteColor2((uint)ele[i].TopBrdrColor, false, true);
							   WritePdfText(pPdf, "] ", false);
							}
							else WritePdfText(pPdf, "null ", false);
							if(ele[i].BotBrdrWidth>0) 
							{
								WritePdfText(pPdf, "[", false);
								WriteColor2((uint)ele[i].BotBrdrColor, false, true);
							   WritePdfText(pPdf, "] ", false);
							}
							else WritePdfText(pPdf, "null ", false);
							if(ele[i].LeftBrdrWidth>0) 
							{
								WritePdfText(pPdf, "[", false);
								WriteColor2((uint)ele[i].LeftBrdrColor, false, true);
							   WritePdfText(pPdf, "] ", false);
							}
							else WritePdfText(pPdf, "null ", false);
							if(ele[i].RightBrdrWidth>0) 
							{
								WritePdfText(pPdf, "[", false);
								WriteColor2((uint)ele[i].RightBrdrColor, false, true);
							   WritePdfText(pPdf, "] ", false);
							}
							else WritePdfText(pPdf, "null ", false);
							WritePdfText(pPdf, "] ", false);
						}
						WritePdfText(pPdf, ">>", false);							
					}
				}
				// Top-level elements and those with no parent hang directly under the Part.
				if(ele[i].level==0 || ele[i].parent<0) str = string.Format("/P {0} 0 R ", oPart);
				else str = string.Format("/P {0} 0 R ", op + ele[i].parent);
				WritePdfText(pPdf, str, false);	
				WritePdfText(pPdf, ">>", false);				
				EndPdfObject();
			}
			
			// write out part
			oid = pPdf.TotalObjects + 1 + 1;
			// oid is the Document object that follows this Part. The Part lists every element with
			// level 0 or no parent, matching the /P rule used above.
			BeginPdfObject();
			WritePdfText(pPdf, "<</Type/StructElem/S/Part ", false);
			WritePdfText(pPdf, "/K[ ", false);			
			for(i=0; i<this.TotalEles; i++) 
			{
				if(ele[i].level>0 && ele[i].parent>=0) continue;
				str = string.Format("{0} 0 R ", ele[i].obj);
				WritePdfText(pPdf, str, false);
			}
			WritePdfText(pPdf, "]", true);
			str = string.Format("/P {0} 0 R ", oid);
			WritePdfText(pPdf, str, false);	
			WritePdfText(pPdf, ">>", false);
			EndPdfObject();

			// write out document element
			id = pPdf.TotalObjects + 1 + 1;
			// id is the parent-tree object written after the Document. The TotalPages page arrays
			// follow it, and oj is the root written after them.
			oj = id + 1 + pPdf.TotalPages;

			BeginPdfObject();
			str = string.Format("<</Type/StructElem/S/Document /K {0} 0 R /P {1} 0 R>>", 
				oPart, oj);
			WritePdfText(pPdf, str, true);
			EndPdfObject();

			BeginPdfObject();
			WritePdfText(pPdf, "<</Nums[", false);
			// Keys run consecutively: each page gets a key for its array, then each link run on
			// that page gets its own key. For example, two pages with one link on page 0 give
			// 0→page-0 array, 1→link, 2→page-1 array, and idx ends at 3, which becomes
			// ParentTreeNextKey.
			idx = 0;
			for(i=0; i<pPdf.TotalPages; i++) 
			{
				str = string.Format("{0} {1} 0 R ", idx, id + 1 + i);
				WritePdfText(pPdf, str, false);
				idx++;
				for(j=0; j < this.TotalMcids; j++) 
				{
					if(this.mcid[j].page != i || this.mcid[j].IsLink == false) continue;
					str = string.Format("{0} {1} 0 R ", idx, this.mcid[j].obj);
					WritePdfText(pPdf, str, false);
					idx++;
				}
			}
			WritePdfText(pPdf, "]>>", true);
			EndPdfObject();
		
			// Each page array lists that page's run objects in run-table order.
			for(i=0; i<pPdf.TotalPages; i++) 
			{
				BeginPdfObject();
				WritePdfText(pPdf, "[", false);
				for(j=0; j < this.TotalMcids; j++) 
				{
					if(this.mcid[j].page != i) continue;
					str = string.Format("{0} 0 R ", this.mcid[j].obj);
					WritePdfText(pPdf, str, false);
				}
				WritePdfText(pPdf, "]", true);
				EndPdfObject();
			}

			// The root points to the Document (oid) and the parent tree (id), and its own number
			// is returned.
			oj = BeginPdfObject();
			str = string.Format("<</K {0} 0 R/Type/StructTreeRoot /ParentTree {1} 0 R /ParentTreeNextKey {2}>>",					
				oid, id, idx);
			WritePdfText(pPdf, str, true);
		
			EndPdfObject();
			return oj;
		}

		// sort element table by level
		internal bool SortStructEleTable() 
		{ 
			string[] ele_type = {	"P",    "L",     "L", "LI",   "Table", "THead", "TBody", "TR",   "TD",  "Div" };
			int i, j;			
			int nMaxLevel=0;
			int nLevel1, nLevel2, nLevel3;
			bool bFound;
			bool bSortByLine=true;

			if(bSortByLine) 
			{
				// UnsortedIdx records each element's position before sorting and the links are
				// cleared; the table is then sorted with ClsPdfElemSortByLineAndLevel, and
				// nMaxLevel gets the deepest level.
				for(i=0; i<TotalEles; i++) 
				{
					pc.ClsPdfElem ele1 = ele[i];
					ele1.UnsortedIdx = i;
					if(ele1.level > nMaxLevel) nMaxLevel = ele1.level;
					ele1.parent = ele1.FirstChild = ele1.LastChild = -1;
				}
				if(ele != null) System.Array.Sort<pc.ClsPdfElem>(ele,0, TotalEles, new pc.ClsPdfElemSortByLineAndLevel()); 
			}
			else 
			{	
				for(i=0; i<TotalEles; i++) ele[i].UnsortedIdx = i;
				
				for(i=0; i<TotalEles; i++) 
				{						
					for(j=i+1; j<TotalEles; j++) 
					{
						bool bSwap = false;
						if(ele[j].line < ele[i].line) bSwap=true; 
						else if(ele[j].line == ele[i].line) 
						{ 
							if(ele[j].level < ele[i].level) bSwap = true;
						}
						if(bSwap)
						{
							pc.ClsPdfElem tmp = ele[i];
							ele[i] = ele[j];
							ele[j] = tmp;		

						}
					}
					if(ele[i].level > nMaxLevel) nMaxLevel = ele[i].level;
					ele[i].parent = ele[i].FirstChild = ele[i].LastChild = -1;
				}
			}
			// Levels are linked from the deepest up to 1. For each element, the nearest earlier
			// element one or two levels higher becomes its parent; if none exists, the first
			// search level is lowered step by step down to 0, and level-0 elements get no parent.
			// For example, levels 0,1,2,1 give parents -1,0,1,0 and a child range of 1..3 for
			// element 0, a range that includes element 2.
			for(i = nMaxLevel; i>0; i--) 
			{
				for(j=0; j<this.TotalEles; j++) 
				{
					if(ele[j].level != i)continue;
					nLevel1 = ele[j].level;
					nLevel2 = nLevel1 - 1;
					nLevel3 = nLevel2 - 1;
				
					for(;;) 
					{
						bFound = false;

						for(int k=j-1; k>=0; k--) 
						{
							if(ele[k].level == nLevel2)
								bFound=true;
							else if(ele[k].level == nLevel3) bFound = true;

							if(bFound) 
							{
								if(ele[k].FirstChild == -1)ele[k].FirstChild = j;
								ele[k].LastChild = j;
								ele[j].parent = k;
								break;
							}
						}

						if(bFound) break;

						if(nLevel2 > 0)	nLevel2--;	else break;
					}
				}
			}
			return true;
		}

		int AllocMcid()
		{							
			// The table grows when the next slot would reach MaxMcids: first to 100, then by a
			// quarter with integer math (100→125→156). Both branches keep one spare slot beyond
			// MaxMcids.
			if(this.TotalMcids + 1 >= this.MaxMcids)
			{
				if(this.MaxMcids == 0 || mcid == null)
				{
					this.MaxMcids = 100;
					mcid = new pc.ClsMcid[this.MaxMcids + 1];
				}
				else
				{
					this.MaxMcids = this.MaxMcids * 5/4;
					mcid = ReAlloc(mcid, this.MaxMcids + 1);
				}
			}
			mcid[this.TotalMcids] = new pc.ClsMcid();
			this.TotalMcids++;
			return this.TotalMcids-1;
				
		}


		int AllocEleTable()
		{			
			// Uses the same growth rule as AllocMcid: 100 at first, then a quarter more, plus one
			// spare slot.
			if(this.TotalEles + 1 >= this.MaxEles)
			{
				if(this.MaxEles == 0 || ele == null)
				{
					this.MaxEles = 100;					
					ele = new pc.ClsPdfElem[this.MaxEles + 1];																				
				}
				else
				{
					this.MaxEles = this.MaxEles * 5/4;										
					ele = ReAlloc(ele, this.MaxEles + 1);
				}
			}
			ele[this.TotalEles] = new pc.ClsPdfElem();
			// FirstMcid -1 marks an element with no runs, which WriteStructTreeObject checks for;
			// CellId takes the current ExtCellId.
			ele[this.TotalEles].FirstMcid=-1;	
			ele[this.TotalEles].CellId = ExtCellId;
			TotalEles++;
			return TotalEles-1;
			
		}
		
		/// <summary>
		/// Reads the font's offset table and its table directory, returning the byte offset of the
		/// table whose tag matches name case-insensitively and its length in size. Big-endian
		/// fields are converted with FixShort/FixLong.
		/// </summary>
		int GetFontTablePtr(byte [] FontData, string name, out int size) 
		{
			int i, n;
			int idx= 0;
			int offset;
	
			size=0;
			pc.ClsOffset Offset = new pc.ClsOffset(FontData, ref idx);

			n = FixShort(Offset.NumTables);
			for (i=0; i<n; i++)
			{			
				pc.ClsTableDir TableDir = new pc.ClsTableDir(FontData, ref idx);
				offset = FixLong(TableDir.offset);
				int length = FixLong(TableDir.length);

				if (string.Compare(TableDir.type, name, true)==0) 
				{
					size = length;
					return offset;
				}
			
			}
			// A missing table gives offset 0 and size 0; UpdateInUseGlyphTable treats offset 0 as
			// no table.
			return 0;
		}

		//------------------------------------------------------------------------

		unsafe internal bool AddToGlyphTable(IntPtr hDC, int idx, WORD glyph, WORD chr1, WORD chr2, WORD chr3) 
		{
			// Appends glyph to the used-glyph list of FontFile[idx] with up to three character
			// codes, keeping glyph, MapChar1, MapChar2 and MapChar3 parallel; a glyph already
			// listed is left as is.
			int i;
			int n = FontFile[idx].TotalGlyphs;

			for(i=0; i<n; i++) if(FontFile[idx].glyph[i] == glyph) 
			{
				break;
			}
			if(i<n)return true;
			// All three codes at 0xffff means they are unknown. With a device context, each code
			// from 0 to 65534 is tried until GetGlyphIndex returns this glyph, and if none does,
			// the glyph number itself is stored as the code; without a context, the 0xffff values
			// are stored.
			if (chr1 == 0xffff && chr2 == 0xffff && chr3 == 0xffff)
			{
				if(hDC != IntPtr.Zero)
				{
					// look up a char that maps to this glyph
					for(i=0; i<65535; i++)
					{
						if (GetGlyphIndex(hDC, (ushort)i) == glyph) break;
					}

					if(i<65535) 
					{
						chr1 = (ushort)i;
						chr2 = 0; //UNKOWN
						chr3 = 0; //UNKOWN
					}
					else
					{
						chr1 = glyph;
						chr2 = 0; //UNKOWN
						chr3 = 0; //UNKOWN
					}
				}
			}
			// Growth adds 100 slots to the current count and allocates len + 1 in all four arrays,
			// so they stay the same size.
			if(n+1 >= FontFile[idx].MaxGlyphs) 
			{
				int len = FontFile[idx].TotalGlyphs+100;
			    
				if(FontFile[idx].glyph == null)
				{
					FontFile[idx].glyph = new WORD[len + 1];   
				}
				else
				{
				       FontFile[idx].glyph = this.ReAlloc(FontFile[idx].glyph, len + 1);
			    		    
				}
				if(FontFile[idx].MapChar1 == null)
				{
					FontFile[idx].MapChar1 = new WORD[len + 1];   
				}
				else
				{
					FontFile[idx].MapChar1 = ReAlloc(FontFile[idx].MapChar1, len + 1);
				}
				if(FontFile[idx].MapChar2 == null)
				{
					FontFile[idx].MapChar2 = new WORD[len + 1];   
				}
				else
				{
					FontFile[idx].MapChar2 = ReAlloc(FontFile[idx].MapChar2, len + 1);
				}

				if(FontFile[idx].MapChar3 == null)
				{
					FontFile[idx].MapChar3 = new WORD[len + 1];   
				}
				else
				{
					FontFile[idx].MapChar3= ReAlloc(FontFile[idx].MapChar3, len +1);
				}
				FontFile[idx].MaxGlyphs = len;
			}
			FontFile[idx].glyph[n] = glyph;
			FontFile[idx].MapChar1[n] = chr1;
			FontFile[idx].MapChar2[n] = chr2;
			FontFile[idx].MapChar3[n] = chr3;
			FontFile[idx].TotalGlyphs++;
			return true;
		}

		private bool GetGlyphWidth(int idx, WORD[]glf, int count, int[] pGlyphWidth, bool ReverseOrder) 
		{			
			// FontData is read from FontFile[idx] first because idx is then reused as a byte
			// offset into the font.
			byte[] FontData= FontFile[idx].FontData;
			int FontDataSize= FontFile[idx].FontDataSize;
		
			int i,j,k;
			WORD num_glf;
			int hmtx;
			int size=0;
			int UnitsPerEm= 2048;
			ushort gid;
			uint width;
			// get units per EM

			idx=GetFontTablePtr(FontData, "head", out size);

			// unitsPerEm sits 18 bytes into the head table.
			idx += 18;

			UnitsPerEm = pc.MakeUshort(FontData, ref idx);
			UnitsPerEm =FixShort((ushort)UnitsPerEm);

			// get num glyphs

			j = GetFontTablePtr(FontData, "maxp", out size);

			// numGlyphs sits 4 bytes into the maxp table.
			j += 4;
			k = pc.MakeUshort(FontData, ref j);
			k = FixShort((ushort)k);



			// get hhea table (hmtx contains {uint16 advanceWidth, uint16 leftBearing}
			j = GetFontTablePtr(FontData, "hhea", out size);			
			// numberOfHMetrics sits 34 bytes into the hhea table.
			j = j + 34;
			num_glf = pc.MakeUshort(FontData, ref j);
			num_glf = FixShort(num_glf);

			hmtx = GetFontTablePtr(FontData, "hmtx", out size);
		
			// calc glyph widths
			for(i=0; i<count; i++) 
			{
				gid = glf[i];
				// Glyph ids at or beyond numGlyphs get width -1.
				if(gid >= k) 
				{					
					if(ReverseOrder) pGlyphWidth[count-1-i] = -1;
					else pGlyphWidth[i] = -1;
					continue;
				}

				// Glyphs past numberOfHMetrics share the last metric's advance. Each hmtx record
				// is 4 bytes, so the id is shifted left by 2.
				if(gid >= num_glf) gid =(ushort)( num_glf - 1);
				idx = hmtx + (gid<<2);
				width = pc.MakeUint(FontData, ref idx);
				width = FixLong(width);
				// The record is read as one 32-bit big-endian value, and shifting right by 16
				// keeps its advanceWidth half.
				width >>= 16;
				
				// Widths are scaled to 2048 units per em; for example, advance 500 in a 1000-unit
				// font gives 1024.
				int scaled = MulDiv((int)width, 2048, UnitsPerEm);
				// ReverseOrder fills the output from the end, so input i lands at count-1-i.
				if(ReverseOrder) pGlyphWidth[count-1-i] = scaled;
				else pGlyphWidth[i] = scaled;
			}
			return true;
		}

		unsafe internal bool UpdateInUseGlyphTable(int idx, int[] pGlyphOff, int GlyphCount)
		{
			// Adds the components of composite glyphs to the used-glyph list. pGlyphOff holds each
			// glyph's start within glyf, and the next entry marks its end. The outer loop rereads
			// TotalGlyphs, so components appended here are scanned in turn and nested composites
			// are followed.
			byte[] FontData= FontFile[idx].FontData;
			int i,j,k,l,l2;
			WORD glyph_nbr, comp_nbr;
			short num_contours;
			pc.ClsGlyph Glyph;			
			pc.ClsCompoundGlyph CompoundGlyph;

			const int ARG_1_AND_2_ARE_WORDS = 0x0001;
			const int WE_HAVE_A_SCALE = 0x0008;
			const int MORE_COMPONENTS = 0x0020;
			const int WE_HAVE_AN_X_AND_Y_SCALE = 0x0040;
			const int WE_HAVE_A_TWO_BY_TWO = 0x0080;
		
			// look up glyph table
			l2= GetFontTablePtr(FontData, "glyf", out l);
			// A font without a glyf table has nothing to scan.
			if(l2 == 0)return true;
			ushort flags;
			for(i=0; i<this.FontFile[idx].TotalGlyphs; i++) 
			{
				glyph_nbr = FontFile[idx].glyph[i];
				j = pGlyphOff[glyph_nbr];
				k = pGlyphOff[glyph_nbr + 1] - j;
				j = j + l2;

				Glyph = new pc.ClsGlyph(FontData, ref j);

				num_contours = FixShort(Glyph.NumContours);

				// A non-negative contour count marks a simple glyph, which has no components.
				if(num_contours >= 0) continue;

				// check compound glyphs
				for(; j<l2+pGlyphOff[glyph_nbr + 1]; ) 
				{

					// Each component record starts with flags and a glyph index. The component is
					// added with zero codes before MORE_COMPONENTS is tested, so the last
					// component is kept too.
					CompoundGlyph = new pc.ClsCompoundGlyph(FontData, ref j);
					comp_nbr = FixShort(CompoundGlyph.GlyphIdx);				   

					// A component index outside the font's glyph count stops the scan of this
					// glyph.
					if(comp_nbr >= GlyphCount)break;
					AddToGlyphTable(System.IntPtr.Zero, idx, comp_nbr, 0, 0, 0);
					flags = FixShort(CompoundGlyph.flags);
					if(False(flags & MORE_COMPONENTS)) break;
					
					// Arguments take 4 bytes when ARG_1_AND_2_ARE_WORDS is set, otherwise 2. The
					// transform then takes 8 bytes for a 2×2 matrix, 4 for separate x and y
					// scales, or 2 for one scale.
					if (True(flags & ARG_1_AND_2_ARE_WORDS))// first/second are word sizes
					{
						j = j + 4;
					}
					else
					{
						// first/second are byte sizes
						j = j + 2;
					}
					if(True(flags & WE_HAVE_A_TWO_BY_TWO))
					{
						j = j + 8;     
					}	
					else if(True(flags & WE_HAVE_AN_X_AND_Y_SCALE))
					{
						j = j + 4;     
					}	
					else if(True(flags & WE_HAVE_A_SCALE))
					{
						j = j + 2;
					}
				}		
			}
			return true;
		}
	}
}
