/*
 * Helper routines for the Pdn converter. One returns a color profile as hex text, one reads a
 * screen DPI from the current user's registry, and one measures DPI by recording a single line
 * into an enhanced metafile and replaying it through DpiEnhMetafileProc, which stores RealDpiX and
 * RealDpiY from the world transform it sees. Windows language codes become culture tags through
 * two parallel arrays that SetLangCodes fills once and GetLangId searches. Diagnostic text goes to
 * a log, to the debug printer, or into the PDF stream as comment lines, the last through the same
 * three WritePdfText calls in DispMetaRecType and WriteComment. The print helpers only forward to
 * misc or CMisc.
 */
using static CalvoTia.PD.pc;
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
namespace CalvoTia.PD
{
    public partial class Pdn: COp
    {
        //Get ICC profile (Adobe RGB 1998) as hex text
        private string GetColorProfile()
        {
            // The profile is kept as space-separated hex pairs, sixteen per row with CRLF after
            // each row; nothing here converts it to bytes, so the caller gets the text exactly as
            // written and must parse it.
            string ICCp = "";
            ICCp +=
            "00 00 02 30 41 44 42 45 02 10 00 00 6D 6E 74 72 \r\n" +
    "52 47 42 20 58 59 5A 20 07 D0 00 08 00 0B 00 13 \r\n" +
    "00 33 00 3B 61 63 73 70 41 50 50 4C 00 00 00 00 \r\n" +
    "6E 6F 6E 65 00 00 00 00 00 00 00 00 00 00 00 00 \r\n" +
    "00 00 00 00 00 00 F6 D6 00 01 00 00 00 00 D3 2D \r\n" +
    "41 44 42 45 00 00 00 00 00 00 00 00 00 00 00 00 \r\n" +
    "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 \r\n" +
    "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 \r\n" +
    "00 00 00 0A 63 70 72 74 00 00 00 FC 00 00 00 32 \r\n" +
    "64 65 73 63 00 00 01 30 00 00 00 6B 77 74 70 74 \r\n" +
    "00 00 01 9C 00 00 00 14 62 6B 70 74 00 00 01 B0 \r\n" +
    "00 00 00 14 72 54 52 43 00 00 01 C4 00 00 00 0E \r\n" +
    "67 54 52 43 00 00 01 D4 00 00 00 0E 62 54 52 43 \r\n" +
    "00 00 01 E4 00 00 00 0E 72 58 59 5A 00 00 01 F4 \r\n" +
    "00 00 00 14 67 58 59 5A 00 00 02 08 00 00 00 14 \r\n" +
    "62 58 59 5A 00 00 02 1C 00 00 00 14 74 65 78 74 \r\n" +
    "00 00 00 00 43 6F 70 79 72 69 67 68 74 20 32 30 \r\n" +
    "30 30 20 41 64 6F 62 65 20 53 79 73 74 65 6D 73 \r\n" +
    "20 49 6E 63 6F 72 70 6F 72 61 74 65 64 00 00 00 \r\n" +
    "64 65 73 63 00 00 00 00 00 00 00 11 41 64 6F 62 \r\n" +
    "65 20 52 47 42 20 28 31 39 39 38 29 00 00 00 00 \r\n" +
    "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 \r\n" +
    "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 \r\n" +
    "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 \r\n" +
    "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 \r\n" +
    "00 00 00 00 00 00 00 00 00 00 00 00 58 59 5A 20 \r\n" +
    "00 00 00 00 00 00 F3 51 00 01 00 00 00 01 16 CC \r\n" +
    "58 59 5A 20 00 00 00 00 00 00 00 00 00 00 00 00 \r\n" +
    "00 00 00 00 63 75 72 76 00 00 00 00 00 00 00 01 \r\n" +
    "02 33 00 00 63 75 72 76 00 00 00 00 00 00 00 01 \r\n" +
    "02 33 00 00 63 75 72 76 00 00 00 00 00 00 00 01 \r\n" +
    "02 33 00 00 58 59 5A 20 00 00 00 00 00 00 9C 18 \r\n" +
    "00 00 4F A5 00 00 04 FC 58 59 5A 20 00 00 00 00 \r\n" +
    "00 00 34 8D 00 00 A0 2C 00 00 0F 95 58 59 5A 20 \r\n" +
    "00 00 00 00 00 00 26 31 00 00 10 2F 00 00 BE 9C \r\n";
            return ICCp;
        }//GetColorProfile()

