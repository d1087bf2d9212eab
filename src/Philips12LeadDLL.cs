/*
 * Wraps the Philips HeartStart Data SDK so one ECG file can be shown in a control, saved as an
 * image, turned into a print document or printed. Every public operation except Init and
 * ImageFormatToName first resolves the file to a 12-lead transfer through Get12LeadXfer, which
 * scans the file's folder. It then uses the transfer only if IsTransferValid accepts it. Errors
 * and results are written to one static logger. Exceptions from rendering an image are caught, but
 * exceptions from the folder scan are logged and rethrown to the caller.
 */
using System;
using System.IO;
using Philips.HeartStart.DataSDK;
using System.Drawing.Imaging;
using NLog;
using Philips.HeartStart.DataSDK.MRx;
using Philips.HeartStart.DataSDK.TwelveLead;
using System.Drawing.Printing;
using Philips.HeartStart.DataSDK.ECGRendering;
using Philips.HeartStart.ECG12Rendering;

namespace Telranor
{
    class Philips12Lead
    {
        /// <summary>
        /// Static, so every instance writes to the same named logger.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger("Philips12Lead");
        /// <summary>
        /// Used by SaveAsImage in place of any dpi of zero or less.
        /// </summary>
        public const int DEFAULT_DPI = 300;

        /// <summary>
        /// Returns false instead of throwing when Api.Init fails, and logs the current working
        /// directory because the message tells the user to put DataSDKConfig.xml there.
        /// </summary>
        public bool Init()
        {
            try
            {
                Api.Init();
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "Error initializing Philips SDK: " + e.Message + " (make sure you placed DataSDKConfig.xml inside: " + System.IO.Directory.GetCurrentDirectory() + ").");
                return false;
            }
            _logger.Log(LogLevel.Info, "Initialized Philips SDK.");
            return true;
        }

