/*
 * Holds the whole state of one PDF conversion: document properties, output options, working
 * compliance and encryption flags, and the growable tables for fonts, pictures, links, fields and
 * marked content. The constructor allocates fixed buffers and calls CommonInit, which builds the
 * dfl, enc, pdo and misc helpers around this instance and sets option defaults. Callers set the
 * public properties, then call PdcStartDoc, which copies those properties into working flags,
 * picks the encryption settings, writes the information object and reserves object numbers.
 * PdcNewTEDoc resets per-document font and picture handles between source documents, and the
 * PdcEndDoc overloads all hand off to a four-argument form.
 */
using static CalvoTia.PD.pc;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;

namespace CalvoTia.PD
{
	public partial class Pdn : COp
	{
		/// <summary>
		/// Document information strings; PdcStartDoc writes each one only when it is non-null and
		/// non-empty, except the two dates, which always go through GetDate.
		/// </summary>
		internal String PropAuthor;
		internal String PropTitle;
		internal String PropProducer;
		internal String PropSubject;
		internal String PropKeywords;
		internal String PropCreDate;
		internal String PropModDate;

		/// <summary>
		/// Option flags behind the public properties; PdcStartDoc reads them once, so the
		/// compliance, tagging and encryption choices it derives from them are fixed when it runs.
		/// </summary>
		internal bool PropCompressText;
		internal bool PropRoundImageData;
		internal bool PropEmbedFonts;
		internal bool PropExactTextPlacement;
		internal bool PropBinaryHint;
		internal bool PropDoCaching;
		internal bool PropMultiDoc;
		internal bool PropClearBknd;
		internal bool PropRC4_128;
		internal bool PropAES_128;
		internal bool PropBookmark;
		internal int PropPictQuality;
		internal bool PropOpenBookmarkPane;
		internal bool PropHyperlink;
		internal bool PropMacCompatible;
		/// <summary>
		/// Only the bits inside mask 0x3c of this value are carried into PermFlagsOrg by
		/// PdcStartDoc.
		/// </summary>
		internal int PropPermFlags;
		internal int PropZoomFactor;
		internal int PropCharScale;
		internal String PropUserPassword;
		internal String PropOwnerPassword;
		internal bool PropPdfA;
		internal bool PropPdfA3;
		internal bool PropPdfUA;
		internal bool PropPdfA1b;
		internal bool PropPdfA2b;
		internal bool PropTagged;
		internal bool PropDebug;
		internal bool PropMinimizeFileSize;
		internal bool PropNoScaling;
		internal bool PropDuplexShort;
		internal bool PropDuplexLong;

		internal bool InIE;
		internal bool InServer;

		/// <summary>
		/// Working compliance flags derived in PdcStartDoc from the Prop flags after a cascade; for
		/// example, setting only PdfA3Compliant ends with PdfA3, PdfA2b, PdfA and PdfA1b all true.
		/// </summary>
		internal bool PdfA;
		internal bool PdfA3;
		internal bool PdfUA;
		internal bool PdfA1b;
		internal bool PdfA2b;
		internal bool tagged;

		internal int CurMCID;
		internal int TagArtifact;

		internal StrHandleTable[] HandleTable;
		internal int HandleTableSize;

		internal StrMetaObject[] MetaObject;

		/// <summary>
		/// Each Total/Max pair here and below holds the used count and the capacity of the array
		/// above it; PdcAddRadioRec shows the growth rule, where capacity becomes count plus ten.
		/// </summary>
		internal ClsMcid[] mcid;
		internal int TotalMcids;
		internal int MaxMcids;

		internal ClsPdfElem[] ele;
		internal int CurEleLastLine = 0;
		internal int TotalEles;
		internal int MaxEles;

		internal ClsPdfFont[] font;
		internal int PrevEleTotalLines = 0;
		internal int TotalFonts;
		internal int MaxFonts;
		internal byte[] ExtFontData;

		internal ClsPdfPict[] pict;
		internal int TotalPicts;
		internal int MaxPicts;
		internal int TerPictId;
		internal int SubPictId;
		internal int PictXparentId;
		internal bool PictXparent;
		internal int PictXparentColor;

