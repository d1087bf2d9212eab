using System;
using System.IO;
using System.Text;
using System.Drawing.Imaging;
using System.Reflection;

using NLog;

using Philips.HeartStart.ECG12Rendering;

namespace Telranor
{
    /// <summary>
    /// Watches the monitored folder for .don instruction files, then converts or prints the .tsx
    /// recording of the same name and writes a .converted marker after a successful conversion.
    /// </summary>
    class ConverterManager
    {
        bool _philipsSdkInitialized;
        private ECG12LeadControl _ecg12LeadControl;
        private Philips12Lead _philips12Lead;
        private FileSystemWatcher _directoryWatcher;

        private static Logger _logger = LogManager.GetLogger("ConverterManager");

        #region Update Managers Events

        private void UpdateCheckEvent(object sender, UpdateCheckEventArgs e)
        {
            _logger.Log(LogLevel.Info, "Update Manager Result: " + e.Result.ToString());
        }

        private void UpdateLogEvent(object sender, LogEventArgs e)
        {
            _logger.Log(LogLevel.Info, "Update Manager Log: " + e.Message);
        }

        #endregion
        
        #region Constructors
        
        /// <summary>
        /// Only this constructor supplies a display control; with the parameterless one
        /// Display12Lead always returns false.
        /// </summary>
        public ConverterManager(ECG12LeadControl ecg12LeadControl)
        {
            _ecg12LeadControl = ecg12LeadControl;
            Init();
        }
        
        public ConverterManager()
        {
            Init();
        }

        /// <summary>
        /// Order matters: the monitored folder must exist before ClearOldFiles and the watcher use
        /// it, and the Local Data Store folder is created before the SDK config points at it.
        /// </summary>
        private void Init()
        {
            // doesn't have the display component, since it is a Windows Service
       		string directoryToMonitor = GetDefaultDirectoryToMonitor(true); // Create directory monitor if necessary

            _logger.Log(LogLevel.Info, "--------------------------------------------------------------------");
            _logger.Log(LogLevel.Info, "Philips Converter Started.");
            
        	LogVersion();

            // Clears all the old files from a previous operation
			ClearOldFiles(directoryToMonitor);
            
            // Initialize our CreatedFile Watcher
            InitDirectoryWatcher(directoryToMonitor);

            // You can also specify the folder in XML
			GetLocalDataStoreDirectory(true);
			// The file is written only when absent, so an existing DataSDKConfig.xml keeps
			// whatever LocalDataStore it already names.
			CreateDataSdkConfigXmlFile();

			// An ECG12LeadControl is required for initialization of SDK.
            // This application doesn't have one and needs one in order to work correctly
            _philips12Lead = new Philips12Lead();
            InitializePhilipsSdk();
        }
        
        #endregion
		
		#region Philips SDK 
		
		public bool InitializePhilipsSdk()
        {
        	// A successful result is cached; a failed Init is attempted again on the next call.
        	if(!_philipsSdkInitialized)
        	{
            	// An ECG12LeadControl is required for initialization of SDK.
	            _philipsSdkInitialized = _philips12Lead.Init();
	        }
            return _philipsSdkInitialized;
        }
		
		#endregion

        #region Log

        private void LogVersion()
        {
			// Logs the version of this application
			Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
			string assemblyVersion = thisExe.GetName().Version.ToString();
			_logger.Log(LogLevel.Info, "Version: " + assemblyVersion);
        }

        #endregion

        #region Common Directories
		
		/// <summary>
		/// Gives CommonApplicationData\BraneZa\Philips Ecg Converter Service\Monitored Folder;
		/// with create set, each level is created, and existing folders are left as they are.
		/// </summary>
		public string GetDefaultDirectoryToMonitor(bool create)
        {
			string directory = GetPhilipsConverterServiceDirectory(create);
			directory = Path.Combine(directory, "Monitored Folder");
            if(create)
            {
                Directory.CreateDirectory(directory);
            }
			return directory;
		}
        
		private string GetPhilipsConverterServiceDirectory(bool create)
        {
			string directory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			directory = Path.Combine(directory, "BraneZa");

            if(create)
            {
                Directory.CreateDirectory(directory);
            }

			directory = Path.Combine(directory, "Philips Ecg Converter Service");

            if(create)
            {
                Directory.CreateDirectory(directory);
            }

			return directory;
		}
		
