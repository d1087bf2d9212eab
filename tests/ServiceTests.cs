/*
 * Runs the converter service in process through a subclass that exposes its start and stop. The
 * tests drop recordings (.tsx) with instruction files (.don) into the monitored folder, then
 * assert on the folder's contents, the rendered images, the printed PDFs and the service log. Drop
 * writes each pair, WaitUntil polls until the .don files are consumed, and MonitoredFiles lists
 * the folder in a fixed order. The update check runs in separate application domains, each with an
 * edited configuration.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The tests share the service's one monitored folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telranor.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Two lead lines of five whole-microvolt samples each; every recording that should convert
        /// uses it.
        /// </summary>
        private const string Recording = "I=0,50,100,50,0\nII=0,40,900,-100,0\n";
        // Where the printer stand-in (stubs/cups-printer.sh) puts what is printed.
        private const string PrintedFolder = "/var/spool/cups-pdf/ECG";

        /// <summary>
        /// These paths must match where the service keeps its folder, its Local Data Store and its
        /// log.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BraneZa", "Philips Ecg Converter Service");
        private static readonly string MonitoredFolder = Path.Combine(DataFolder, "Monitored Folder");
        private static readonly string LogFile = Path.Combine(DataFolder, "PhilipsEcgConverterService.log");

        /// <summary>The service as Program creates it, started and stopped as the service host does.</summary>
        private class TestService : PhilipsEcgConverterService
        {
            /// <summary>
            /// Static fields are per application domain, so StopRunning, run by DoCallBack in the
            /// same domain, finds the instance StartRunning made. DoCallBack takes a static method,
            /// which is why both are static.
            /// </summary>
            private static TestService _running;

            public static void StartRunning()
            {
                _running = new TestService();
                _running.Start();
            }

            public static void StopRunning()
            {
                _running.Stop();
            }

            public void Start()
            {
                OnStart(new string[0]);
            }

            public void Stop()
            {
                OnStop();
            }
        }

        [Fact]
        public void StartClearsOurLeftoversAndWritesTheSdkConfigAndStopEndsWatching()
        {
            Directory.CreateDirectory(MonitoredFolder);
            foreach (string name in new[] { "old.tsx", "old.don", "old.png", "old.converted", "photo.jpg" })
            {
                File.WriteAllText(Path.Combine(MonitoredFolder, name), "");
            }
            // Deleted so the assertion below passes only if the service writes the file again.
            File.Delete("DataSDKConfig.xml");

            TestService service = new TestService();
            service.Start();
            service.Stop();
            Assert.Equal(new[] { "photo.jpg" }, MonitoredFiles());
            string localDataStore = Path.Combine(DataFolder, "Local Data Store") + Path.DirectorySeparatorChar;
            Assert.Contains("<LocalDataStore>" + localDataStore + "</LocalDataStore>", File.ReadAllText("DataSDKConfig.xml"));

            // Dropped after Stop: three seconds later both files must still be there unconverted,
            // which shows watching has ended.
            Drop("late", Recording, "format=png");
            Thread.Sleep(3000);
            Assert.Equal(new[] { "late.don", "late.tsx", "photo.jpg" }, MonitoredFiles());

            File.WriteAllText("DataSDKConfig.xml", "kept");
            // Constructing a service must leave an existing DataSDKConfig.xml untouched.
            new TestService();
            Assert.Equal("kept", File.ReadAllText("DataSDKConfig.xml"));
            File.Delete("DataSDKConfig.xml");
            File.Delete(Path.Combine(MonitoredFolder, "photo.jpg"));
        }

        [Fact]
        public void DroppedRecordingsAreConvertedAsTheirInstructionsSay()
        {
            TestService service = new TestService();
            service.Start();
            try
            {
                // Expected per drop: empty instructions give a TIFF at 300 dpi, and "small" gives
                // a PNG at 150 dpi. An unknown format and a non-numeric dpi fall back to TIFF at
                // 300 dpi. A .don without a .tsx, or with a .tsx holding no lead line, leaves
                // nothing behind.
                Drop("plain", Recording, "");
                Drop("small", Recording, "format=png\ndpi=150\nfooter=Ward 3");
                Drop("moving", Recording, "format=gif");
                Drop("unknown", Recording, "format=jpg\ndpi=abc");
                Drop("missing", null, "format=png");
                Drop("empty", "no lead here\n", "format=png");
                // The service is taken to be done once every .don is gone.
                Assert.True(WaitUntil(() => !Directory.GetFiles(MonitoredFolder, "*.don").Any()));
            }
            finally
            {
                service.Stop();
            }

            // Each converted recording leaves its image and a .converted marker, and no .tsx or
            // .don remains.
            Assert.Equal(new[] { "moving.converted", "moving.gif", "plain.converted", "plain.tiff", "small.converted", "small.png", "unknown.converted", "unknown.tiff" }, MonitoredFiles());
            AssertImage("plain.tiff", ImageFormat.Tiff, 300);
            AssertImage("small.png", ImageFormat.Png, 150);
            AssertImage("moving.gif", ImageFormat.Gif, 300);
            AssertImage("unknown.tiff", ImageFormat.Tiff, 300);
        }

        [Fact]
        public void PrinterNamePrintsTheRecordingOnThatPrinterOrTheDefaultOne()
        {
            // PDFs count only if written from one second before the test on, so older files in the
            // shared printed folder are ignored.
            DateTime start = DateTime.Now.AddSeconds(-1);
            TestService service = new TestService();
            service.Start();
            try
            {
                Drop("named", Recording, "printer_name=ECG\nfooter=Printed by the tests");
                Drop("default", Recording, "printer_name=");
                Assert.True(WaitUntil(() => !Directory.GetFiles(MonitoredFolder, "*.don").Any()));
            }
            finally
            {
                service.Stop();
            }

            // Printing leaves nothing in the monitored folder, not even a .converted marker.
            Assert.Empty(MonitoredFiles());
            // The PDFs may appear after Stop, so this polls again until exactly two new ones
            // exist.
            Assert.True(WaitUntil(() => Directory.Exists(PrintedFolder) && Directory.GetFiles(PrintedFolder, "*.pdf").Count(pdf => File.GetLastWriteTime(pdf) >= start) == 2));
        }

        [Fact]
        public void StartChecksThePublishedVersionAndGoesOnWithoutAnUpdateUrl()
        {
            string published = Path.Combine(Path.GetTempPath(), "published-version.txt");
            File.WriteAllText(published, "99.0");
            // A file URI holding 99.0 is published, which must exceed the running version for
            // UpdateAvailable.
            string log = StartWithUpdateUrl(new Uri(published).AbsoluteUri, "Update Manager Result: ");
            Assert.Contains("Update Manager Result: UpdateAvailable", log);
            Assert.Contains("Update Manager Log: Published version 99.0, running version " + typeof(UpdateManager).Assembly.GetName().Version, log);

            // Nothing is expected to listen on port 1 of localhost, so the download fails and the
            // check reports CheckFailed.
            Assert.Contains("Update Manager Result: CheckFailed", StartWithUpdateUrl("http://localhost:1/version.txt", "Update Manager Result: "));
            // Without the setting, LoadSettings throws. The awaited line is the logged error, and
            // the log read at that point must already show that monitoring started anyway.
            Assert.Contains("Started monitoring: ", StartWithUpdateUrl(null, "Error initializing UpdateManager: "));
        }

        /// <summary>
        /// Starts the service in an application domain of its own, whose configuration is the service's
        /// App.config with the UpdateUrl setting changed (null removes it), and gives what it logs
        /// until a line holds the awaited text. The domain stays loaded: Mono fails to load the
        /// service's types into a new domain after unloading one.
        /// </summary>
        private static string StartWithUpdateUrl(string updateUrl, string awaited)
        {
            XDocument config = XDocument.Load(typeof(PhilipsEcgConverterService).Assembly.Location + ".config");
            XElement setting = config.Descendants("add").Single(add => (string)add.Attribute("key") == "UpdateUrl");
            if (updateUrl == null)
            {
                setting.Remove();
            }
            else
            {
                setting.SetAttributeValue("value", updateUrl);
            }
            string configFile = Path.GetTempFileName();
            config.Save(configFile);

            // The log is shared by every run, so reading starts at its current length and only
            // this run's lines are searched.
            long logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile };
            AppDomain domain = AppDomain.CreateDomain("service", null, setup);
            string log = "";
            domain.DoCallBack(TestService.StartRunning);
            // The result of WaitUntil is ignored: on a timeout the log read so far is returned and
            // the caller's assertions fail.
            WaitUntil(() => (log = ReadFrom(LogFile, logStart)).Contains(awaited));
            domain.DoCallBack(TestService.StopRunning);
            return log;
        }

        private static string ReadFrom(string file, long start)
        {
            // FileShare.ReadWrite lets the service keep the log open for writing while it is read.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                // The reader has read nothing yet, so seeking the stream first makes ReadToEnd
                // start at the offset.
                stream.Seek(start, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        /// <summary>Writes the recording, then the instructions under another name renamed to NAME.don.</summary>
        private static void Drop(string name, string recording, string instructions)
        {
            if (recording != null)
            {
                File.WriteAllText(Path.Combine(MonitoredFolder, name + ".tsx"), recording);
            }
            // Written as .tmp and then renamed, so the .don name appears only once its contents
            // are complete and after the .tsx.
            string written = Path.Combine(MonitoredFolder, name + ".tmp");
            File.WriteAllText(written, instructions);
            File.Move(written, Path.Combine(MonitoredFolder, name + ".don"));
        }

        private static void AssertImage(string name, ImageFormat format, int dpi)
        {
            using (Image image = Image.FromFile(Path.Combine(MonitoredFolder, name)))
            {
                Assert.Equal(format.Guid, image.RawFormat.Guid);
                // A landscape letter page is 11 inches wide: at 150 dpi the image is 1650 pixels.
                Assert.Equal(11 * dpi, image.Width);
            }
            Assert.Equal(0, new FileInfo(Path.Combine(MonitoredFolder, Path.GetFileNameWithoutExtension(name) + ".converted")).Length);
        }

        private static string[] MonitoredFiles()
        {
            // Ordinal ordering keeps the expected arrays exact, such as late.don before late.tsx.
            return Directory.GetFiles(MonitoredFolder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            // 600 tries 100 ms apart give up after about a minute, returning false.
            for (int i = 0; i < 600; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