		internal ClsEmbedFile[] EmbedFile;
		internal int TotalEmbedFiles;
		internal int MaxEmbedFiles;
    
		internal ClsPatObject[] PatObject;
		internal int TotalPatObjects;
		internal int MaxPatObjects;

		internal ClsFontFile[] FontFile;
		internal int TotalFontFiles;
		internal int MaxFontFiles;
		
		internal int ExtFontId;
		internal int ExtExpand;
		internal int ExtBaseHeight;
		internal int ExtScaleX;
		internal int ExtLang;
		internal int ExtCellId;
		internal int ExtTwipsSize;
		internal int ExtLinkIdx;
		internal int ExtYAdj;

		internal bool ExtIsLink;
		internal bool ExtHideText;

		internal String ExtAltText;
		internal int ExtAltTextCharSet;
		internal uint ExtTextBkColor;

		internal int[] LangCode;
		internal String[] LangId;
		internal int TotalLangCodes;

		/// <summary>
		/// Masked permission bits from PropPermFlags, with ALG_TYPE_STREAM added when AES is chosen
		/// and bit 0x04 of PropPermFlags is set.
		/// </summary>
		internal uint PermFlagsOrg;

		/// <summary>
		/// Set together by PdcStartDoc: encrypt is true only when a password is present, and
		/// EncKeyLen stays 5 unless one of the 128-bit options is chosen, in which case it is 16.
		/// </summary>
		internal bool encrypt;
		internal bool DoAes;
		internal int ObjEnc;
		internal int ObjMeta;
		internal int EncKeyLen;
		/// <summary>
		/// Fixed sizes from the constructor: 32 bytes for each password string and 16 bytes for the
		/// file id and the key.
		/// </summary>
		internal byte[] OwnerString;
		internal byte[] UserString;
		internal byte[] FileId;
		internal byte[] EncKey;

		IntPtr hRefDC;
		IntPtr hMetaDC;
		Graphics MetaGr;
		Metafile metafile;
		internal String OutFile;

		private String creator;

		/// <summary>
		/// Starts true in both the constructor and CommonInit.
		/// </summary>
		internal bool eval;
		internal bool expired;
		internal int EvalDaysRemaining;
		internal int EvalDaysUsed;
		internal int LicenseYYMM;
		internal String LicKey;
		internal int EvalCounter;

		internal bool ClipSet;
		/// <summary>
		/// Starts at -1, while ClipSet starts false.
		/// </summary>
		internal int ClipY2;

		/// <summary>
		/// Twenty-slot coordinate history; PdcStartDoc fills every slot with 999999 and resets
		/// HistIdx to 0 for each new document.
		/// </summary>
		internal int[] HistX;
		internal int[] HistY;

		internal int PageWidth;
		internal int PageHeight;

		internal int WinOrgX;
		internal int WinOrgY;
		internal int VpOrgX;
		internal int VpOrgY;
		internal int WinExtX;
		internal int WinExtY;
		internal int VpExtX;
		internal int VpExtY;

		internal int MetafileNo;
		/// <summary>
		/// Replaced with a new ClsPdfOut on every PdcStartDoc; its TotalObjects counter hands out
		/// the object numbers reserved for ObjResource and ObjPageTable.
		/// </summary>
		internal ClsPdfOut pPdf;
		internal int ObjInfo;
		internal int ObjRoot;
		internal int ObjPages;

		internal int MoveToX;
		internal int MoveToY;
		internal int StartX;
		internal int StartY;

		internal float CurTx;
		internal float CurTy;
		internal float CurSx;
		internal float CurSy;

		internal float MetaSx;
		internal float MetaSy;
		internal int CurMapMode;

		internal float PageTx;
		internal float PageTy;
		internal float PageSx;
		internal float PageSy;

		internal StrPdfBkm[] PdfBkm;
		internal int TotalPdfBkms;
		internal int MaxPdfBkms;

		internal StrPdfHlink[] PdfLnk;
		int TotalPdfLnks;
		int MaxPdfLnks;
		int PageFirstLnk;
		String LinkBase;

		internal StrPdfRadio[] PdfRadio;
		internal int TotalPdfRadios;
		internal int MaxPdfRadios;