		private string GetLocalDataStoreDirectory(bool create)
        {
			// Passing false is enough here because CreateDirectory below also creates any missing
			// parent folders.
			string directory = GetPhilipsConverterServiceDirectory(false);
			directory = Path.Combine(directory, "Local Data Store");
            if(create)
            {
                Directory.CreateDirectory(directory);
            }
			return directory;
		}
		
		private void CreateDataSdkConfigXmlFile()
        {
			// The Philips DataSdk saves information into a data folder. In this case, we want our local data storage to be the 
			// same as what is specified in the monitor directory. This is done by specifying the LocalDataStore xml file inside
			// the DataSDKConfig.xml file. (Take note the whole thing is case sensitive!) 
			
			string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
			string configFile = Path.Combine(windowsDirectory, "DataSDKConfig.xml");
			
			string localDataDirectory = GetLocalDataStoreDirectory(false);
			// The folder is written into the XML with a trailing directory separator.
			string localDataDirectoryWithSeparator = localDataDirectory + Path.DirectorySeparatorChar;
			
			if(File.Exists(configFile))
            {
                // No need to overwrite DataSDKConfig.xml file. 
                return;
            }
			
			StringBuilder builder = new StringBuilder();
			builder.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8"" ?>");
			builder.AppendLine(@"<HeartStartDataSDK>");
			builder.AppendLine(@"  <Configuration>");
			builder.AppendLine(@"    <LocalDataStore>" + localDataDirectoryWithSeparator + @"</LocalDataStore>");
			builder.AppendLine(@"  </Configuration>");
			builder.AppendLine(@"</HeartStartDataSDK>");

            try
            {
                using (StreamWriter sw = new StreamWriter(configFile))
                {
                    // StreamWriter writes the builder's text as UTF-8 without a byte order mark,
                    // matching the declared encoding.
                    sw.Write(builder);
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "Error creating DataSDKConfig.xml file (create it manually instead): " + e.Message);
            }
		}
		
		#endregion
		
        #region File Monitoring
        
        public void StartMonitoring(string directoryToMonitor)
        {
            // FileSystemWatcher rejects a Path that does not exist, so the folder must be created
            // first.
            _directoryWatcher.Path = directoryToMonitor;
            StartMonitoring();
        }

        public void StartMonitoring()
        {
            _directoryWatcher.EnableRaisingEvents = true;
            _logger.Log(LogLevel.Info, "Started monitoring: " + _directoryWatcher.Path);
        }

        public void StopMonitoring()
        {
            _directoryWatcher.EnableRaisingEvents = false;
            _logger.Log(LogLevel.Info, "Stopped monitoring: " + _directoryWatcher.Path);
        }

