/*
 * Finishes a PDF in the shared output buffer held by pPdf, and starts each page's content.
 * PdcEndDoc first writes the font, pattern, image and embedded-file objects, then the resource
 * dictionary, page tree, outlines, links, encryption, color profile, structure tree and form
 * fields, and then the catalog, signature dictionaries, xref table and trailer. At the end it
 * returns the result as bytes, a string or a saved file. Signing takes two passes: PdcEndDoc
 * reserves blank space in each signature dictionary and records its offset and length in PdfField,
 * and InsertSignature later patches /ByteRange, /Contents and the hex signature into that space.
 * PdcStartPage resets the per-page drawing state and writes the opening page transform.
 */
using System;

namespace CalvoTia.PD
{
public partial class Pdn : COp
{
	/// <summary>
	/// Returns false only when neither output flag is set and PdcSaveFile(OutFile) also fails.
	/// Font, pattern and image objects are written first because the resource dictionary lists
	/// their object numbers.
	/// </summary>
	internal bool PdcEndDoc(bool DoOutBytes, out byte[] OutBytes, bool DoOutStr, out string OutStr)
	{
int i, ind;
byte[] d;
string s;
bool ret;
// p carries the buffer, write position, indent, object count, page object numbers and object
// offsets used by every write below.
pc.ClsPdfOut p = pPdf;
int ObjAF = -1;
int ObjColorProfile = -1, ObjStruct = -1, ObjAcroForm = -1;
int oId;
OutBytes = null;
OutStr = null;

// write font objects

IntPtr dc = Win32.GetDC(IntPtr.Zero);

// The screen device context obtained just above is shared by every WriteFontObjects call and is
// released as soon as the loop ends.
for (i = 0; i < TotalFonts; i++)
  font[i].obj = WriteFontObjects(i, dc);

Win32.ReleaseDC(IntPtr.Zero, dc);

for (i = 0; i < TotalPatObjects; i++)
  PatObject[i].ObjNbr = WritePatternObject(i);


// write image objects

for (i = 0; i < TotalPicts; i++)
  pict[i].obj = WritePictObject(i);

// write embed files


if (TotalEmbedFiles > 0)
  {
  // The /AF array written next refers to each entry's FileSpecObj, so the file data is written
  // before it.
  for (i = 0; i < TotalEmbedFiles; i++)
    WriteEmbedFileData(i);

  // ObjAF stays -1 when there are no embedded files, which keeps /AF and the /Names tree out of
  // the catalog.
  ObjAF = BeginPdfObject();
  WritePdfText(p, "[", false);

  for (i = 0; i < TotalEmbedFiles; i++)
    {
    s = String.Format("{0} 0 R ", EmbedFile[i].FileSpecObj);
    WritePdfText(p, s, false);
    }

  WritePdfText(p, "]", true);
  EndPdfObject();
  }

// write resource dictionary

BeginPdfObject2(ObjResource);
// The object is written under the existing number ObjResource, whereas BeginPdfObject returns a
// newly assigned number.
WritePdfText(p, "<<", true);
p.indents += 2;
WritePdfText(p, "/ProcSet [/PDF/Text/ImageC/ImageB]", true);
WritePdfText(p, "/Font << ", false);

p.indents += 2;
for (i = 0; i < TotalFonts; i++)
  {
  // Font i is named /F{i}; for example, font 2 stored as object 15 gives "/F2 15 0 R". The last
  // entry passes false so that the closing ">>" stays on its line.
  s = String.Format("/F{0} {1} 0 R", i, font[i].obj);
  WritePdfText(p, s, i != (TotalFonts - 1));
  }

p.indents -= 2;
WritePdfText(p, ">>", true);

if(TotalPatObjects > 0)
  {
  WritePdfText(p, "/Pattern << ", false);
  p.indents += 2;
  for (i = 0; i < TotalPatObjects; i++)
    {
    // Patterns are named /P{i} in the same way as fonts.
    s = String.Format("/P{0} {1} 0 R", i, PatObject[i].ObjNbr);
    WritePdfText(p, s, i != (TotalPatObjects - 1));
    }
  p.indents -= 2;
  WritePdfText(p, ">>", true);
  }

WritePdfText(p, "/XObject << ", false);

p.indents += 2;
for (i = 0; i < TotalPicts; i++)
  {
  // Images are named /img{i}, with the same line handling as the fonts.
  s = String.Format("/img{0} {1} 0 R", i, pict[i].obj);
  WritePdfText(p, s, i != (TotalPicts - 1));
  }

p.indents -= 2;
WritePdfText(p, ">>", true);

//ref#--- BlendMOde ---
if(PdfA1b && !PdfA2b)
  {
  // For PDF/A-1b without 2b, every state uses the Normal blend mode. The state names are identical
  // in both branches, so content that refers to them resolves either way.
  WritePdfText(p, "/ExtGState <</SRCAND  <</Type /ExtGState/BM/Normal>> ", false);
  WritePdfText(p, "/SSMULT  <</Type /ExtGState/BM/Normal>> ", false);
  WritePdfText(p, "/SSDIFF  <</Type /ExtGState/BM/Normal>> ", false);
  WritePdfText(p, "/PATINVERT <</Type /ExtGState/BM/Normal>> ", true);
  WritePdfText(p, "/SRCPAINT <</Type /ExtGState/BM/Normal>> >>", true);
  }
else
  {
  WritePdfText(p, "/ExtGState <</SRCAND  <</Type /ExtGState/BM/Darken>> ", false);
  WritePdfText(p, "/SSMULT  <</Type /ExtGState/BM/Multiply>> ", false);
  WritePdfText(p, "/SSDIFF  <</Type /ExtGState/BM/Difference>> ", false);
  WritePdfText(p, "/PATINVERT <</Type /ExtGState/BM/Exclusion>> ", true);
  WritePdfText(p, "/SRCPAINT <</Type /ExtGState/BM/Lighten>> ", true);

  // Adds one /ALPHAi state per level marked in AlphaUsed; for example, i = 128 sets both /CA and
  // /ca to 128/255, about 0.502. These states exist only in this branch.
  for (i = 0; i < 256; i++)
    if (AlphaUsed[i])
      {
      s = String.Format("/ALPHA{0}  <</Type /ExtGState /CA {1} /ca {2} /SMask /None>> ",
            i,FloatToStr(i/ 255.0f), FloatToStr(i/ 255.0f));

      WritePdfText(p, s, true);
      }

     // Closes the ExtGState dictionary; in the PDF/A-1b branch the closing ">>" is part of the
     // SRCPAINT string.
     WritePdfText(p, " >>", true);
   }


p.indents -= 2;
WritePdfText(p, ">>", true);
EndPdfObject();

// write pages dictionary

BeginPdfObject2(ObjPageTable);
WritePdfText(p, "<<", true);
p.indents += 2;
WritePdfText(p, "/Type/Pages", true);
// The box size is PageWidth and PageHeight divided by cc.TWIP, and the box is inherited by every
// page in /Kids.
s = String.Format("/MediaBox [0 0 {0} {1}]",
   FloatToStr((float)PageWidth/cc.TWIP),FloatToStr((float)PageHeight/cc.TWIP));
WritePdfText(p, s, true);

WritePdfText(p, "/Kids [ ", false);
// Pages are listed in the order they were recorded in p.pPageObj, and /Count matches p.TotalPages.
for (i = 0; i < p.TotalPages; i++)
  {
  s = String.Format("{0} 0 R ", p.pPageObj[i]);
  WritePdfText(p, s, false);
  }
WritePdfText(p, "]", true);

s = String.Format("/Count {0}", p.TotalPages);
WritePdfText(p, s, true);

p.indents -= 2;
WritePdfText(p, ">>", true);
EndPdfObject();

// write outlines

oId = -1;

// oId stays -1 unless bookmarks are enabled and exist, and that also keeps /Lang, /PageMode and
// /Outlines out of the catalog.
if (PropBookmark && TotalPdfBkms > 0)
  oId = WriteOutlineObj();

WriteHlinkObj();

// write encryption dictionary

ObjEnc = -1;
// The handler is chosen in this order: AES gives R4/V4 with an AESV2 crypt filter; otherwise a key
// of at least 16 bytes gives R3/V2 at 128 bits; anything shorter gives R2/V1. /P is always
// PermFlagsOrg.
if (encrypt)
  {
  string  tmpstr;
  
  ObjEnc = BeginPdfObject();
  WritePdfText(p, "<<", true);
  p.indents += 2;

  if(DoAes)
    {
    WritePdfText(p, "/CF<</StdCF<</AuthEvent/DocOpen/CFM/AESV2/Length 16>>>>", false);
    tmpstr = "/Filter/Standard /R 4 /V 4" +
                   "/StmF/StdCF/StrF/StdCF" +
                   " /Length 128 /P " + PermFlagsOrg.ToString();
    }
  else if (EncKeyLen >= 16)
    tmpstr = "/Filter/Standard /R 3 /V 2 /Length 128 /P " + PermFlagsOrg.ToString();
  else
    tmpstr = "/Filter/Standard /R 2 /V 1 /P " + PermFlagsOrg.ToString();

  WritePdfText(p, tmpstr, true);

  // The owner and user entries are each written as 32-byte hex strings.
  WritePdfText(p, "/O", false);
  WritePdfHexString(OwnerString, 32);
  WritePdfText(p, "/U", false);
  WritePdfHexString(UserString, 32);
  p.indents -= 2;
  WritePdfText(p, ">>", true);
  EndPdfObject();
  }

// Write color profile (PDF/A)

ObjColorProfile = -1;
// A color profile is written only when a metadata object exists and a PDF/A mode is on; otherwise
// ObjColorProfile stays -1.
if (ObjMeta >= 0 && (PdfA || PdfA1b))
  ObjColorProfile = WriteColorProfileObject();

//ref#---- TAGGED PDF ---

if (PdfA || tagged)
  ObjStruct = WriteStructTreeObject();

//ref#--- AcroForm object

int ObjField, ObjSign;

// Only type 1 (signature) and type 2 (text) fields get widgets. The first such field allocates the
// AcroForm number by bumping p.TotalObjects, and each signature field also reserves a number for
// the /Sig dictionary written after the catalog.
for (i = 0; i < TotalPdfFields; i++)
  {
  if (PdfField[i].type != 1 && PdfField[i].type != 2)  // signature or text field only
    continue;

  if (ObjAcroForm == -1)
    {
    p.TotalObjects++;
    ObjAcroForm = p.TotalObjects;
    }

  if (PdfField[i].type == 1)
    {
    p.TotalObjects++;
    ObjSign = PdfField[i].ObjSign = p.TotalObjects;
    }
  else
    ObjSign = PdfField[i].ObjSign = -1;

  ObjField = PdfField[i].ObjField;
  BeginPdfObject2(ObjField);
  WritePdfText(p, "<<", true);
  p.indents += 2;
  WritePdfText(p, "/Type/Annot /Subtype/Widget ", true);

  if (PdfField[i].type == 1)
    WritePdfText(p, "/FT /Sig", true);
  else if (PdfField[i].type == 2)
    WritePdfText(p, "/FT /Tx", true);

  // The field's y is its top edge; for example, x=100, y=700, width=200, height=50 gives [100 650
  // 300 700].
  s = String.Format("/P {0} 0 R ", p.pPageObj[PdfField[i].page]);
  WritePdfText(p, s, true);
  s = String.Format("/Rect [{0} {1} {2} {3}] ", PdfField[i].x, PdfField[i].y - PdfField[i].height,
          PdfField[i].x + PdfField[i].width, PdfField[i].y);
  WritePdfText(p, s, true);
  s = String.Format("/AP<</N {0} 0 R>>", PdfField[i].obj);
  WritePdfText(p, s, true);
  // The field name comes from its object number, for example "Field42", so each widget's name is
  // distinct.
  s = String.Format("Field{0}", ObjField);
  WritePdfDict("T", s, 0, true, ObjField);

  if (PdfField[i].type == 1)
    {
    s = String.Format("/V {0} 0 R ", ObjSign);
    WritePdfText(p, s, true);
    }
  else if (PdfField[i].type == 2)
    WritePdfDict("V", "Sample Text", 0, true, ObjField);

  WritePdfDict("DA", "0 0 1 rg /F0 14 Tf ", 0, true, ObjField);
  p.indents -= 2;
  WritePdfText(p, ">>", true);
  EndPdfObject();
  }

if (ObjAcroForm != -1)
  {
  BeginPdfObject2(ObjAcroForm);
  WritePdfText(p, "<<", true);
  p.indents += 2;
  WritePdfText(p, "/Fields [ ", false);

  for (i = 0; i < TotalPdfFields; i++)
    {
    // Only fields whose ObjField is not -1 are listed in /Fields.
    if (PdfField[i].ObjField == -1)
      continue;

    s = String.Format("{0} 0 R ", PdfField[i].ObjField);
    WritePdfText(p, s, false);
    }

  WritePdfText(p, "] ", true);
  // Under the PDF standard, SigFlags 3 sets both SignaturesExist and AppendOnly.
  WritePdfText(p, "/SigFlags 3 ", true);
  p.indents -= 2;
  WritePdfText(p, ">>", true);
  EndPdfObject();
  }

// The catalog gets a newly assigned number; ObjRoot + 1 is later written as the count of the xref
// subsection.
ObjRoot = BeginPdfObject();
WritePdfText(p, "<<", true);
p.indents += 2;
WritePdfText(p, "/Type/Catalog", true);

if (ObjAF >= 0)
  {
  bool WriteNameTree = true;
  s = String.Format("/AF {0} 0 R", ObjAF);
  WritePdfText(p, s, true);
  
  // For each i, any later entry that compares smaller is swapped into slot i, which sorts the
  // entries ascending by FileName; for example, C,A,B becomes A,C,B and then A,B,C. This ordering
  // comes after the /AF array, which keeps the order the files were written in.
  for (i = 0; i < TotalEmbedFiles; i++)
  {
  int k=i;
  while (k < TotalEmbedFiles)
    { // sort for Adobe A and A 1b
    if(misc.strcmp(EmbedFile[k].FileName,EmbedFile[i].FileName) < 0)
      {
      pc.ClsEmbedFile tmp = EmbedFile[k];
      EmbedFile[k] = EmbedFile[i];
      EmbedFile[i] = tmp;
      }
     k++;
    }
  }

  // PDF/A-1b without full PdfA leaves out the /Names tree, so embedded files are reachable only
  // through /AF.
  if (PdfA1b && !PdfA) // check if A 1b export (no Collections allowed)
    WriteNameTree = false;
  if (WriteNameTree)
    {
    WritePdfText(p, "/Names <</EmbeddedFiles <</Names [", false);
    for (i = 0; i < TotalEmbedFiles; i++)
      {
      WritePdfString(EmbedFile[i].FileName, true, ObjRoot);
      s = String.Format("{0} 0 R ", EmbedFile[i].FileSpecObj);
      WritePdfText(p, s, false);
      }
    WritePdfText(p, " ]", true);
    WritePdfText(p, ">> >>", true);
    }
  }
//ref#--- AcroForm object
if (ObjAcroForm >= 0)
  {
  s = String.Format("/AcroForm {0} 0 R", ObjAcroForm);
  WritePdfText(p, s, true);
  }


s = String.Format("/Pages {0} 0 R", ObjPageTable);
WritePdfText(p, s, true);

if (oId >= 0)
  {
  if (PropOpenBookmarkPane)
    WritePdfText(p, "/PageMode/UseOutlines", true);

  WritePdfDict("Lang", "en-US", 0, true, ObjRoot);

  s = String.Format("/Outlines {0} 0 R", oId);
  WritePdfText(p, s, true);
  }

if (ObjMeta >= 0)
  {
  s = String.Format("/Metadata {0} 0 R", ObjMeta);
  WritePdfText(p, s, true);
  }

// In PDF/A modes the output intent points at ObjColorProfile through GTS_PDFA1. Marking and
// /StructTreeRoot are added when PdfA or tagged is set.
if (PdfA || PdfA1b)
{
   if (PdfA || tagged)
      {
      WritePdfText(p, "/Lang(en)/MarkInfo<</Marked true>> ", true);
      if (ObjStruct >= 0)
        {
        s = String.Format("/StructTreeRoot {0} 0 R ", ObjStruct);
        WritePdfText(p, s, true);
        }
      }

   s = "/OutputIntents[<</Type/OutputIntent/S/GTS_PDFA1/OutputConditionIdentifier(custom) /DestOutputProfile "+
          ObjColorProfile + " 0 R>>]";
   WritePdfText(p, s, true);
}
else
{
   if (tagged)
      {
      WritePdfText(p, "/Lang(en)/MarkInfo<</Marked true>> ", true);

      if (ObjStruct >= 0)
        {
        s = String.Format("/StructTreeRoot {0} 0 R ", ObjStruct);
        WritePdfText(p, s, true);
        }
      }
}

// Opens on the first page, with null XYZ values that keep the viewer's current position and zoom;
// p.pPageObj[0] must exist, so at least one page is required.
s = String.Format("/OpenAction [ {0} 0 R /XYZ null null null ]", p.pPageObj[ 0 ]);
WritePdfText(p, s, true);

if(PropNoScaling || PropDuplexShort || PropDuplexLong || PdfUA)
{
WritePdfText(p, "/ViewerPreferences<<", false);

//- ref#--- PDF UA
if(PdfUA)
    WritePdfText(p, "/DisplayDocTitle true ", true);
//- end PDF UA
if(PropNoScaling)
    WritePdfText(p, "/PrintScaling /None ", false);
// If both duplex flags are set, long-edge wins.
if(PropDuplexLong)
    WritePdfText(p, "/Duplex /DuplexFlipLongEdge ", false);
else if(PropDuplexShort)
    WritePdfText(p, "/Duplex /DuplexFlipShortEdge ", false);
WritePdfText(p, ">> ", true);
}

p.indents -= 2;
WritePdfText(p, ">>", true);

EndPdfObject();

// insert signature

int sigLen;
int hh;
for (i = 0; i < TotalPdfFields; i++)
{
   ObjSign = PdfField[i].ObjSign;
   d = null;
   if (PdfField[i].type != 1 || ObjSign < 0)
      continue;
   BeginPdfObject2(ObjSign);
   WritePdfText(p, "<<", true);
   p.indents += 2;
   WritePdfText(p, "/Type/Sig", true);
   FlushPdfLineNoCrLf(p);
   // ByteRangeLen1 is the buffer offset where the reserved signature space starts. HashAndSign is
   // called here only to learn sigLen, the signature size.
   ByteRangeLen1 = p.BufIndex;
   if ((d = enc.HashAndSign(p.buf, 0, ByteRangeLen1,
                 null, 0, 0, out sigLen, PdfField[i].CertName)) != null)
      {
      PdfField[i].SigSpaceOff = ByteRangeLen1;
      // Hex doubles the byte count, and the extra 800 bytes hold the /ByteRange and /Contents
      // text; for example, sigLen 1500 reserves 3800 bytes. If signing returns null, nothing is
      // reserved and InsertSignature skips a field whose SigSpaceLen is 0.
      PdfField[i].SigSpaceLen = 2 * sigLen + 800;
      s = "                                                                            ";
      hh = s.Length;
      for (ind = 0; ind < PdfField[i].SigSpaceLen; ind += hh)
      {
         // The final chunk is trimmed so exactly SigSpaceLen spaces are written.
         if (ind + hh > PdfField[i].SigSpaceLen)
         {
            hh = PdfField[i].SigSpaceLen - ind;
            s = s.Substring(0, hh);
         }

         WritePdfText(p, s, false);
      }
   }
   FlushPdfLine(p);
   WritePdfText(p, "/Filter/Adobe.PPKLite", false);
   FlushPdfLine(p);
   WritePdfDictU("Name", PdfField[i].CertName, 0, true, ObjSign);
   FlushPdfLine(p);
   if (PdfField[i].DateTime.Length > 0)
   WritePdfDict("M", PdfField[i].DateTime, 0, true, ObjSign);
   FlushPdfLine(p);

   WritePdfText(p, "/SubFilter/adbe.pkcs7.detached", true);
   p.indents -= 2;
   WritePdfText(p, ">>", true);
   EndPdfObject();
}

// write objects table

int TabPos = p.BufIndex;

WritePdfText(p, "xref", true);
s = String.Format("0 {0}", ObjRoot + 1);
WritePdfText(p, s, true);
WritePdfText(p, "0000000000 65535 f", true);
for (i = 0; i < p.TotalObjects; i++)
  {
  // Each object offset is zero-padded to 10 digits; for example, 1234 becomes "0000001234 00000
  // n".
  s = String.Format("{0}", p.pObjectLoc[ i ]);
  hh = s.Length;
  ind = 10 - hh;
  if (ind > 0)
   s = new string('0',ind) + s;
  s += " 00000 n";
  WritePdfText(p, s, true);
  }

// write trailer

WritePdfText(p, "trailer", true);
BeginPdfDict();
// /Size counts object 0 as well, hence the + 1.
s = String.Format("/Size {0}", p.TotalObjects + 1);
WritePdfText(p, s, true);
s = String.Format("/Root {0} 0 R", ObjRoot);
WritePdfText(p, s, true);
s = String.Format("/Info {0} 0 R", ObjInfo);
WritePdfText(p, s, true);

if (encrypt && ObjEnc >= 0)
  {
  s = String.Format("/Encrypt {0} 0 R", ObjEnc);
  WritePdfText(p, s, true);
  }

WritePdfText(p, "/ID[", false);
// The same FileId is written as both elements of /ID.
WritePdfHexString(FileId, 16);
WritePdfHexString(FileId, 16);
WritePdfText(p, "] ", false);
EndPdfDict();
WritePdfText(p, "startxref", true);
s = String.Format("{0}", TabPos);
WritePdfText(p, s, true);
WritePdfText(p, "%%EOF", true);

// The signature is patched into the buffer after the trailer is written, so the signed byte range
// covers the finished file.
InsertSignature();  // signature, if any

if (DoOutBytes)
    OutBytes = PdcGetBytes();

if (DoOutStr)
    OutStr = PdcGetData();

if ((DoOutBytes || DoOutStr || PdcSaveFile(OutFile)) == false)
    ret = false;
else
    ret = true;

return ret;
}

/// <summary>
/// Always returns true. It returns at once without patching when caching is off and p.oFile is set;
/// otherwise it patches each signature field that has reserved space.
/// </summary>
bool InsertSignature()
{
pc.ClsPdfOut p = pPdf;

if(!DoCaching && p.oFile != null)
return true;

int ind;
string s;

int endpos = p.BufIndex;
byte[] d;
int i, from, to, j;
int sigLen;

for (i = 0; i < TotalPdfFields; i++)
  {
  int ObjSign = PdfField[i].ObjSign;

  if (PdfField[i].type != 1 || ObjSign < 0)
    continue;

  if(PdfField[i].SigSpaceLen == 0)
  	continue;
  	
  // The first 60 reserved bytes hold the /ByteRange text followed by "/Contents", which ends just
  // before from. The hex signature fills from up to to, and the signed ranges are [0, from) and
  // [to, endpos). For example, an offset of 5000, a length of 3800 and endpos 10000 give
  // "/ByteRange[0 5060 8800 1200]".
  int TabSize = 60;
  from = PdfField[i].SigSpaceOff + TabSize;
  to = PdfField[i].SigSpaceOff + PdfField[i].SigSpaceLen;
  int ByteRangeLen2 = endpos - to;

  s = String.Format("/ByteRange[{0} {1} {2} {3}] ", 0,from,to,ByteRangeLen2);

  InsertPdfString(p, PdfField[i].SigSpaceOff, s);

  s = "/Contents";

  // "/Contents" is placed so that its last character sits just before from.
  InsertPdfString(p, from - s.Length, s);

  int sigpos = from;

  // The signature covers every byte outside the gap from from to to; if signing fails, the gap
  // keeps its spaces.
  if ((d = enc.HashAndSign(p.buf, 0, from,
                 p.buf, to, ByteRangeLen2,
                         out sigLen, PdfField[i].CertName)) == null)
     continue;

     // "<" goes at from, then each signature byte is written as two hex characters.
     sigpos = InsertPdfString(p, sigpos, "<");
    for (ind = 0; ind < sigLen; ind++, sigpos += 2)
    {
    	char [] temp;
        temp = Pdn.ToHex(d[ind]);
        p.buf[sigpos] = (byte)temp[0] ;
        p.buf[sigpos+1] = (byte)temp[1];
        }

  // The rest of the gap is filled with zeros, first in blocks of the string's length and then one
  // at a time, and ">" is placed at to - 1 so the hex string fills the gap exactly.
  s = "0000000000000000000000000000000000";
  j = (to - 1 - sigpos) / s.Length;

  for (ind = 0; ind < j; ind++)
    sigpos = InsertPdfString(p, sigpos, s);

  while (sigpos < (to - 1))
    sigpos = InsertPdfString(p, sigpos, "0");

  InsertPdfString(p, sigpos, ">");
  }

return true;
}

