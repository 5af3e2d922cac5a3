// Stand-in for Windows' WMI (System.Management), which Mono does not implement: only the members
// that MPUpdater calls. It answers "Select * From Win32_PnPEntity Where DeviceID like '...'" from
// the Plug and Play devices listed in the file named by MPUPDATER_PNP_DEVICES, one device a line:
// DeviceID<TAB>Caption<TAB>ConfigManagerErrorCode<TAB>Service. No variable or no file means no
// devices.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return this.properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return this.objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return this.objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public const string DevicesVariable = "MPUPDATER_PNP_DEVICES";

        private static readonly Regex query = new Regex(@"^\s*Select \* From Win32_PnPEntity Where DeviceID like '((?:[^'\\]|\\.)*)'\s*$", RegexOptions.IgnoreCase);

        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = query.Match(this.queryString);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query: " + this.queryString);
            }
            Regex deviceId = LikePattern(Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1"));

            var found = new List<ManagementObject>();
            foreach (string line in ReadDevices(Environment.GetEnvironmentVariable(DevicesVariable)).Where(x => x.Trim().Length > 0))
            {
                string[] fields = line.Split('\t');
                if (deviceId.IsMatch(fields[0]))
                {
                    found.Add(new ManagementObject(new Dictionary<string, object>
                    {
                        { "DeviceID", fields[0] },
                        { "Caption", fields[1] },
                        { "ConfigManagerErrorCode", uint.Parse(fields[2]) },
                        { "Service", fields[3] },
                    }));
                }
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The file may go at any moment, as a device is unplugged, and then there are no devices.
        /// </summary>
        private static string[] ReadDevices(string path)
        {
            try
            {
                return string.IsNullOrEmpty(path) ? new string[0] : File.ReadAllLines(path);
            }
            catch (FileNotFoundException)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// WQL's LIKE: % is any run of characters, _ any one character, and the match ignores case.
        /// </summary>
        private static Regex LikePattern(string like)
        {
            var pattern = new StringBuilder("^");
            foreach (char c in like)
            {
                pattern.Append(c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()));
            }
            return new Regex(pattern.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