        /// <summary>
        /// Runs at construction, so .don/.tsx pairs left from before a restart are discarded rather
        /// than converted; one failed delete is logged and the rest continue.
        /// </summary>
        private void ClearOldFiles (string directory)
        {
			// Clears all the old files from a previous operation
            string[] files = Directory.GetFiles(directory, "*.*");
            foreach (string file in files)
            {
                if (IsFileOurs(file))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
						_logger.Log(LogLevel.Error, "Error deleting file: " + e.Message);
                    }
                }
            }
        }
        
        /// <summary>
        /// Compares name endings case-insensitively without requiring a dot, so "x.PNG" and "xpng"
        /// both match, while ".jpg" files are kept.
        /// </summary>
        private bool IsFileOurs(string filePath)
        {
            // Checks all the extensions that this program generates
            if(filePath.EndsWith("gif", true, null) ||
               filePath.EndsWith("tiff", true, null) ||
               filePath.EndsWith("tif", true, null) ||
               filePath.EndsWith("png", true, null) ||
               filePath.EndsWith("jpeg", true, null) ||
               filePath.EndsWith("bmp", true, null) ||
               filePath.EndsWith("tsx", true, null) ||
               filePath.EndsWith("don", true, null) ||
               filePath.EndsWith("converted", true, null))
               {
                return true;
            }
            return false;
        }

        private void InitDirectoryWatcher (string directory)
        {
			// Set up a FileSystemWatcher to monitor the folder. 
			_directoryWatcher = new FileSystemWatcher();
            _directoryWatcher.Path = directory;

			// Only watch .don files. 
			_directoryWatcher.Filter = "*.don";

			// Because otherwise the TSX file will appear too quickly before the TSX file is even done coming out.
			// Add event handlers.
            _directoryWatcher.Created += OnDonFileCreated;
            // Renames are handled like creations, using the new path.
            _directoryWatcher.Renamed += OnDonFileRenamed;
        }

		private void OnDonFileRenamed(object source, RenamedEventArgs e)
        {
            OnDonFileCreated(e.FullPath);
		}

        #endregion

        #region Philips Display/Print Functions

        /// <summary>
        /// Returns false without a display control, which the service never passes in.
        /// </summary>
        public bool Display12Lead(string filePath)
        {
            if(_ecg12LeadControl == null)
            {
                return false;
            }
                        
    		return _philips12Lead.Display(filePath, _ecg12LeadControl);
    	}
    	
    	public bool Save12LeadAsImage(string filePath, ImageFormat imageFormat, int dpi, string footerText)
        {
    		return _philips12Lead.SaveAsImage(filePath, imageFormat, dpi, footerText);
    	}
        
		private void OnDonFileCreated(object source, FileSystemEventArgs e)
        {
            // This function gets called when the .don FIle is created. 
            // This is when the TSX file will have been created and ready to use. The TSX file is converted to a tiff
			OnDonFileCreated(e.FullPath);
		}
        
		/// <summary>
		/// The recording is found by name: "ab.don" pairs with "ab.tsx" in the same folder.
		/// </summary>
		private void OnDonFileCreated(string donFilePath)
        {
			_logger.Log(LogLevel.Info, "Don file detected: " + Path.GetFileName(donFilePath) + ".");
			
			string directory = Path.GetDirectoryName(donFilePath);
            string tsxFileName = Path.GetFileNameWithoutExtension(donFilePath) + ".tsx";
            string tsxFilePath = Path.Combine(directory, tsxFileName);

			FileCommand fileCommand;
			try
            {
				// The Created event can fire while the writer still holds the file, so reading is
				// retried up to three times.
				fileCommand = ParseFileCommand(donFilePath, 3);
			}
            catch (Exception e)
            {
				_logger.Log(LogLevel.Error, "Error parsing: " + Path.GetFileName(donFilePath) + " - " + e.Message);
				// On failure the .don and .tsx stay in place and are not retried until
				// ClearOldFiles deletes them at the next start.
				return;
			}
			
			// Any printer_name line switches the job to printing; no image or .converted marker is
			// made then.
			if (fileCommand._isToBePrinted)
            {
				Print(tsxFilePath, fileCommand._printerName, fileCommand._footerText);
			}
            else
            {
				// Delete the old .converted file since it might exist.
                // The Delete() function doesn't throw exceptions if the file doesn't exist, so we should be ok.
	            File.Delete(GetConvertedFilePath(tsxFilePath));

				// The marker is created only after SaveAsImage reports success, so a stale one
				// from an earlier run cannot mark a failed conversion.
				if (Save12LeadAsImage(tsxFilePath, fileCommand._imageFormat, fileCommand._imageDpi, fileCommand._footerText))
                {
					CreateConvertedFile(tsxFilePath);
				}
			}

            // Delete temporary tsx and don file
            try
            {
				// Both inputs are deleted whether or not conversion or printing succeeded; if the
				// .tsx delete throws, the .don is left as well.
				File.Delete(tsxFilePath); // Get rid of the .tsx file
				File.Delete(donFilePath); // Get rid of the .don file
			}
            catch (Exception e)
            {
				_logger.Log(LogLevel.Error, "Error deleting don/tsx file: " + e.Message);
			}
		}
        
        /// <summary>
        /// With tryCount 3 this reads up to three times with one-second pauses, about two seconds
        /// in all, then rethrows the last exception.
        /// </summary>
        private FileCommand ParseFileCommand(string filePath, int tryCount)
        {
            try
            {
                return ParseFileCommand(filePath);
            }
            catch
            {
                if((--tryCount) > 0)
                {
                    System.Threading.Thread.Sleep(1000); // Sleep for 1 sec since it will fail
                    return ParseFileCommand(filePath, tryCount);
                }
                throw;
            }
        }        
		
		/// <summary>
		/// Lines are key=value with case-sensitive keys; unknown lines are ignored and a repeated
		/// key takes its last value. Defaults: TIFF, 300 dpi, no printing.
		/// </summary>
		private FileCommand ParseFileCommand(string filePath)
        {
			FileCommand returnValue = new FileCommand();
			
			// default fields
			returnValue._imageFormat = ImageFormat.Tiff;
			returnValue._imageDpi = Philips12Lead.DEFAULT_DPI; // just default
			returnValue._isToBePrinted = false;
			returnValue._printerName = "";
			returnValue._footerText = "";
			
			using (StreamReader sr = new StreamReader(filePath))
			{
				string line;
            
				while ((line = sr.ReadLine()) != null)
	            {
					if (line.StartsWith("dpi="))
	                {
						// Replace removes every "dpi=" in the line, not only the prefix.
						line = line.Replace("dpi=", "");
	                	// A non-numeric value leaves the dpi at 0, not at the 300 default, because
	                	// TryParse zeroes its output on failure.
	                	Int32.TryParse(line, out returnValue._imageDpi);
	                    _logger.Log(LogLevel.Info, "File is to be saved @" + returnValue._imageDpi + " dpi.");
					}
	                else if(line.StartsWith("format="))
	                {
	                    line = line.Replace("format=", "");
	                    returnValue._imageFormat = StringToImageFormat(line);
	                    _logger.Log(LogLevel.Info, "File is to be saved as a " + line + ".");
	                }
	                else if(line.StartsWith("printer_name="))
	                {
	                    returnValue._printerName = line.Replace("printer_name=", "");
	                    // The token "<backslash>" stands for "\", so
	                    // "<backslash><backslash>srv<backslash>p1" becomes "\\srv\p1".
	                    returnValue._printerName = returnValue._printerName.Replace("<backslash>", @"\");
	                    returnValue._isToBePrinted = true;
	                }
	                else if(line.StartsWith("footer="))
	                {
	                    returnValue._footerText = line.Replace("footer=", "");
	                    returnValue._footerText = returnValue._footerText.Replace("<backslash>", @"\");
	                }
	            }
			}
            
            return returnValue;
    	}

		/// <summary>
		/// Names are compared ignoring case; anything unrecognised, including "jpg", falls back to
		/// TIFF.
		/// </summary>
		private ImageFormat StringToImageFormat(string imageFormatString)
        {
			ImageFormat returnValue = ImageFormat.Tiff; // Default is Tiff
			if(string.Compare(imageFormatString, "gif", true) == 0)
            {
				returnValue = ImageFormat.Gif;
			}
            else if((string.Compare(imageFormatString, "tiff", true) == 0) || (string.Compare(imageFormatString, "tif", true) == 0))
            {
				returnValue = ImageFormat.Tiff;
			}
            else if(string.Compare(imageFormatString, "png", true) == 0)
            {
				returnValue = ImageFormat.Png;
			}
            else if(string.Compare(imageFormatString, "jpeg", true) == 0)
            {
				returnValue = ImageFormat.Jpeg;
			}
            else if(string.Compare(imageFormatString, "bmp", true) == 0)
            {
				returnValue = ImageFormat.Bmp;
			}
			
			return returnValue;
		}
        
        #endregion

        #region Converted file

        /// <summary>
        /// Creates file to let GD engine know that ECG was printed/saved as image
        /// </summary>
        /// <param name="tsxFilePath">file path for a TSX file</param>
        private void CreateConvertedFile(string tsxFilePath)
        {
            // Closing at once releases the handle so other programs can open the empty marker.
            FileStream fs = File.Create(GetConvertedFilePath(tsxFilePath)); // Create an empty .converted file
            fs.Close();
        }

        private string GetConvertedFilePath(string tsxFilePath)
        {
            // For example "C:\x\ab.tsx" gives "C:\x\ab.converted".
            return Path.Combine(Path.GetDirectoryName(tsxFilePath), Path.GetFileNameWithoutExtension(tsxFilePath) + @".converted");
        }

        #endregion

        #region Print

        public System.Drawing.Printing.PrintDocument GetPrintDocument(string filePath)
        {
        	return _philips12Lead.GetPrintDocument(filePath);
        }

        public void Print(string filePath, string printerName, string footerText)
        {
			_philips12Lead.Print(filePath, printerName, footerText);
        }

        #endregion
    }
}