	/// <summary>
	/// Always returns true. Width and height are scaled by ZoomFactor/UNICHAR_DEF_WIDTH, and the
	/// drawing, path and mapping state is reset for the new page.
	/// </summary>
	public bool PdcStartPage(int width, int height)
	{
pc.ClsPdfOut p = pPdf;
string s;
bool startstruct, ret;

CurMCID = 0;
TagArtifact = 0;

PageWidth = Pdn.MulDiv(width, ZoomFactor, UNICHAR_DEF_WIDTH);
PageHeight = Pdn.MulDiv(height, ZoomFactor, UNICHAR_DEF_WIDTH);
MetafileNo = 0;

hRefDC = Win32.GetDC(IntPtr.Zero);
PdfRadio = null;
TotalPdfRadios = MaxPdfRadios = 0;

p.StreamType = 1;
WriteMatrix = false;
p.StateCount = 0;
// Page content starts at an indent of 8.
p.indents = 8;

ObjContent = 0;

CurSy = CurSx = 1.0F;
CurTy = CurTx = 0.0F;

CurBrushIdx = IDX_NULL_BRUSH;
CurMapMode = MM_TEXT;

CurXm = new XFORM();
CurXm.eM11 = CurXm.eM22 = 1;

PathWritten = false;
WritingPath = false;
PathEndWritten = false;

WritePdfText(p, "q ", false);
PushState();

// Window and viewport share the origin and extents, so the initial mapping adds no scaling.
WinOrgY = VpOrgY = WinOrgX = VpOrgX = 0;
WinExtX = VpExtX = ScrResX;
WinExtY = VpExtY = ScrResY;

PageTx = 0;
// The origin moves to the top of the page, and one screen unit becomes 72/ScrResX points; the
// background rectangle therefore uses a negative height to extend down the page.
PageTy = (float)PageHeight / cc.TWIP;
PageSx = 72f / ScrResX;
PageSy = 72f / ScrResY;
s = String.Format("{0} 0 0 {1} {2} {3} cm ",
          FloatToStr(PageSx), FloatToStr(PageSy), FloatToStr(PageTx), FloatToStr(PageTy));
WritePdfText(p, s, true);

// clear background

if (PropClearBknd)
  {
  startstruct = BeginNonStruct();

  WriteColor(WHITE, false);
  s = String.Format("{0} {1} {2} {3} re f ", 0, 0, TwipsToScrX(PageWidth),
                                       -TwipsToScrY(PageHeight));
  WritePdfText(p, s, true);

  if (startstruct)
    EndNonStruct();
  }

// A second saved state sits on top of the page transform, so restoring drawing state later does
// not undo that transform.
WritePdfText(p, "q ", false);

PushState();

// The handle table is reset to a single entry, and 64 MetaObject slots are created for the page.
HandleTableSize = 1;
HandleTable = new pc.StrHandleTable[HandleTableSize];
HandleTable[0] = new pc.StrHandleTable();
MetaObject = new pc.StrMetaObject[64];

ret = true;

return ret;
}
    
    }
}
