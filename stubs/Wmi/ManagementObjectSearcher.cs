// Stand-in for Windows' WMI (System.Management) off Windows: only what the hardware code reads, answered from this machine.
// Win32_BIOS.SerialNumber is /etc/machine-id; Win32_Processor.ProcessorID is the processor's model line of /proc/cpuinfo.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public EnumerationOptions Options { get; } = new EnumerationOptions();

        // query: SELECT <property> FROM <class>
        public IEnumerable<ManagementObject> Get()
        {
            // Only the second and fourth words are read, so a WHERE clause or a list of properties
            // is ignored, unlike WMI; Options.Timeout is never applied either.
            string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string property = words[1];
            string value = words[3] switch
            {
                "Win32_BIOS" => File.ReadAllText("/etc/machine-id").Trim(),
                "Win32_Processor" => File.ReadLines("/proc/cpuinfo")
                    .Where(line => line.StartsWith("model name") || line.StartsWith("CPU part"))
                    .Select(line => line.Substring(line.IndexOf(':') + 1).Trim())
                    .FirstOrDefault(),
                _ => throw new NotSupportedException("Invalid class " + words[3])
            };
            if (value == null) yield break;
            yield return new ManagementObject(new Dictionary<string, object> { { property, value } });
        }
    }
}