		internal StrPdfField[] PdfField;
		internal int TotalPdfFields;
		internal int MaxPdfFields;
		internal int PageFirstField;
		internal bool InField;
		internal int FieldX;
		internal int FieldY;
		internal int FieldBeginStateCount;

		internal bool[] AlphaUsed;
		
		//PDF Signature info
		internal int ByteRangeLen1; 
		internal int ByteRangeLen2;
		internal int ByteRangeOff2;
		internal int SignContentStrLen;
		internal bool played;
    
		internal short[] WebRecY;
		internal int WebRecCount;
		internal int WebBandWidth;
		internal int WebBandHeight;
		internal int WebBandLimitHeight;
		internal int WebExtraWidth;
		internal int WebDestWidth;
		internal int WebDestHeight;

		internal bool InWebHpn;
		internal bool FilterHpnRecords;
		internal int WebBandNo;
		internal int WebPageBandNo;

		internal int PathFlag;
		internal bool PathWritten;
		internal bool WritingPath;
		internal bool PathEndWritten;
		internal XFORM CurXm;
		internal XFORM PathBeginXm;
		
		internal bool IntersectClipRect;
		internal RECT ClipRect;

		internal bool CropPict;

		internal int PdcFlags;
		internal int PdcOpFlags;
		
		/// <summary>
		/// Read from the screen device context in PdcStartDoc using the LOGPIXELSX and LOGPIXELSY
		/// indexes.
		/// </summary>
		internal int ScrResX;
		internal int ScrResY;
		internal int RealDpiX;
		internal int RealDpiY;
		internal int HistIdx;
		internal uint CurBrushIdx;

		internal bool WriteMatrix;
		internal int MetaLogResY;
		internal int MetaLogResX;
		internal float MetaDevResX;
		internal float MetaDevResY;
		internal bool ForceCrLf;

		internal int NestedLevel;

		internal bool debug;
		internal int RecNo;
		internal EmfPlusRecordType RecType;
		internal int ObjContent;
		internal int ObjResource;
		internal int ObjPageTable;
		/// <summary>
		/// Array of 50 slots allocated once in the constructor and not grown in this code.
		/// </summary>
		internal ClsState[] state;
		internal bool InDrawEval;
		internal int LastError;
		internal String LastMsgText;

		internal RGBQUAD[] SysColor;
		internal int MaxSysColors;

		/// <summary>
		/// These start as -1, an empty string and -1, none of which is a valid array index or
		/// character set taken from a real font.
		/// </summary>
		private int PrevFontFileIdx;
		private String PrevFontTypeFace;
		private int PrevFontCharSet;


		/// <summary>
		/// Allocates the fixed-size buffers and sets the evaluation and history defaults, then
		/// calls CommonInit last, so the helpers it creates see these fields already set.
		/// </summary>
		public Pdn()
		{
			ExtFontData = null;

			OwnerString = new byte[32];
			UserString = new byte[32];
			FileId = new byte[16];
			EncKey = new byte[16];

			hMetaDC = (IntPtr)0;

			OutFile = "";
			creator = "Contoso Software, Inc. - pdn";
			eval = true;
			expired = false;
			EvalDaysRemaining = 15;
			EvalDaysUsed = 0;
			LicenseYYMM = 0;
			LicKey = "XXXXX-XXXXX-XXXXX";
			EvalCounter = 0;

			ClipSet = false;
			ClipY2 = -1;

			HistX = new int[20];
			HistY = new int[20];

			AlphaUsed = new bool[256];

			NestedLevel = 0;

			debug = false;
			RecNo = 0;

			state = new ClsState[50];

			PrevFontFileIdx = -1;
			PrevFontTypeFace = "";
			PrevFontCharSet = -1;
            e = this;
			CommonInit();
		}