        /// <summary>
        /// Returns false and leaves the control unchanged when no usable transfer matches the file;
        /// a scan exception propagates out of this method.
        /// </summary>
        public bool Display(string filePath, ECG12LeadControl ecg12LeadControl)
        {
            ITwelveLeadXfer xfer = Get12LeadXfer(filePath);

            if (IsTransferValid(xfer))
            {
                ecg12LeadControl.Set12LeadSource(xfer.DataStream);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A transfer is usable only if it exists and carries a data stream, since every caller
        /// reads or renders that stream.
        /// </summary>
        private bool IsTransferValid(ITwelveLeadXfer xfer)
        {
            if (xfer == null || xfer.DataStream == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The image is written next to the source, named after the format: for C:\ecg\a.xml and
        /// ImageFormat.Png, ToString gives "Png", so the output is C:\ecg\a.png.
        /// </summary>
        public bool SaveAsImage(string filePath, ImageFormat imageFormat, int dpi, string footerText)
        {
            bool retVal = false;
            ITwelveLeadXfer xfer = Get12LeadXfer(filePath);

            if (IsTransferValid(xfer))
            {
                string parentFolder = Path.GetDirectoryName(filePath);
                string justName = Path.GetFileNameWithoutExtension(filePath);
                string newName = imageFormat.ToString().ToLower();
                var newFilePath = Path.Combine(parentFolder, justName + "." + newName);
                // Replaced before logging, so both log messages report the dpi actually used.
                if (dpi <= 0)
                {
                    dpi = DEFAULT_DPI;
                }

                // Stays null when there is no footer text, so the image is rendered without a
                // header or footer.
                HeaderFooter hf = null;
                if (!string.IsNullOrEmpty(footerText))
                {
                    hf = new HeaderFooter(footerText, "", "");
                }

                try
                {
                    // Any existing output file is removed first; if that deletion fails, the catch
                    // logs it and the method returns false.
                    File.Delete(newFilePath);
                    retVal = TwelveLeadECGRenderer.CreateImage(newFilePath, xfer, hf, dpi, imageFormat);
                }
                catch (Exception e)
                {
                    _logger.Log(LogLevel.Error, "Exception calling TwelveLeadECGRenderer.CreateImage(): " + e.Message);
                    retVal = false;
                }
            }

            // retVal is still false when no valid transfer was found, so that case is also logged
            // as a conversion error.
            if (retVal)
            {
                _logger.Log(LogLevel.Info, "Converted " + Path.GetFileName(filePath) + " to " + ImageFormatToName(imageFormat) + " @" + dpi + " dpi.");
                return true;
            }
            else
            {
                _logger.Log(LogLevel.Error, "Error converting " + Path.GetFileName(filePath) + " to " + ImageFormatToName(imageFormat) + " @" + dpi + " dpi.");
                return false;
            }
        }

        /// <summary>
        /// Returns null when no usable transfer matches, so callers must check the result before
        /// printing.
        /// </summary>
        public PrintDocument GetPrintDocument(string filePath)
        {
            ITwelveLeadXfer xfer = Get12LeadXfer(filePath);

            if (IsTransferValid(xfer))
            {
                return TwelveLeadECGRenderer.CreatePrintDocument(xfer);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reports nothing to the caller; success or failure appears only in the log.
        /// </summary>
        public void Print(string filePath, string printerName, string footerText)
        {
            ITwelveLeadXfer xfer = Get12LeadXfer(filePath);

            if (IsTransferValid(xfer))
            {
                HeaderFooter hf = null;
                if (!string.IsNullOrEmpty(footerText))
                {
                    hf = new HeaderFooter(footerText, "", "");
                }

                // With no printer name, the one-argument overload is called, and the footer is not
                // passed to it.
                if (string.IsNullOrEmpty(printerName))
                {
                    TwelveLeadECGRenderer.Print(xfer);
                }
                else
                {
                    TwelveLeadECGRenderer.Print(xfer, hf, printerName);
                }
                _logger.Log(LogLevel.Info, "Success printing " + Path.GetFileName(filePath) + " to " + printerName + ".");
            }
            else
            {
                _logger.Log(LogLevel.Error, "Error printing " + Path.GetFileName(filePath) + " to " + printerName + ".");
            }
        }

        /// <summary>
        /// Returns the first scanned transfer whose DataName equals the full path given, ignoring
        /// case, or null if none does.
        /// </summary>
        private ITwelveLeadXfer Get12LeadXfer(string filePath)
        {
            string fileName = Path.GetFileName(filePath);
            string folderPath = Path.GetDirectoryName(filePath);

            try
            {
                MRxBlueTooth mRx = new MRxBlueTooth(folderPath);
                TwelveLeadXferCollection xfers = mRx.ScanFor12LeadXfers();
                foreach (ITwelveLeadXfer xfer in xfers)
                {
                    if (xfer != null && string.Compare(xfer.DataName, filePath, true) == 0)
                    {
                        return xfer;
                    }
                }
            }
            catch (Exception e)
            {
                string ex = string.Format("Error scanning for 12-Lead files: \nFolder: {0} \n File: {1} \nException: {2}", folderPath, fileName, e.ToString());
                _logger.Log(LogLevel.Error, ex);
                throw;
            }

            return null;
        }

        /// <summary>
        /// Gives lower-case names for five formats and a fixed fallback for any other; it is used
        /// only to build log messages.
        /// </summary>
        public string ImageFormatToName(ImageFormat imageFormat)
        {
            if (imageFormat == ImageFormat.Bmp)
            {
                return "bmp";
            }
            if (imageFormat == ImageFormat.Gif)
            {
                return "gif";
            }
            if (imageFormat == ImageFormat.Jpeg)
            {
                return "jpeg";
            }
            if (imageFormat == ImageFormat.Png)
            {
                return "png";
            }
            if (imageFormat == ImageFormat.Tiff)
            {
                return "tiff";
            }
            return "unknown image format";
        }
    }
    /// <summary>
    /// Holds the output options for one file, matching the parameters taken by SaveAsImage and
    /// Print.
    /// </summary>
    struct FileCommand
    {
        public ImageFormat _imageFormat;
        public int _imageDpi;
        public bool _isToBePrinted;
        public string _printerName;
        public string _footerText;
    }
}
