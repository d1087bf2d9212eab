// Stand-in for the Philips HeartStart ECG rendering libraries: only the members that the service
// calls. Leads are drawn one row each at 25 mm/s and 10 mm/mV on a landscape letter page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using Philips.HeartStart.DataSDK.ECGRendering;
using Philips.HeartStart.DataSDK.TwelveLead;

namespace Philips.HeartStart.DataSDK.ECGRendering
{
    public class HeaderFooter
    {
        // The service passes only a footer; the other two texts are always empty.
        public HeaderFooter(string footer, string headerLeft, string headerRight)
        {
            Footer = footer;
        }

        public string Footer { get; private set; }
    }

    public static class TwelveLeadECGRenderer
    {
        internal const float PageWidthInches = 11f;
        internal const float PageHeightInches = 8.5f;
        private const float MarginMm = 10f;
        private const float NameWidthMm = 15f;
        // One page at a time: concurrent text drawing crashes libgdiplus, and concurrent print jobs
        // corrupt the Hashtable in which Mono's printing keeps its printer list.
        private static readonly object DrawingLock = new object();

        public static bool CreateImage(string path, ITwelveLeadXfer xfer, HeaderFooter headerFooter, int dpi, ImageFormat imageFormat)
        {
            lock (DrawingLock)
            {
                using (Bitmap page = new Bitmap((int)(PageWidthInches * dpi), (int)(PageHeightInches * dpi)))
                {
                    page.SetResolution(dpi, dpi);
                    using (Graphics graphics = Graphics.FromImage(page))
                    {
                        graphics.Clear(Color.White);
                        Draw(graphics, dpi / 25.4f, xfer.DataStream, headerFooter);
                    }
                    page.Save(path, imageFormat);
                }
            }
            return true;
        }

        public static PrintDocument CreatePrintDocument(ITwelveLeadXfer xfer)
        {
            return CreatePrintDocument(xfer, null, null);
        }

        public static void Print(ITwelveLeadXfer xfer)
        {
            Print(xfer, null, null);
        }

        public static void Print(ITwelveLeadXfer xfer, HeaderFooter headerFooter, string printerName)
        {
            lock (DrawingLock)
            {
                using (PrintDocument document = CreatePrintDocument(xfer, headerFooter, printerName))
                {
                    document.Print();
                }
            }
        }

        private static PrintDocument CreatePrintDocument(ITwelveLeadXfer xfer, HeaderFooter headerFooter, string printerName)
        {
            PrintDocument document = new PrintDocument();
            document.DocumentName = Path.GetFileNameWithoutExtension(xfer.DataName);
            if (printerName != null)
            {
                document.PrinterSettings.PrinterName = printerName;
            }
            document.DefaultPageSettings.Landscape = true;
            // A printer's page unit is a hundredth of an inch.
            document.PrintPage += (sender, e) => Draw(e.Graphics, 100 / 25.4f, xfer.DataStream, headerFooter);
            return document;
        }

        /// <summary>
        /// Draws the leads on a landscape letter page, each in a row of its own with its name at the
        /// left, and the footer when given.
        /// </summary>
        internal static void Draw(Graphics graphics, float unitsPerMm, IList<Lead> leads, HeaderFooter headerFooter)
        {
            // Millimetres through the world transform, and text as a path: libgdiplus places
            // DrawString text wrongly under a millimetre page unit and on printer pages.
            graphics.ScaleTransform(unitsPerMm, unitsPerMm);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float pageHeightMm = PageHeightInches * 25.4f;
            float rowHeight = (pageHeightMm - 4 * MarginMm) / leads.Count;
            using (GraphicsPath text = new GraphicsPath())
            using (Pen pen = new Pen(Color.Black, 0.25f))
            {
                for (int row = 0; row < leads.Count; row++)
                {
                    float baseline = 2 * MarginMm + rowHeight * (row + 0.5f);
                    int[] microvolts = leads[row].Microvolts;
                    AddText(text, leads[row].Name, MarginMm, baseline - 2f);
                    PointF[] points = new PointF[microvolts.Length];
                    for (int i = 0; i < microvolts.Length; i++)
                    {
                        // 25 mm/s along, 10 mm/mV up.
                        points[i] = new PointF(MarginMm + NameWidthMm + i * 25f / Lead.SamplesPerSecond, baseline - microvolts[i] / 100f);
                    }
                    if (points.Length > 1)
                    {
                        graphics.DrawLines(pen, points);
                    }
                }
                if (headerFooter != null)
                {
                    AddText(text, headerFooter.Footer, MarginMm, pageHeightMm - 2 * MarginMm);
                }
                graphics.FillPath(Brushes.Black, text);
            }
        }

        private static void AddText(GraphicsPath path, string text, float xMm, float yMm)
        {
            path.AddString(text, FontFamily.GenericSansSerif, (int)FontStyle.Regular, 4f, new PointF(xMm, yMm), StringFormat.GenericDefault);
        }
    }
}

namespace Philips.HeartStart.ECG12Rendering
{
    public class ECG12LeadControl : Control
    {
        private IList<Lead> _leads;

        public void Set12LeadSource(IList<Lead> dataStream)
        {
            _leads = dataStream;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_leads != null)
            {
                // The page is scaled to fit the control.
                float unitsPerMm = Math.Min(ClientSize.Width / TwelveLeadECGRenderer.PageWidthInches, ClientSize.Height / TwelveLeadECGRenderer.PageHeightInches) / 25.4f;
                TwelveLeadECGRenderer.Draw(e.Graphics, unitsPerMm, _leads, null);
            }
        }
    }
}