		/// <summary>
		/// All four helpers are constructed before any SetRef call runs, so when SetRef runs on one
		/// of them, the other three are already assigned; keep that order if you add a helper.
		/// </summary>
		void CommonInit()
		{
			dfl = new CDfl(this);
			enc = new CEnc(this);
			pdo = new CPdo(this);
			misc = new CMisc(this);
			dfl.SetRef();
			enc.SetRef();
			pdo.SetRef();
			misc.SetRef();
			
			eval = true;
			PropMacCompatible = false;
			PropOwnerPassword = "";
			PropUserPassword = "";
			PropPermFlags = 0;
			// The zoom default comes from a shared constant rather than a literal.
			PropZoomFactor = UNICHAR_DEF_WIDTH;
			PropCharScale = 100;

			PropBookmark = true;
			PropPictQuality = 3;
			PropOpenBookmarkPane = true;
			PropHyperlink = true;
			PropEmbedFonts = false;
			PropExactTextPlacement = false;
			PropBinaryHint = false;
			PropDoCaching = true;
			PropMultiDoc = false;
			PropClearBknd = true;
			PropRC4_128 = false;
			PropAES_128 = false;
			PropRoundImageData = true;
			PropPdfA = false;
			PropPdfA3 = false;
			PropPdfUA = false;
			PropPdfA1b = false;
			PropPdfA2b = false;
			PropClearBknd = true;
			PropTagged = false;
			PropDebug = false;
			PropNoScaling = false;
			PropDuplexShort = false;
			PropDuplexLong = false;
			PropMinimizeFileSize = false;

			LinkBase = "";
			// Twenty fixed colour slots, indexed 0 to 19 by the SetSysColor calls below; an index
			// past 19 would throw.
			MaxSysColors = 20;
			SysColor = new RGBQUAD[MaxSysColors];

			SetSysColor(0, 0);    // black
			SetSysColor(1, 0xffffff);   // white
			SetSysColor(2, 0xff);   // red
			SetSysColor(3, 0xff00);   // green
			SetSysColor(4, 0xffff);   // yellow
			SetSysColor(5, 0xff0000);   // blue
			SetSysColor(6, 0xff00ff);   // magenta
			SetSysColor(7, 0xffff00);   // cyan
			SetSysColor(8, 0x808080);   // dkgray
			SetSysColor(9, 0xc0c0c0);   // ltgray
			SetSysColor(10, 0x80);   // maroon
			SetSysColor(11, 0x8000);  // dkgreen
			SetSysColor(12, 0x8080);  // olive
			SetSysColor(13, 0x800000); // navy
			SetSysColor(14, 0x800080); // purple
			SetSysColor(15, 0x808000); // teal
			SetSysColor(16, 0xc0dcc0); // money green
			SetSysColor(17, 0xf0c8a4); // sky blue
			SetSysColor(18, 0xf0fbff); // cream
			SetSysColor(19, 0xa4a0a0); // medium gray
		}

		/// <summary>
		/// Unpacks a colour stored with red in the low byte, green in the middle byte and blue in
		/// the high byte. For example, 0xff0000 gives red 0, green 0 and blue 255, and 0x80 gives
		/// red 128. A fresh RGBQUAD is stored at each call, so rgbReserved keeps its default.
		/// </summary>
		internal void SetSysColor(int idx, int clr)
		{
			SysColor[idx] = new RGBQUAD();
			SysColor[idx].rgbRed = (byte)(clr&0xff);
			SysColor[idx].rgbGreen = (byte)((clr>>8)&0xff);
			SysColor[idx].rgbBlue = (byte)((clr>>16)&0xff);
		}

		protected void Dispose(bool disposing)
		{
		}

		//////////////////////////////
		// Document Header Properties
		//////////////////////////////
		[Category("Document Header")]
		[Description("Author")]
		public String Author
		{
			get { return PropAuthor; }
			set { PropAuthor = value; }
		}
		[Category("Document Header")]
		[Description("Title")]
		public String Title
		{
			get { return PropTitle; }
			set { PropTitle = value; }
		}
		[Category("Document Header")]
		[Description("Producer")]
		public String Producer
		{
			get { return PropProducer; }
			set { PropProducer = value; }
		}
		[Category("Document Header")]
		[Description("Subject")]
		public String Subject
		{
			get { return PropSubject; }
			set { PropSubject = value; }
		}
		[Category("Document Header")]
		[Description("Keywords")]
		public String Keywords
		{
			get { return PropKeywords; }
			set { PropKeywords = value; }
		}
		[Category("Document Header")]
		[Description("Creation Date")]
		public String CreDate
		{
			get { return PropCreDate; }
			set { PropCreDate = value; }
		}
		[Category("Document Header")]
		[Description("Modification Date")]
		public String ModDate
		{
			get { return PropModDate; }
			set { PropModDate = value; }
		}