        /// <summary>
        /// Returns the user's applied DPI from the per-user WindowMetrics registry key, or 0 when
        /// it cannot be read.
        /// </summary>
        private int GetRealDpi()
        {
            int iDPI = 0;
            // A missing key makes regKey null and the dereference throw, and a missing or
            // non-integer value makes the unboxing cast throw; both land in the empty catch, so
            // iDPI stays 0 and callers must treat 0 as "unknown".
            try
            {
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop\WindowMetrics", true))
                    iDPI = (int)regKey.GetValue("AppliedDPI");
            }
            catch (System.Exception )
            {
            }
            return iDPI;
        }

        //-------------
        private bool GetRealDpiMeta()
        {
            // Measures the effective drawing DPI and leaves it in RealDpiX and RealDpiY through
            // DpiEnhMetafileProc. The frame is 5 × 300 = 1500 units per side in
            // MetafileFrameUnit.Document (1/300 inch), so the metafile describes a 5 by 5 inch
            // area. It assigns the shared metafile, hMetaDC and MetaGr fields, disposes or deletes
            // all three before returning, and always returns true.
            int RealDPI = 300;
            int WinX = 5;
            int WinY = 5;

            Rectangle rectWin;
            rectWin = new Rectangle();
            rectWin.X = rectWin.Y = 0;
            rectWin.Width = WinX * RealDPI;
            rectWin.Height = WinY * RealDPI;

            // The screen DC (IntPtr.Zero) is the reference device for the metafile and for the
            // compatible memory DC and bitmap below; it is released only at the very end.
            IntPtr hdc = Win32.GetDC(System.IntPtr.Zero);

            // Assigned to the field rather than a local because DpiEnhMetafileProc plays records
            // back through this same metafile during enumeration.
            metafile = new Metafile(hdc, rectWin, MetafileFrameUnit.Document, EmfType.EmfOnly);
            Graphics graphic = Graphics.FromImage(metafile);
            IntPtr hdcMeta = graphic.GetHdc();
            // A single GDI line from the current position to (100,100) is drawn straight into the
            // metafile's HDC, so the recording holds a line record for DpiEnhMetafileProc to react
            // to; the HDC is released before the Graphics is disposed.
            Win32.LineTo(hdcMeta, 100, 100);
            graphic.ReleaseHdc(hdcMeta);
            // Disposing the recording Graphics ends recording, so the header read next describes
            // the finished metafile.
            graphic.Dispose();
            MetafileHeader headMeta = metafile.GetMetafileHeader();

            // These are the resolutions the header reports for the recorded metafile; they size
            // the bitmap below.
            float dpiMX = headMeta.DpiX, dpiMY = headMeta.DpiY;
            // The bitmap covers the same 5 inches at the metafile's own DPI: a header DPI of 96
            // gives 5 × 96 = 480 pixels per side, with any fraction dropped by the int cast.
            int szx = (int)(WinX * dpiMX), szy = (int)(WinY * dpiMY);
            hMetaDC = Win32.CreateCompatibleDC(hdc);
            IntPtr memBitmap = Win32.CreateCompatibleBitmap(hdc, szx, szy);
            // The old bitmap is kept so it can be selected back before memBitmap is deleted, since
            // a GDI bitmap still selected into a DC is not deleted.
            IntPtr OldBitmap = Win32.SelectObject(hMetaDC, memBitmap);
            MetaGr = Graphics.FromHdc(hMetaDC);

            // Each record is handed to DpiEnhMetafileProc during enumeration; that callback both
            // measures and replays it.
            Graphics.EnumerateMetafileProc proc = new Graphics.EnumerateMetafileProc(DpiEnhMetafileProc);
            // The destination rectangle matches the bitmap size, so the 5 inch frame is played
            // onto the whole bitmap.
            MetaGr.EnumerateMetafile(metafile, new Rectangle(0, 0, szx, szy), proc);
            MetaGr.Dispose();

            // Teardown runs in reverse of setup: restore the old bitmap, delete the memory bitmap,
            // delete the memory DC, dispose the metafile, then release the screen DC taken at the
            // start.
            Win32.SelectObject(hMetaDC, OldBitmap);
            Win32.DeleteObject(memBitmap);
            Win32.DeleteDC(hMetaDC);
            metafile.Dispose();
            Win32.ReleaseDC(System.IntPtr.Zero, hdc);
            return true;
        }

