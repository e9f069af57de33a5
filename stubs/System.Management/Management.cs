using System.Collections;
using System.Collections.Generic;
using System.IO;

// Stand-in for Windows Management Instrumentation, which Linux lacks. The instances come from the
// text file named by the environment variable WMI_DATA: a line "[ClassName]" starts an instance of
// that class, and each "Name=Value" line under it sets one of its properties.
namespace System.Management
{
    public class ManagementClass
    {
        private readonly string m_className;

        public ManagementClass(string path)
        {
            m_className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(m_className);
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string m_className;

        // The query has the form "SELECT * FROM <class>".
        public ManagementObjectSearcher(string queryString)
        {
            m_className = queryString.Substring(queryString.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase) + 6).Trim();
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(m_className);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_objects = new List<ManagementObject>();

        // A missing file throws, as a failed WMI query does.
        internal ManagementObjectCollection(string className)
        {
            ManagementObject current = null;
            foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("WMI_DATA")))
            {
                int separator = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = null;
                    if (string.Equals(line.Substring(1, line.Length - 2), className, StringComparison.OrdinalIgnoreCase))
                    {
                        current = new ManagementObject();
                        m_objects.Add(current);
                    }
                }
                else if ((current != null) && (separator > 0))
                {
                    // The value is all after the first '=', padding included.
                    current.m_properties[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }
        }

        public int Count
        {
            get { return m_objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        internal readonly Dictionary<string, object> m_properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // A property that the instance lacks gives null.
        public object this[string propertyName]
        {
            get
            {
                object value;
                m_properties.TryGetValue(propertyName, out value);
                return value;
            }
        }
    }
}