		//////////////////////////////
		// Security Properties
		//////////////////////////////
		[Category("Security")]
		[Description("Permission flags")]
		public int PermFlags
		{
			get { return PropPermFlags; }
			set { PropPermFlags = value; }
		}
		[Category("Security")]
		[Description("Zoom factor (1000 equal no zoom)")]
		public int ZoomFactor
		{
			get { return PropZoomFactor; }
			set { PropZoomFactor = value; }
		}
		[Category("Security")]
		[Description("Character scaling percentage")]
		public int CharScale
		{
			get { return PropCharScale; }
			set { PropCharScale = value; }
		}
		[Category("Security")]
		[Description("Permission flags")]
		public String UserPassword
		{
			get { return PropUserPassword; }
			set { PropUserPassword = value; }
		}
		[Category("Security")]
		[Description("Permission flags")]
		public String OwnerPassword
		{
			get { return PropOwnerPassword; }
			set { PropOwnerPassword = value; }
		}

		//////////////////////////////
		// Operating Mode Properties
		//////////////////////////////
		[Category("Operating Mode")]
		[Description("Compress text in PDF file")]
		public bool CompressText
		{
			get { return PropCompressText; }
			set { PropCompressText = value; }
		}
		[Category("Operating Mode")]
		[Description("Round up image bits for better compression")]
		public bool RoundImageData
		{
			get { return PropRoundImageData; }
			set { PropRoundImageData = value; }
		}
		[Category("Operating Mode")]
		[Description("Embed Fonts")]
		public bool EmbedFonts
		{
			get { return PropEmbedFonts; }
			set { PropEmbedFonts = value; }
		}
		[Category("Operating Mode")]
		[Description("Exact text placment")]
		public bool ExactTextPlacement
		{
			get { return PropExactTextPlacement; }
			set { PropExactTextPlacement = value; }
		}
		[Category("Operating Mode")]
		[Description("Create bookmarks")]
		public bool Bookmark
		{
			get { return PropBookmark; }
			set { PropBookmark = value; }
		}
		[Category("Operating Mode")]
		[Description("Open the bookmark pane when PDF is displayed")]
		public bool OpenBookmarkPane
		{
			get { return PropOpenBookmarkPane; }
			set { PropOpenBookmarkPane = value; }
		}
		[Category("Operating Mode")]
		[Description("Create hyperlinks")]
		public bool Hyperlink
		{
			get { return PropHyperlink; }
			set { PropHyperlink = value; }
		}
		[Category("Error detection")]
		[Description("enable debug logging")]
		public bool Debug
		{
			get { return PropDebug; }
			set { PropDebug = value; }
		}
		[Category("Error detection")]
		[Description("Minimize the file size")]
		public bool MinimizeFileSize
		{
			get { return PropMinimizeFileSize; }
			set { PropMinimizeFileSize = value; }
		}
		[Category("Operating Mode")]
		[Description("Produce PDF/A compliant pdf")]
		public bool PdfACompliant
		{
			get { return PropPdfA; }
			set { PropPdfA = value; }
		}
		[Category("Operating Mode")]
		[Description("Produce PDF/A-3 compliant pdf")]
		public bool PdfA3Compliant
		{
			get { return PropPdfA3; }
			set { PropPdfA3 = value; }
		}
		[Category("Operating Mode")]
		[Description("Produce PDF/UA compliant pdf")]
		public bool PdfUACompliant
		{
			get { return PropPdfUA; }
			set { PropPdfUA = value; }
		}
		[Category("Operating Mode")]
		[Description("Produce PDF-A1b compliant pdf")]
		public bool PdfA1bCompliant
		{
			get { return PropPdfA1b; }
			set { PropPdfA1b = value; }
		}
		[Category("Operating Mode")]
		[Description("Produce PDF-A2b compliant pdf")]
		public bool PdfA2bCompliant
		{
			get { return PropPdfA2b; }
			set { PropPdfA2b = value; }
		}
		[Category("Operating Mode")]
		[Description("Picture quality, 1=lowest, 5=highest, 3=default")]
		public int PictQuality
		{
			get { return PropPictQuality; }
			set { PropPictQuality = value; }
		}
		[Category("Operating Mode")]
		[Description("Generate tagged pdf file")]
		public bool TaggedPdf
		{
			get { return PropTagged; }
			set { PropTagged = value; }
		}
		[Category("Operating Mode")]
		[Description("Produce Mac compatible PDF File.")]
		public bool MacCompatible
		{
			get { return PropMacCompatible; }
			set { PropMacCompatible = value; }
		}
		[Category("Operating Mode")]
		[Description("Write binary hint to the pdf file.")]
		public bool BinaryHint
		{
			get { return PropBinaryHint; }
			set { PropBinaryHint = value; }
		}
		[Category("Operating Mode")]
		[Description("Cache the pdf data before final output.")]
		public bool DoCaching
		{
			get { return PropDoCaching; }
			set { PropDoCaching = value; }
		}
		[Category("Operating Mode")]
		[Description("Don't scale the document for printing")]
		public bool NoScaling
		{
			get { return PropNoScaling; }
			set { PropNoScaling = value; }
		}
		[Category("Operating Mode")]
		[Description("Enable duplex printing at the short edge")]
		public bool DuplexShort
		{
			get { return PropDuplexShort; }
			set { PropDuplexShort = value; }
		}
		[Category("Operating Mode")]
		[Description("Enable duplex printing at the long edge")]
		public bool DuplexLong
		{
			get { return PropDuplexLong; }
			set { PropDuplexLong = value; }
		}
		[Category("Operating Mode")]
		[Description("Using multiple TE documents to create one PDF document.")]
		public bool MultiDoc
		{
			get { return PropMultiDoc; }
			set { PropMultiDoc = value; }
		}
		[Category("Operating Mode")]
		[Description("Clear page background.")]
		public bool ClearBknd
		{
			get { return PropClearBknd; }
			set { PropClearBknd = value; }
		}
		[Category("Operating Mode")]
		[Description("Enable RC4 128 bit encryption when password is specified.")]
		public bool RC4_128
		{
			get { return PropRC4_128; }
			set { PropRC4_128 = value; }
		}
		[Category("Operating Mode")]
		[Description("Enable RC4 128 bit encryption when password is specified.")]
		public bool AES_128
		{
			get { return PropAES_128; }
			set { PropAES_128 = value; }
		}
		[Category("Operating Mode")]
		[Description("Control to be hosted inside IE")]
		public bool InWebPage
		{
			get { return InIE; }
			set { InIE = value; }
		}
		[Category("Operating Mode")]
		[Description("Control to be hosted in a server app")]
		public bool InWebServer
		{
			get { return InServer; }
			set { InServer = value; }
		}
		[Category("Licensing")]
		[Description("License Key")]
		public String LicenseKey
		{
			// The getter always returns an empty string, so a key set here cannot be read back;
			// the setter passes the value straight to SetLicenseKey.
			get { return ""; }
			set { SetLicenseKey(value); }
		}