        /// <summary>
        /// Enumeration callback for GetRealDpiMeta. On a line record it reads the current world
        /// transform and derives the DPI from its scale factors. Every record is replayed through
        /// the metafile field, and returning true lets enumeration continue.
        /// </summary>
        internal bool DpiEnhMetafileProc(EmfPlusRecordType type, int flags, int DataSize, IntPtr pData, PlayRecordCallback callback)
        {
            ClsPdfOut Pdf = pPdf;
            byte[] dataArray = null;
            XFORM x1 = new XFORM();

            // Only polyline and LineTo records trigger the measurement, which matches the single
            // LineTo recorded in GetRealDpiMeta; a later line record would overwrite the earlier
            // values.
            if (type == EmfPlusRecordType.EmfPolyline16 || type == EmfPlusRecordType.EmfLineTo)
            {
                x1 = GetWorldTransform();
                // Screen resolution divided by the transform's scale, rounded to nearest by adding
                // 0.5 before truncation: ScrResX 96 with eM11 0.8 gives 96 / 0.8 + 0.5 = 120.5,
                // stored as 120.
                RealDpiX = (int)(ScrResX / x1.eM11 + 0.5);
                RealDpiY = (int)(ScrResY / x1.eM22 + 0.5);
            }

            // PlayRecord takes a managed array, so the unmanaged record data is copied first; a
            // record without data passes a null array.
            if (pData != System.IntPtr.Zero)
            {
                dataArray = new byte[DataSize];
                System.Runtime.InteropServices.Marshal.Copy(pData, dataArray, 0, DataSize);
            }

            // Every record, including the line record, is played back so enumeration still renders
            // the metafile as usual.
            metafile.PlayRecord(type, flags, DataSize, dataArray);
            return true;
        }

        /// <summary>
        /// Maps a Windows language code to its culture tag, building the tables on first use;
        /// 0x0409 gives "en-US", while a code not in the table, such as 0x0000, gives an empty
        /// string.
        /// </summary>
        internal string GetLangId(int lang)
        {
            if (LangCode == null)
                SetLangCodes();

            int ti;
            // The search is limited to the first TotalLangCodes slots because the arrays are sized
            // MAX_EXT_FONTS and the unused tail holds zeros and nulls; without the limit a code of
            // 0 would match an empty slot and return null instead of "".
            ti = Array.IndexOf(LangCode, lang, 0, TotalLangCodes);
            if (ti < 0)
                return "";
            else
                return LangId[ti];
        }

