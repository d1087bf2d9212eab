/*
 * Checks on a timer whether the text published at a URL names a newer version than the running
 * one, and reports each outcome through two events. LoadSettings must run before Start, because
 * Start hands the interval it read to a System.Threading.Timer. That timer fires at once and then
 * once every interval. Each check downloads the text, parses it as a Version and compares it with
 * the version of this class's assembly. Any failure becomes CheckFailed, and the log event is
 * raised before the result event.
 */
using System;
using System.Configuration;
using System.Net;
using System.Threading;

namespace Telranor
{
    public enum UpdateCheckResult
    {
        UpdateAvailable,
        UpToDate,
        CheckFailed
    }

    public class UpdateCheckEventArgs : EventArgs
    {
        public UpdateCheckEventArgs(UpdateCheckResult result)
        {
            Result = result;
        }

        public UpdateCheckResult Result { get; private set; }
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public interface IUpdateManager
    {
        event EventHandler<UpdateCheckEventArgs> UpdateCheckEvent;
        event EventHandler<LogEventArgs> UpdateLogEvent;
        void LoadSettings();
        void Start();
    }

    /// <summary>
    /// Compares the version published at the UpdateUrl setting with this service's own version, at
    /// start and then every UpdateIntervalMinutes. It downloads or installs nothing else.
    /// </summary>
    public class UpdateManager : IUpdateManager
    {
        private string _updateUrl;
        private TimeSpan _interval;
        /// <summary>
        /// Kept in a field so that the timer stays referenced; an unreferenced Timer can be garbage
        /// collected and stop firing.
        /// </summary>
        private Timer _timer;

        public event EventHandler<UpdateCheckEventArgs> UpdateCheckEvent;
        public event EventHandler<LogEventArgs> UpdateLogEvent;

        public void LoadSettings()
        {
            _updateUrl = ConfigurationManager.AppSettings["UpdateUrl"];
            if (string.IsNullOrEmpty(_updateUrl))
            {
                throw new ConfigurationErrorsException("The UpdateUrl setting is missing.");
            }
            // int.Parse throws when the setting is missing or not a whole number. A value of 0
            // gives a zero period, with which the timer runs only one check.
            _interval = TimeSpan.FromMinutes(int.Parse(ConfigurationManager.AppSettings["UpdateIntervalMinutes"]));
        }

        public void Start()
        {
            _timer = new Timer(state => CheckForUpdate(), null, TimeSpan.Zero, _interval);
        }

        private void CheckForUpdate()
        {
            // The service's own assembly: under mono-service the entry assembly is mono-service.exe.
            Version runningVersion = typeof(UpdateManager).Assembly.GetName().Version;
            UpdateCheckResult result;
            string message;
            try
            {
                Version publishedVersion;
                using (WebClient client = new WebClient())
                {
                    // Trim drops a trailing newline. The text needs two to four numeric parts:
                    // "99" alone throws and ends as CheckFailed.
                    publishedVersion = new Version(client.DownloadString(_updateUrl).Trim());
                }
                result = publishedVersion > runningVersion ? UpdateCheckResult.UpdateAvailable : UpdateCheckResult.UpToDate;
                message = "Published version " + publishedVersion + ", running version " + runningVersion + ".";
            }
            catch (Exception e)
            {
                result = UpdateCheckResult.CheckFailed;
                message = "Error checking " + _updateUrl + ": " + e.Message;
            }
            UpdateLogEvent?.Invoke(this, new LogEventArgs(message));
            UpdateCheckEvent?.Invoke(this, new UpdateCheckEventArgs(result));
        }
    }
}
