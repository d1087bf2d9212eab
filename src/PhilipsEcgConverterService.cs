/*
 * Runs ConverterManager as a Windows service. The constructor builds the manager, which prepares
 * the monitored and data-store folders, deletes leftover output files, sets up the .don watcher
 * and makes a first SDK initialization attempt. OnStart then starts the watcher and the update
 * manager, and OnStop only turns the watcher off.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using NLog;

namespace Telranor
{
    public partial class PhilipsEcgConverterService : System.ServiceProcess.ServiceBase
    {
        #region Private Internals

        private ConverterManager _converterManager;

        #endregion

        #region Constructors/Destructors
        
        private IUpdateManager _updateManager;

        private static Logger _logger = LogManager.GetLogger("PhilipsEcgConverterService");

        public PhilipsEcgConverterService()
        {
            // This call is required by the Windows.Forms Component Designer.
            InitializeComponent();

            _converterManager = new ConverterManager();
        }

        #endregion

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

        #region Service controls
        
        protected override void OnStart(string[] args)
        {
            _logger.Log(LogLevel.Trace, "protected override void OnStart(string[] args)");
            // A repeat call only calls Init again if the constructor's attempt failed. The return
            // value is ignored, so monitoring starts even when the SDK is still not initialized.
            _converterManager.InitializePhilipsSdk();

            _converterManager.StartMonitoring();

            // Start Update Manager
            InitializeUpdateManager();
        }

        protected override void OnStop()
        {
            // Only disables watcher events, so a later OnStart can re-enable the same watcher.
            _converterManager.StopMonitoring();
        }

        #endregion

        #region Update Manager

        private void InitializeUpdateManager()
        {
            // Any exception while creating, loading or starting the update manager is logged and
            // swallowed, so OnStart still returns normally.
            try
            {
                _updateManager = new UpdateManager();
                _updateManager.UpdateCheckEvent += UpdateCheckEvent;
                _updateManager.UpdateLogEvent += UpdateLogEvent;
                _updateManager.LoadSettings();
                _updateManager.Start();
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "Error initializing UpdateManager: " + ex.Message);
            }
        }

        #endregion
    }
}