        /// <summary>
        /// Fills LangCode and LangId as parallel arrays, where entry k in one matches entry k in
        /// the other, and returns at once when LangCode is already set, so repeated calls do no
        /// work.
        /// </summary>
        internal void SetLangCodes()
        {
            if (LangCode != null)
                return;
            // MAX_EXT_FONTS must be at least the 223 entries written below, otherwise an index
            // runs past the end and throws.
            LangCode = new int[MAX_EXT_FONTS];
            LangId = new string[MAX_EXT_FONTS];

            // Starting at -1 with a pre-increment on each line puts the first entry at index 0 and
            // leaves i on the last filled index.
            int i = -1;
            i++; LangCode[i] = 0x0401; LangId[i] = "ar-SA";
            i++; LangCode[i] = 0x0402; LangId[i] = "bg-BG";
            i++; LangCode[i] = 0x0403; LangId[i] = "ca-ES";
            i++; LangCode[i] = 0x0404; LangId[i] = "zh-TW";
            i++; LangCode[i] = 0x0405; LangId[i] = "cs-CZ";
            i++; LangCode[i] = 0x0406; LangId[i] = "da-DK";
            i++; LangCode[i] = 0x0407; LangId[i] = "de-DE";
            i++; LangCode[i] = 0x0408; LangId[i] = "el-GR";
            i++; LangCode[i] = 0x0409; LangId[i] = "en-US";
            i++; LangCode[i] = 0x040a; LangId[i] = "es-ES";
            i++; LangCode[i] = 0x040b; LangId[i] = "fi-FI";
            i++; LangCode[i] = 0x040c; LangId[i] = "fr-FR";
            i++; LangCode[i] = 0x040d; LangId[i] = "he-IL";
            i++; LangCode[i] = 0x040e; LangId[i] = "hu-HU";
            i++; LangCode[i] = 0x040f; LangId[i] = "is-IS";
            i++; LangCode[i] = 0x0410; LangId[i] = "it-IT";
            i++; LangCode[i] = 0x0411; LangId[i] = "ja-JP";
            i++; LangCode[i] = 0x0412; LangId[i] = "ko-KR";
            i++; LangCode[i] = 0x0413; LangId[i] = "nl-NL";
            i++; LangCode[i] = 0x0414; LangId[i] = "nb-NO";
            i++; LangCode[i] = 0x0415; LangId[i] = "pl-PL";
            i++; LangCode[i] = 0x0416; LangId[i] = "pt-BR";
            i++; LangCode[i] = 0x0417; LangId[i] = "rm-CH";
            i++; LangCode[i] = 0x0418; LangId[i] = "ro-RO";
            i++; LangCode[i] = 0x0419; LangId[i] = "ru-RU";
            i++; LangCode[i] = 0x041a; LangId[i] = "hr-HR";
            i++; LangCode[i] = 0x041b; LangId[i] = "sk-SK";
            i++; LangCode[i] = 0x041c; LangId[i] = "sq-AL";
            i++; LangCode[i] = 0x041d; LangId[i] = "sv-SE";
            i++; LangCode[i] = 0x041e; LangId[i] = "th-TH";
            i++; LangCode[i] = 0x041f; LangId[i] = "tr-TR";
            i++; LangCode[i] = 0x0420; LangId[i] = "ur-PK";
            i++; LangCode[i] = 0x0421; LangId[i] = "id-ID";
            i++; LangCode[i] = 0x0422; LangId[i] = "uk-UA";
            i++; LangCode[i] = 0x0423; LangId[i] = "be-BY";
            i++; LangCode[i] = 0x0424; LangId[i] = "sl-SI";
            i++; LangCode[i] = 0x0425; LangId[i] = "et-EE";
            i++; LangCode[i] = 0x0426; LangId[i] = "lv-LV";
            i++; LangCode[i] = 0x0427; LangId[i] = "lt-LT";
            i++; LangCode[i] = 0x0428; LangId[i] = "tg-Cyrl-TJ";
            i++; LangCode[i] = 0x0429; LangId[i] = "fa-IR";
            i++; LangCode[i] = 0x042a; LangId[i] = "vi-VN";
            i++; LangCode[i] = 0x042b; LangId[i] = "hy-AM";
            i++; LangCode[i] = 0x042c; LangId[i] = "az-Latn-AZ";
            i++; LangCode[i] = 0x042d; LangId[i] = "eu-ES";
            i++; LangCode[i] = 0x042e; LangId[i] = "wen-DE";
            i++; LangCode[i] = 0x042f; LangId[i] = "mk-MK";
            i++; LangCode[i] = 0x0430; LangId[i] = "st-ZA";
            i++; LangCode[i] = 0x0431; LangId[i] = "ts-ZA";
            i++; LangCode[i] = 0x0432; LangId[i] = "tn-ZA";
            i++; LangCode[i] = 0x0433; LangId[i] = "ven-ZA";
            i++; LangCode[i] = 0x0434; LangId[i] = "xh-ZA";
            i++; LangCode[i] = 0x0435; LangId[i] = "zu-ZA";
            i++; LangCode[i] = 0x0436; LangId[i] = "af-ZA";
            i++; LangCode[i] = 0x0437; LangId[i] = "ka-GE";
            i++; LangCode[i] = 0x0438; LangId[i] = "fo-FO";
            i++; LangCode[i] = 0x0439; LangId[i] = "hi-IN";
            i++; LangCode[i] = 0x043a; LangId[i] = "mt-MT";
            i++; LangCode[i] = 0x043b; LangId[i] = "se-NO";
            i++; LangCode[i] = 0x043c; LangId[i] = "gd-GB";
            i++; LangCode[i] = 0x043d; LangId[i] = "yi";
            i++; LangCode[i] = 0x043e; LangId[i] = "ms-MY";
            i++; LangCode[i] = 0x043f; LangId[i] = "kk-KZ";
            i++; LangCode[i] = 0x0440; LangId[i] = "ky-KG";
            i++; LangCode[i] = 0x0441; LangId[i] = "sw-KE";
            i++; LangCode[i] = 0x0442; LangId[i] = "tk-TM";
            i++; LangCode[i] = 0x0443; LangId[i] = "uz-Latn-UZ";
            i++; LangCode[i] = 0x0444; LangId[i] = "tt-RU";
            i++; LangCode[i] = 0x0445; LangId[i] = "bn-IN";
            i++; LangCode[i] = 0x0446; LangId[i] = "pa-IN";
            i++; LangCode[i] = 0x0447; LangId[i] = "gu-IN";
            i++; LangCode[i] = 0x0448; LangId[i] = "or-IN";
            i++; LangCode[i] = 0x0449; LangId[i] = "ta-IN";
            i++; LangCode[i] = 0x044a; LangId[i] = "te-IN";
            i++; LangCode[i] = 0x044b; LangId[i] = "kn-IN";
            i++; LangCode[i] = 0x044c; LangId[i] = "ml-IN";
            i++; LangCode[i] = 0x044d; LangId[i] = "as-IN";
            i++; LangCode[i] = 0x044e; LangId[i] = "mr-IN";
            i++; LangCode[i] = 0x044f; LangId[i] = "sa-IN";
            i++; LangCode[i] = 0x0450; LangId[i] = "mn-MN";
            i++; LangCode[i] = 0x0451; LangId[i] = "bo-CN";
            i++; LangCode[i] = 0x0452; LangId[i] = "cy-GB";
            i++; LangCode[i] = 0x0453; LangId[i] = "km-KH";
            i++; LangCode[i] = 0x0454; LangId[i] = "lo-LA";
            i++; LangCode[i] = 0x0455; LangId[i] = "my-MM";
            i++; LangCode[i] = 0x0456; LangId[i] = "gl-ES";
            i++; LangCode[i] = 0x0457; LangId[i] = "kok-IN";
            i++; LangCode[i] = 0x0458; LangId[i] = "mni";
            i++; LangCode[i] = 0x0459; LangId[i] = "sd-IN";
            i++; LangCode[i] = 0x045a; LangId[i] = "syr-SY";
            i++; LangCode[i] = 0x045b; LangId[i] = "si-LK";
            i++; LangCode[i] = 0x045c; LangId[i] = "chr-US";
            i++; LangCode[i] = 0x045d; LangId[i] = "iu-Cans-CA";
            i++; LangCode[i] = 0x045e; LangId[i] = "am-ET";
            i++; LangCode[i] = 0x045f; LangId[i] = "tmz";
            i++; LangCode[i] = 0x0460; LangId[i] = "ks-Arab-IN";
            i++; LangCode[i] = 0x0461; LangId[i] = "ne-NP";
            i++; LangCode[i] = 0x0462; LangId[i] = "fy-NL";
            i++; LangCode[i] = 0x0463; LangId[i] = "ps-AF";
            i++; LangCode[i] = 0x0464; LangId[i] = "fil-PH";
            i++; LangCode[i] = 0x0465; LangId[i] = "dv-MV";
            i++; LangCode[i] = 0x0466; LangId[i] = "bin-NG";
            i++; LangCode[i] = 0x0467; LangId[i] = "fuv-NG";
            i++; LangCode[i] = 0x0468; LangId[i] = "ha-Latn-NG";
            i++; LangCode[i] = 0x0469; LangId[i] = "ibb-NG";
            i++; LangCode[i] = 0x046a; LangId[i] = "yo-NG";
            i++; LangCode[i] = 0x046b; LangId[i] = "quz-BO";
            i++; LangCode[i] = 0x046c; LangId[i] = "nso-ZA";
            i++; LangCode[i] = 0x0470; LangId[i] = "ig-NG";
            i++; LangCode[i] = 0x0471; LangId[i] = "kr-NG";
            i++; LangCode[i] = 0x0472; LangId[i] = "gaz-ET";
            i++; LangCode[i] = 0x0473; LangId[i] = "ti-ER";
            i++; LangCode[i] = 0x0474; LangId[i] = "gn-PY";
            i++; LangCode[i] = 0x0475; LangId[i] = "haw-US";
            i++; LangCode[i] = 0x0476; LangId[i] = "la";
            i++; LangCode[i] = 0x0477; LangId[i] = "so-SO";
            i++; LangCode[i] = 0x0478; LangId[i] = "ii-CN";
            i++; LangCode[i] = 0x0479; LangId[i] = "pap-AN";
            i++; LangCode[i] = 0x0480; LangId[i] = "ug-Arab-CN";
            i++; LangCode[i] = 0x0481; LangId[i] = "mi-NZ";
            i++; LangCode[i] = 0x0801; LangId[i] = "ar-IQ";
            i++; LangCode[i] = 0x0804; LangId[i] = "zh-CN";
            i++; LangCode[i] = 0x0807; LangId[i] = "de-CH";
            i++; LangCode[i] = 0x0809; LangId[i] = "en-GB";
            i++; LangCode[i] = 0x080a; LangId[i] = "es-MX";
            i++; LangCode[i] = 0x080c; LangId[i] = "fr-BE";
            i++; LangCode[i] = 0x0810; LangId[i] = "it-CH";
            i++; LangCode[i] = 0x0813; LangId[i] = "nl-BE";
            i++; LangCode[i] = 0x0814; LangId[i] = "nn-NO";
            i++; LangCode[i] = 0x0816; LangId[i] = "pt-PT";
            i++; LangCode[i] = 0x0818; LangId[i] = "ro-MD";
            i++; LangCode[i] = 0x0819; LangId[i] = "ru-MD";
            i++; LangCode[i] = 0x081a; LangId[i] = "sr-Latn-CS";
            i++; LangCode[i] = 0x081d; LangId[i] = "sv-FI";
            i++; LangCode[i] = 0x0820; LangId[i] = "ur-IN";
            i++; LangCode[i] = 0x082c; LangId[i] = "az-Cyrl-AZ";
            i++; LangCode[i] = 0x083c; LangId[i] = "ga-IE";
            i++; LangCode[i] = 0x083e; LangId[i] = "ms-BN";
            i++; LangCode[i] = 0x0843; LangId[i] = "uz-Cyrl-UZ";
            i++; LangCode[i] = 0x0845; LangId[i] = "bn-BD";
            i++; LangCode[i] = 0x0846; LangId[i] = "pa-PK";
            i++; LangCode[i] = 0x0850; LangId[i] = "mn-Mong-CN";
            i++; LangCode[i] = 0x0851; LangId[i] = "bo-BT";
            i++; LangCode[i] = 0x0859; LangId[i] = "sd-PK";
            i++; LangCode[i] = 0x085f; LangId[i] = "tzm-Latn-DZ";
            i++; LangCode[i] = 0x0860; LangId[i] = "ks-Deva-IN";
            i++; LangCode[i] = 0x0861; LangId[i] = "ne-IN";
            i++; LangCode[i] = 0x086b; LangId[i] = "quz-EC";
            i++; LangCode[i] = 0x0873; LangId[i] = "ti-ET";
            i++; LangCode[i] = 0x0c01; LangId[i] = "ar-EG";
            i++; LangCode[i] = 0x0c04; LangId[i] = "zh-HK";
            i++; LangCode[i] = 0x0c07; LangId[i] = "de-AT";
            i++; LangCode[i] = 0x0c09; LangId[i] = "en-AU";
            // Both 0x040a and 0x0c0a map to "es-ES"; lookups go only from code to tag, so the
            // repeated tag causes no ambiguity there.
            i++; LangCode[i] = 0x0c0a; LangId[i] = "es-ES";
            i++; LangCode[i] = 0x0c0c; LangId[i] = "fr-CA";
            i++; LangCode[i] = 0x0c1a; LangId[i] = "sr-Cyrl-CS";
            i++; LangCode[i] = 0x0c6b; LangId[i] = "quz-PE";
            i++; LangCode[i] = 0x1001; LangId[i] = "ar-LY";
            i++; LangCode[i] = 0x1004; LangId[i] = "zh-SG";
            i++; LangCode[i] = 0x1007; LangId[i] = "de-LU";
            i++; LangCode[i] = 0x1009; LangId[i] = "en-CA";
            i++; LangCode[i] = 0x100a; LangId[i] = "es-GT";
            i++; LangCode[i] = 0x100c; LangId[i] = "fr-CH";
            i++; LangCode[i] = 0x101a; LangId[i] = "hr-BA";
            i++; LangCode[i] = 0x1401; LangId[i] = "ar-DZ";
            i++; LangCode[i] = 0x1404; LangId[i] = "zh-MO";
            i++; LangCode[i] = 0x1407; LangId[i] = "de-LI";
            i++; LangCode[i] = 0x1409; LangId[i] = "en-NZ";
            i++; LangCode[i] = 0x140a; LangId[i] = "es-CR";
            i++; LangCode[i] = 0x140c; LangId[i] = "fr-LU";
            i++; LangCode[i] = 0x141a; LangId[i] = "bs-Latn-BA";
            i++; LangCode[i] = 0x1801; LangId[i] = "ar-MO";
            i++; LangCode[i] = 0x1809; LangId[i] = "en-IE";
            i++; LangCode[i] = 0x180a; LangId[i] = "es-PA";
            i++; LangCode[i] = 0x180c; LangId[i] = "fr-MC";
            i++; LangCode[i] = 0x1c01; LangId[i] = "ar-TN";
            i++; LangCode[i] = 0x1c09; LangId[i] = "en-ZA";
            i++; LangCode[i] = 0x1c0a; LangId[i] = "es-DO";
            i++; LangCode[i] = 0x1c0c; LangId[i] = "fr-029";
            i++; LangCode[i] = 0x2001; LangId[i] = "ar-OM";
            i++; LangCode[i] = 0x2009; LangId[i] = "en-JM";
            i++; LangCode[i] = 0x200a; LangId[i] = "es-VE";
            i++; LangCode[i] = 0x200c; LangId[i] = "fr-RE";
            i++; LangCode[i] = 0x2401; LangId[i] = "ar-YE";
            i++; LangCode[i] = 0x2409; LangId[i] = "en-029";
            i++; LangCode[i] = 0x240a; LangId[i] = "es-CO";
            i++; LangCode[i] = 0x240c; LangId[i] = "fr-CG";
            i++; LangCode[i] = 0x2801; LangId[i] = "ar-SY";
            i++; LangCode[i] = 0x2809; LangId[i] = "en-BZ";
            i++; LangCode[i] = 0x280a; LangId[i] = "es-PE";
            i++; LangCode[i] = 0x280c; LangId[i] = "fr-SN";
            i++; LangCode[i] = 0x2c01; LangId[i] = "ar-JO";
            i++; LangCode[i] = 0x2c09; LangId[i] = "en-TT";
            i++; LangCode[i] = 0x2c0a; LangId[i] = "es-AR";
            i++; LangCode[i] = 0x2c0c; LangId[i] = "fr-CM";
            i++; LangCode[i] = 0x3001; LangId[i] = "ar-LB";
            i++; LangCode[i] = 0x3009; LangId[i] = "en-ZW";
            i++; LangCode[i] = 0x300a; LangId[i] = "es-EC";
            i++; LangCode[i] = 0x300c; LangId[i] = "fr-CI";
            i++; LangCode[i] = 0x3401; LangId[i] = "ar-KW";
            i++; LangCode[i] = 0x3409; LangId[i] = "en-PH";
            i++; LangCode[i] = 0x340a; LangId[i] = "es-CL";
            i++; LangCode[i] = 0x340c; LangId[i] = "fr-ML";
            i++; LangCode[i] = 0x3801; LangId[i] = "ar-AE";
            i++; LangCode[i] = 0x3809; LangId[i] = "en-ID";
            i++; LangCode[i] = 0x380a; LangId[i] = "es-UY";
            i++; LangCode[i] = 0x380c; LangId[i] = "fr-MA";
            i++; LangCode[i] = 0x3c01; LangId[i] = "ar-BH";
            i++; LangCode[i] = 0x3c09; LangId[i] = "en-HK";
            i++; LangCode[i] = 0x3c0a; LangId[i] = "es-PY";
            i++; LangCode[i] = 0x3c0c; LangId[i] = "fr-HT";
            i++; LangCode[i] = 0x4001; LangId[i] = "ar-QA";
            i++; LangCode[i] = 0x4009; LangId[i] = "en-IN";
            i++; LangCode[i] = 0x400a; LangId[i] = "es-BO";
            i++; LangCode[i] = 0x4409; LangId[i] = "en-MY";
            i++; LangCode[i] = 0x440a; LangId[i] = "es-SV";
            i++; LangCode[i] = 0x4809; LangId[i] = "en-SG";
            i++; LangCode[i] = 0x480a; LangId[i] = "es-HN";
            i++; LangCode[i] = 0x4c0a; LangId[i] = "es-NI";
            i++; LangCode[i] = 0x500a; LangId[i] = "es-PR";
            i++; LangCode[i] = 0x540a; LangId[i] = "es-US";
            i++; LangCode[i] = 0xe40a; LangId[i] = "es-419";
            i++; LangCode[i] = 0xe40c; LangId[i] = "fr-015";
            // The last index is 222, so the count is 223; GetLangId relies on this count to bound
            // its search.
            TotalLangCodes = i+1;

        }//SetLangCode()