		/// <summary>
		/// Prepares a new output document. It returns false at once if DrawEval fails, and false
		/// after setup if PdfNewDoc fails. Otherwise it writes the information object, the optional
		/// metadata object, and two reserved object numbers, then returns true.
		/// </summary>
		public bool PdcStartDoc(String OutputFile)
		{
			if (!DrawEval())
			{
				return false;
			}

			//...... Initialization .............
			IntPtr hScrDC = Win32.GetDC(IntPtr.Zero);
			// The screen DC is released right after reading both resolutions, so no handle stays
			// open past this block.
			ScrResX = Win32.GetDeviceCaps(hScrDC, 88);   // LOGPIXELSX
			ScrResY = Win32.GetDeviceCaps(hScrDC, 90);   // LOGPIXELSY
			Win32.ReleaseDC(IntPtr.Zero, hScrDC);

			OutFile = OutputFile;
			// PdcFlags is reset to its initial value on every start, so flags from an earlier
			// document do not carry over.
			PdcFlags = PdcInitFlags;
			Assembly asm = Assembly.GetExecutingAssembly();
			Version ver = asm.GetName().Version;

			PdfA1b = PropPdfA1b;
			PdfA = PropPdfA;
			PdfA2b = PropPdfA2b;
			PdfA3 = PropPdfA3;
    	PdfUA = PropPdfUA;
			// The cascade runs from newest to oldest level. PdfA3 implies PdfA2b, PdfA2b implies
			// PdfA, and PdfA implies PdfA1b. The second PdfA3 check repeats the first and changes
			// nothing.
			if (PdfA3)
			{
				PdfA2b = true;
			}
			if (PdfA2b)
			{
				PdfA = true;
			}
			if (PdfA3)
			{
				PdfA2b = true;
			}
			if (PdfA)
			{
				PdfA1b = true;
			}

			tagged = PropTagged;
			// Accessible output forces tagging on.
			if (PdfUA)
			{
				tagged = true;
			}
			// This writes the property field itself, not a working copy, so font embedding stays
			// on for later documents on this instance even after TaggedPdf is turned off.
			if (tagged)
			{
				PropEmbedFonts = true;
			}
			// Clearing both passwords here makes the test below false, so archival or accessible
			// output is never encrypted, whatever passwords were set.
			if (PdfA || PdfA1b || PdfUA)
			{
				PropEmbedFonts = true;
				PropUserPassword = "";
				PropOwnerPassword = "";
			}
			pPdf = new ClsPdfOut();
			// For example, a PropPermFlags of 0xFF gives a PermFlagsOrg of 0x3C, and 0x04 gives
			// 0x04.
			PermFlagsOrg = (uint)(PropPermFlags & 0x3c);
			// The file id is set before the password strings are built, and it is set whether or
			// not encryption follows.
			enc.SetFileId();
			if (PropOwnerPassword.Length > 0 || PropUserPassword.Length > 0)
			{
				DoAes = false;
				EncKeyLen = 5;
				// AES is checked first, so it wins when both AES_128 and RC4_128 are set. With
				// neither set, DoAes is false and the key stays 5 bytes.
				if (PropAES_128)
				{
					DoAes = true;
					EncKeyLen = 16;
					if (True(PropPermFlags & 0x04))
					{
						PermFlagsOrg |= ALG_TYPE_STREAM;
					}
				}
				else if (PropRC4_128)
				{
					DoAes = false;
					EncKeyLen = 16;
				}
				enc.SetPasswordStrings(PropOwnerPassword, PropUserPassword);
				encrypt = true;
			}
			else
			{
				encrypt = false;
			}

			//..... Common Startup ..........
			ExtFontId = -1;
			ExtExpand = 0;
			ExtScaleX = 0;
			ExtLang = 0;
			ExtBaseHeight = 0;

			// Start A New Document
			if (!PdfNewDoc())
			{
				return false;
			}

			//.................... Write Header Infomation ............
			ObjInfo = BeginPdfObject();
			BeginPdfDict();
			if (PropAuthor != null && PropAuthor.Length > 0)
			{
				WritePdfDict("Author", PropAuthor, 0, true, ObjInfo);
			}
			if (PropTitle != null && PropTitle.Length > 0)
			{
				WritePdfDict("Title", PropTitle, 0, true, ObjInfo);
			}
			if (PropSubject != null && PropSubject.Length > 0)
			{
				WritePdfDict("Subject", PropSubject, 0, true, ObjInfo);
			}
			if (PropProducer != null && PropProducer.Length > 0)
			{
				WritePdfDict("Producer", PropProducer, 0, true, ObjInfo);
			}
			if (PropKeywords != null && PropKeywords.Length > 0)
			{
				WritePdfDict("Keywords", PropKeywords, 0, true, ObjInfo);
			}
			// Both dates are written even when the properties are null or empty; whatever GetDate
			// returns for that case is what appears.
			WritePdfDict("CreationDate", GetDate(PropCreDate, true), 0, true, ObjInfo);
			WritePdfDict("ModDate", GetDate(PropModDate, true), 0, true, ObjInfo);
			// The assembly version string is appended directly to the creator text, with no
			// separator between them.
			WritePdfDict("Creator", creator + ver.ToString(), 0, true, ObjInfo);
			EndPdfDict();
			EndPdfObject();

			// ObjMeta of -1 marks that no metadata object was written. Only archival and
			// accessible output has one.
			if (PdfA || PdfA1b || PdfUA)
			{
				// The metadata object gets the same fields as the information object, including
				// the raw date properties rather than the GetDate results.
				ObjMeta = WriteMetaObject(PropAuthor, PropProducer, PropTitle, PropSubject, PropKeywords, PropCreDate, PropModDate);
			}
			else
			{
				ObjMeta = -1;
			}

			/* Pdf resource object */
			pPdf.TotalObjects += 1;
			ObjResource = pPdf.TotalObjects;

			/* Pdf pagetable object */
			pPdf.TotalObjects += 1;
			ObjPageTable = pPdf.TotalObjects;
			// The 999999 value fills every history slot for the new document.
			for (int i = 0; i < 20; i++)
			{
				HistX[i] = 999999;
				HistY[i] = 999999;
			}
			HistIdx = 0;
			// Runs last, after the page table number is reserved.
			GetRealDpiMeta();

			return true;
		}

