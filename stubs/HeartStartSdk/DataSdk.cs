// Stand-in for the Philips HeartStart DataSDK: only the members that the service calls. A recording
// (.tsx) is text here, one lead a line, NAME=v1,v2,... in whole microvolts at 500 samples a second.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using Philips.HeartStart.DataSDK.TwelveLead;

namespace Philips.HeartStart.DataSDK
{
    public static class Api
    {
        /// <summary>
        /// Reads DataSDKConfig.xml from the current folder and checks that the Local Data Store it
        /// names exists.
        /// </summary>
        public static void Init()
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(Directory.GetCurrentDirectory(), "DataSDKConfig.xml"));
            XmlNode localDataStore = config.SelectSingleNode("/HeartStartDataSDK/Configuration/LocalDataStore");
            if (localDataStore == null)
            {
                throw new InvalidDataException("DataSDKConfig.xml has no HeartStartDataSDK/Configuration/LocalDataStore.");
            }
            if (!Directory.Exists(localDataStore.InnerText))
            {
                throw new DirectoryNotFoundException("Local Data Store not found: " + localDataStore.InnerText);
            }
        }
    }
}

namespace Philips.HeartStart.DataSDK.TwelveLead
{
    /// <summary>One lead of a recording: its name and its samples in microvolts.</summary>
    public class Lead
    {
        public const int SamplesPerSecond = 500;

        public Lead(string name, int[] microvolts)
        {
            Name = name;
            Microvolts = microvolts;
        }

        public string Name { get; private set; }
        public int[] Microvolts { get; private set; }
    }

    public interface ITwelveLeadXfer
    {
        string DataName { get; }
        IList<Lead> DataStream { get; }
    }

    public class TwelveLeadXferCollection : Collection<ITwelveLeadXfer>
    {
    }

    class TwelveLeadXfer : ITwelveLeadXfer
    {
        public TwelveLeadXfer(string dataName, IList<Lead> dataStream)
        {
            DataName = dataName;
            DataStream = dataStream;
        }

        public string DataName { get; private set; }
        public IList<Lead> DataStream { get; private set; }
    }
}

namespace Philips.HeartStart.DataSDK.MRx
{
    public class MRxBlueTooth
    {
        private readonly string _folder;

        public MRxBlueTooth(string folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// One transfer for each .tsx in the folder that holds at least one lead line; a file that
        /// holds none, or that is gone or locked while it is read, is left out.
        /// </summary>
        public TwelveLeadXferCollection ScanFor12LeadXfers()
        {
            TwelveLeadXferCollection xfers = new TwelveLeadXferCollection();
            foreach (string file in Directory.GetFiles(_folder, "*.tsx"))
            {
                List<Lead> leads = new List<Lead>();
                try
                {
                    foreach (string line in File.ReadAllLines(file))
                    {
                        Lead lead = ReadLead(line);
                        if (lead != null)
                        {
                            leads.Add(lead);
                        }
                    }
                }
                catch (IOException)
                {
                    continue;
                }
                if (leads.Count > 0)
                {
                    xfers.Add(new TwelveLeadXfer(file, leads));
                }
            }
            return xfers;
        }

        private static Lead ReadLead(string line)
        {
            int equals = line.IndexOf('=');
            if (equals <= 0)
            {
                return null;
            }
            string[] values = line.Substring(equals + 1).Split(',');
            int[] samples = new int[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                if (!int.TryParse(values[i], out samples[i]))
                {
                    return null;
                }
            }
            return new Lead(line.Substring(0, equals).Trim(), samples);
        }
    }
}