        /// <summary>
        /// Reports a metafile record type by its enum name. With PropDebug set it is logged with
        /// the record number RecNo. Otherwise it is written as a PDF comment line when WriteToPdf
        /// is set, or sent to the debug printer without the number.
        /// </summary>
        internal void DispMetaRecType(EmfPlusRecordType id, bool WriteToPdf)
        {
            string sInfo = null;
            ClsPdfOut Pdf = pPdf;
            sInfo = id.ToString();
            if(PropDebug)
            {
                sInfo += " (" + RecNo.ToString() + ")";
                LogPrintf("dmrt, ", sInfo);
            }
            else
            if(WriteToPdf)
            {
                // In PDF syntax "%" begins a comment, so the record name appears in the output
                // stream without being drawn; the calls run in the same order as in WriteComment.
                WritePdfText(Pdf, " ", true);
                WritePdfText(Pdf, "%", false);
                WritePdfText(Pdf, sInfo + " (" + RecNo.ToString() + ")", true);
            }
            else
            {
                DbPrintf(sInfo);
            }
        }//DispMetaRecType()

        /// <summary>
        /// Joins all arguments with single spaces, writes "null object" for a null argument, and
        /// emits the result as a PDF comment line. With no arguments an empty comment is still
        /// written, and the return value is always true.
        /// </summary>
        public bool WriteComment(params object[] msg)
        {
            string line = "";
            ClsPdfOut Pdf = pPdf;
            foreach(Object o in msg)
            {
                // The separator test looks at the text built so far, so a leading argument whose
                // ToString is empty adds no space before the next one.
                if(line.Length>0) line += " ";
                if(o!=null) line += o.ToString();
                else line += "null object";
            }
            WritePdfText(Pdf, " ", true);
            WritePdfText(Pdf, "%", false);
            WritePdfText(Pdf, line, true);
            return true;
        }

        /// <summary>
        /// Same target as OurPrintf: both forward to misc.OurPrintf, so debug and ordinary output
        /// end up in one place and return whatever it returns.
        /// </summary>
        public bool DbPrintf(params Object[] msg)
        {
            return misc.OurPrintf(msg);
        }

        public bool OurPrintf(params Object[] msg)
        {
            return misc.OurPrintf(msg);
        }

        /// <summary>
        /// Forwards to misc.LogPrintf, the destination DispMetaRecType uses when PropDebug is set.
        /// </summary>
        public bool LogPrintf(params Object[] msg)
        {
            return misc.LogPrintf(msg);
        }

        /// <summary>
        /// Static counterpart that forwards to CMisc.StcPrintf, usable where no Pdn instance is at
        /// hand.
        /// </summary>
        public static bool StcPrintf(params Object[] msg)
        {
            return CMisc.StcPrintf(msg);
        }


    }//class Pdn : COp
}//namespace CalvoTia.PD