		////////////////////////////////////////////////////////////////
		//
		////////////////////////////////////////////////////////////////
		public bool PdcAddRadioRec(int left, int right, int top, int bottom)
		{
			// Grows the array when it is full. For example, with 0 used and capacity 0, capacity
			// becomes 10 and the array is allocated with 11 elements; the eleventh add raises
			// capacity to 20.
			if (TotalPdfRadios + 1 > MaxPdfRadios)
			{
				MaxPdfRadios = TotalPdfRadios + 10;
				// The first allocation uses new, and later growth goes through ReAlloc, whose
				// result replaces the array.
				if (PdfRadio == null)
					PdfRadio = new StrPdfRadio[MaxPdfRadios + 1];
				else
					PdfRadio = ReAlloc(PdfRadio, MaxPdfRadios + 1);
			}
			PdfRadio[TotalPdfRadios].left = left;
			PdfRadio[TotalPdfRadios].right = right;
			PdfRadio[TotalPdfRadios].top = top;
			PdfRadio[TotalPdfRadios].bottom = bottom;
			// The count goes up only after all four edges are stored, so the new slot is complete
			// before it is counted.
			TotalPdfRadios += 1;
			return true;
		}

		////////////////////////////////////////////////////////////////
		//
		////////////////////////////////////////////////////////////////
		public bool PdcNewTEDoc()
		{
			// Reset Font, Sequence of Get/Free, new TE doc can use more than one TE Font
			for (int i = 0; i < TotalFontFiles; i++)
			{
				for (int j = 0; j < FontFile[i].TotalExtFonts; j++)
				{
					// Setting an entry to -1 clears only the external font handle; the font file
					// entry and its count stay, so fonts already collected are reused.
					FontFile[i].ExtFont[j] = -1;
				}
			}

			// Reset Image , Sequence of Get/Free, new TE doc can use more than one TE Image
			for (int i = 0; i < TotalPicts; i++)
				pict[i].TerPict = pict[i].SubPict = 0;

			// Continues the line numbering after the last document. For example, if CurEleLastLine
			// is 41, the next document's lines are offset from 42.
			PrevEleTotalLines = CurEleLastLine + 1;
			return true;
		}

		////////////////////////////////////////////////////////////////
		//
		////////////////////////////////////////////////////////////////
		public bool PdcEndDoc()
		{
			byte[] dummy1;
			String dummy2;
			return PdcEndDoc(false, out dummy1, false, out dummy2);
		}

		/// <summary>
		/// Passes true as the first flag, so the full overload fills the byte buffer.
		/// </summary>
		public bool PdcEndDoc(out byte[] buffer)
		{
			String dummy2;
			return PdcEndDoc(true, out buffer, false, out dummy2);
		}

		/// <summary>
		/// Passes true as the third flag, so the full overload fills the string buffer, and the
		/// byte output is discarded.
		/// </summary>
		public bool PdcEndDoc(out String buffer)
		{
			byte[] dummy1;
			return PdcEndDoc(false, out dummy1, true, out buffer);
		}
	}
}
