/*
 * A Windows Forms dialog that writes a one-page PDF and then opens it. When OK is pressed,
 * CreatePageMetafile records a statement page into an enhanced metafile at 300 units per inch,
 * using DrawPage and PrintSignature, with MetaUnit converting inches to those units. The metafile
 * is then passed to a CalvoTia.PD Pdn object, inside start and end calls for the document and the
 * page. Win32 supplies the screen device context that the metafile is recorded against.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using CalvoTia.PD;

namespace Demo
{
	public class Demo : Form
	{
		private Label label2;
		private TextBox OutputFile;
		private Label Status;
		private GroupBox groupBox1;
		private Button OK;
		private Button Cancel;
		private LinkLabel Purchase;
		/// <summary>
		/// Designer container, disposed with the form when Dispose is called with disposing true.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Demo()
        {
		    InitializeComponent(); 
		}	

		protected override void Dispose( bool disposing )
		{
		    if(disposing)
            {
			    if(components!=null)
				    components.Dispose();
            }
		    base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		
		/// <summary>
		/// Layout is suspended while the controls are built and positioned, and resumed once at the
		/// end, so the form is laid out only once.
		/// </summary>
		private void InitializeComponent()
		{
            label2 = new Label();
            OutputFile = new TextBox();
            Status = new Label();
            groupBox1 = new GroupBox();
            OK = new Button();
            Cancel = new Button();
            Purchase = new LinkLabel();
            groupBox1.SuspendLayout();
            SuspendLayout();
            // 
            // label2
            // 
            label2.Location = new Point(8, 24);
            label2.Name = "label2";
            label2.Size = new Size(192, 16);
            label2.TabIndex = 1;
            label2.Text = "Output File Name";
            // 
            // OutputFile
            // 
            OutputFile.Location = new Point(8, 40);
            OutputFile.Name = "OutputFile";
            OutputFile.Size = new Size(320, 20);
            OutputFile.TabIndex = 3;
            OutputFile.Text = "";
            // 
            // Status
            // 
            Status.Location = new Point(208, 70);
            Status.Name = "Status";
            Status.Size = new Size(120, 16);
            Status.TabIndex = 7;
            Status.TextAlign = ContentAlignment.TopRight;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(label2);
            groupBox1.Controls.Add(OutputFile);
            groupBox1.Controls.Add(Status);
            groupBox1.Location = new Point(8, 8);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(336, 88);
            groupBox1.TabIndex = 8;
            groupBox1.TabStop = false;
            // 
            // OK
            // 
            OK.Location = new Point(272, 104);
            OK.Name = "OK";
            OK.TabIndex = 9;
            OK.Text = "OK";
            OK.Click += OK_Click;
            // 
            // Cancel
            // 
            Cancel.Location = new Point(192, 104);
            Cancel.Name = "Cancel";
            Cancel.TabIndex = 10;
            Cancel.Text = "Cancel";
            Cancel.Click += Cancel_Click;
            // 
            // Purchase
            // 
            Purchase.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Italic, GraphicsUnit.Point, ((byte)(0)));
            Purchase.LinkArea = new LinkArea(0, 0);
            Purchase.Location = new Point(8, 104);
            Purchase.Name = "Purchase";
            Purchase.Size = new Size(80, 16);
            Purchase.TabIndex = 11;
            Purchase.Text = "Purchase...";
            Purchase.LinkClicked += Purchase_LinkClicked;
            // 
            // Demo
            // 
            AutoScaleBaseSize = new Size(5, 13);
            ClientSize = new Size(352, 141);
            Controls.Add(Purchase);
            Controls.Add(Cancel);
            Controls.Add(OK);
            Controls.Add(groupBox1);
            Name = "Demo";
            StartPosition = FormStartPosition.Manual;
            Text = "WinPdf Converter Demo";
            Load += Demo_Load;
            groupBox1.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        [STAThread]
		static void Main() 
		{
			Application.Run(new Demo());
		}

		protected override void OnPaintBackground(PaintEventArgs ev)
		{
			base.OnPaintBackground (ev);
		}

		/// <summary>
		/// The link spans characters 0 to 10 of "Purchase...", which is all 11 characters. The
		/// LinkArea is emptied in InitializeComponent, so this is the only link on the label.
		/// </summary>
		private void Demo_Load(object sender, System.EventArgs e)
		{
			Purchase.Links.Add(0, 11, "www.vendor.example/pdw.htm");
			OutputFile.Text = "test.pdf";
		}

		private void OK_Click(object sender, System.EventArgs e)
		{
            Status.Text = "";
            String PdfFile = OutputFile.Text;
            Metafile pageplate = null;

            // The page is fully recorded before the PDF session starts, so the session only has to
            // place a finished metafile.
            pageplate = CreatePageMetafile();

            Pdn myPdn = new Pdn();

            myPdn.LicenseKey = "";

            myPdn.Author = "Test Author";
            myPdn.Title = "Test Page";
            myPdn.Producer = "Example Software, Inc.";
            myPdn.Subject = "Creation of a sample PDF Page";
            myPdn.Keywords = "pdf,WinPdf,Example,Software";
            myPdn.CreDate = "07/02/2014";
            myPdn.ModDate = "07/02/2014";

            myPdn.EmbedFonts = false;

            myPdn.PdcStartDoc(PdfFile);
            // 12240 by 15840 works out to 8.5 by 11 inches at 1440 per inch, the scale
            // PrintSignature also uses. This matches the metafile's page frame.
            myPdn.PdcStartPage(12240, 15840);

            // Both 300 values match the 300-per-inch scale used by CreatePageMetafile and
            // MetaUnit.
            myPdn.PdcDrawMetafile(pageplate, 300, 300);

            myPdn.PdcEndPage();
            myPdn.PdcEndDoc();

            // The metafile is released only after PdcEndDoc, once the PDF calls are done with it.
            pageplate.Dispose();

            OutputFile.Focus();
            Status.Text = "Done!";

            // Display resulting pdf.
            System.Diagnostics.Process.Start(PdfFile);
        }

		private void Cancel_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void Purchase_LinkClicked(object sender, 
										  LinkLabelLinkClickedEventArgs ev)
		{
			// The clicked link is marked visited so the label redraws it in the visited colour,
			// and its stored target is then opened through the shell.
			Purchase.Links[Purchase.Links.IndexOf(ev.Link)].Visited = true;
			System.Diagnostics.Process.Start( ev.Link.LinkData.ToString() );
		}

        internal Metafile CreatePageMetafile()
        {
            double DPI = 300;

            Rectangle PageSize = new Rectangle();

            PageSize.Y = PageSize.X = 0;
            // At 300 per inch, the frame is 2550 by 3300. MetafileFrameUnit.Document reads the
            // rectangle in 1/300-inch units, so the frame is a letter page.
            PageSize.Width = (int)(8.5 * DPI);
            PageSize.Height = (int)(11.0 * DPI);

            // The screen device context serves only as the reference device for the metafile, and
            // it is released once recording has ended.
            IntPtr hdc = Win32.GetDC(IntPtr.Zero);

            Metafile MF = new Metafile(
                  hdc, 
                  PageSize, 
                  MetafileFrameUnit.Document, 
                  EmfType.EmfOnly);

            // Recording into the metafile finishes only when this Graphics is disposed. The
            // metafile must not be used before g.Dispose.
            Graphics g = Graphics.FromImage(MF);

            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            
            /* Place drawing commands in new metafile here */
            DrawPage(g);

            /* End of drawing commands */

            g.Dispose();       

            Win32.ReleaseDC(IntPtr.Zero, hdc);

            return MF;
        }

        /// <summary>
        /// Every position is given in inches and passed through MetaUnit. For example, the title at
        /// 3.25 and 1.0 inches lands at 975 and 300. The fonts are created on each call and
        /// disposed at the end.
        /// </summary>
        internal void DrawPage(Graphics gr)
        {
            string msg;
            PointF loc;

            Font F1 = new Font("Times New Roman", 58);
            Font F2 = new Font("Times New Roman", 50);
            Font F2B = new Font("Times New Roman", 50, FontStyle.Bold);
            Font F3 = new Font("Times New Roman", 41);

            msg = "S T A T E M E N T";
            loc = new PointF( (float)MetaUnit(3.25), (float)MetaUnit(1.0) );
            gr.DrawString(msg, F1, Brushes.Red, loc);

            gr.DrawLine(Pens.Black, MetaUnit(1.35), MetaUnit(2.0), MetaUnit(7.2), MetaUnit(2.0));

            msg = "Customer Name: ";
            loc = new PointF( (float)MetaUnit(1.35), (float)MetaUnit(2.0) );
            gr.DrawString(msg, F2, Brushes.Blue, loc );

            msg = "Sample Pet Supplies";
            loc = new PointF( (float)MetaUnit(3.0), (float)MetaUnit(2.0) );
            gr.DrawString(msg, F2B, Brushes.Blue, loc);

            gr.DrawLine(Pens.Black, MetaUnit(1.35), MetaUnit(2.3), MetaUnit(7.2), MetaUnit(2.3));      
            
            msg = "Previous Balance: $2000.00";
            loc =  new PointF( (float)MetaUnit(4.75), (float)MetaUnit(3.45) );
            gr.DrawString(msg, F2, Brushes.Black, loc);

            msg = "Current Balance:  $1000.00";
            loc = new PointF( (float)MetaUnit(4.81), (float)MetaUnit(3.8) );
            gr.DrawString(msg, F2, Brushes.Black, loc);
            gr.DrawLine(Pens.Black, MetaUnit(6.5), MetaUnit(4.2),
                                    MetaUnit(7.3), MetaUnit(4.2));

            msg = "Due:  $3000.00";
            loc = new PointF( (float)MetaUnit(5.86), (float)MetaUnit(4.2) );
            gr.DrawString(msg, F2B, Brushes.Black, loc);
            gr.DrawLine(Pens.Black, MetaUnit(6.5), MetaUnit(4.51),
                                    MetaUnit(7.3), MetaUnit(4.51));
            
            // This line sits 0.02 inch below the previous one, which doubles the rule under the
            // amount due.
            gr.DrawLine(Pens.Black, MetaUnit(6.5), MetaUnit(4.53),
                                    MetaUnit(7.3), MetaUnit(4.53));
            
            gr.DrawLine(Pens.Black, MetaUnit(4.86), MetaUnit(4.86),
                                    MetaUnit(7.3), MetaUnit(4.86));

            gr.DrawLine(Pens.Black, MetaUnit(1.35), MetaUnit(9.7), 
                                    MetaUnit(7.2), MetaUnit(9.7));

            msg = "Example Software, Inc.";
            loc = new PointF( (float)MetaUnit(3.6), (float)MetaUnit(9.7) );
            gr.DrawString(msg, F3, Brushes.Green, loc);

            msg = "100 Example Street, Springfield";
            loc = new PointF( (float)MetaUnit(2.5), (float)MetaUnit(9.86) );
            gr.DrawString(msg, F3, Brushes.Green, loc);

            // 1944 and 7920 are in 1/1440 inch, which is 1.35 and 5.5 inches.
            PrintSignature(gr, F3, 1944, 7920);

            F1.Dispose();
            F2.Dispose();
            F2B.Dispose();
            F3.Dispose();
        }

        /// <summary>
        /// Writes two metafile comments around the signature text. The first carries the field's
        /// placement with begin set, and the second is a reset record with begin cleared. The
        /// method always returns true.
        /// </summary>
        private bool PrintSignature(Graphics gr, Font font, int x, int y)
        {
            pc.StrPdfField f = new pc.StrPdfField();
            f.init();

            f.sign[0] = 0x46;
            f.sign[1] = 0x4C;
            f.begin = true;
            f.page = 0;
            // Integer division by 20 truncates. For example, 1944 becomes 97 and 7920 becomes 396.
            f.x = (x / 20);
            f.y = (y / 20);
            f.width = (216);
            f.height = (72);
            f.type = 1;
            f.CertName = "Example Software, Inc.";
            f.DateTime = "D:20130710085500-05\'00'";

            gr.AddMetafileComment(f.ToByteArray());

            string msg = "Signed: my signature";
            // Adding 360 moves the text a quarter inch right and down. The point becomes 2304 and
            // 8280, that is 1.6 and 5.75 inches, which MetaUnit turns into 480 and 1725.
            x += 360; y += 360;
            PointF loc = new PointF( (float)MetaUnit(x / 1440.0), 
                                     (float)MetaUnit(y / 1440.0) );
            gr.DrawString(msg, font, Brushes.Red, loc);

            msg = "Date: 7/10/2013";
            // Adding 480 moves the date line one third of an inch lower. 8760/1440 is about 6.083
            // inches, which gives 1825.
            y += 480;
            loc = new PointF( (float)MetaUnit(x / 1440.0), 
                              (float)MetaUnit(y / 1440.0) );
            gr.DrawString(msg, font, Brushes.Red, loc);

            // init clears the earlier settings, so the closing comment carries only the sign bytes
            // and begin set to false.
            f.init();
            f.sign[0] = 0x46;
            f.sign[1] = 0x4C;
            f.begin = false;
            gr.AddMetafileComment(f.ToByteArray());

            return true;
        }

        /// <summary>
        /// Converts inches to 1/300-inch metafile units and truncates toward zero. For example,
        /// 1.35 gives 405.
        /// </summary>
        internal int MetaUnit(double x)
        {
            return (int)(x * 300);
        }

        /// <summary>
        /// Returns the whole file as one string. Unlike WriteToFile, it does not catch exceptions
        /// from opening or reading.
        /// </summary>
        private string ReadFromFile(string file)
        {
            string data = null;
            System.IO.StreamReader reader = null;

            if( (reader = new System.IO.StreamReader( file )) != null ) {
                data = reader.ReadToEnd();
                reader.Close();
            }

            return data;
        }

        /// <summary>
        /// Returns true only if the text was written and the file closed. Any exception is
        /// swallowed and gives false.
        /// </summary>
        private bool WriteToFile(string file, string OutData)
        {
            bool status = false;
            System.IO.StreamWriter writer = null;

            try {
                if ((writer = new System.IO.StreamWriter(file)) != null) {
                    writer.Write(OutData);
                    writer.Close();
                    status = true;
                }
            } catch (Exception) {}

            return status;
        }

        internal int ToInt(System.Windows.Forms.TextBox item)
        {
            return ToInt(item.Text);
        }

        /// <summary>
        /// Returns 0 for text that is not an integer or is out of Int32 range. A null string also
        /// gives 0, because Convert.ToInt32 returns 0 for null. For example, "42" gives 42 and
        /// "abc" gives 0.
        /// </summary>
        internal int ToInt(string txt)
        {
            try {
                return Convert.ToInt32(txt);
            } catch (Exception) {}

            return 0;
        }

        /// <summary>
        /// Treats any nonzero value as true, in the same way as C-style flags.
        /// </summary>
        internal bool True(int val)
        {
            if (val != 0)
                return true;

            return false;
        }
    }

    class Win32
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern IntPtr GetDC(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
    }
}
