// Stand-in for the framework's System.Management (WMI), for running SDCardLib under Mono, whose
// own System.Management throws NotImplementedException. It is not WMI: it answers the queries of
// RawDiskAccess.EnumerateDevices from the folder named by the environment variable STUB_DEVICES,
// read at each query. A file PhysicalDrive<N> is removable disk N, and a symlink <L>: to such a
// file is that disk's volume with drive letter L. Only the members that SDCardLib calls are here.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    #region WMI types

    public class ManagementException : Exception
    {
        internal ManagementException(string message) : base(message)
        { }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string className, params object[] namesAndValues)
        {
            ClassName = className;
            for (int i = 0; i < namesAndValues.Length; i += 2)
                _properties[(string)namesAndValues[i]] = namesAndValues[i + 1];
        }

        internal string ClassName { get; }

        /// <summary>
        /// Property names are case-insensitive, as in WMI; an unknown one throws "Not found".
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                if (!_properties.TryGetValue(propertyName, out var value))
                    throw new ManagementException("Not found");
                return value;
            }
        }

        internal bool Matches(string propertyName, string value)
        {
            return _properties.TryGetValue(propertyName, out var property)
                && string.Equals(Convert.ToString(property, CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly List<ManagementObject> _related;

        internal ManagementObject(string className, IEnumerable<ManagementObject> related, params object[] namesAndValues)
            : base(className, namesAndValues)
        {
            _related = related.ToList();
        }

        /// <summary>
        /// Returns only the objects given to the constructor whose class name matches; real WMI
        /// looks up the associated instances through an ASSOCIATORS OF query.
        /// </summary>
        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return new ManagementObjectCollection(_related.Where(o => string.Equals(o.ClassName, relatedClass, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> objects)
        {
            _objects = objects.ToList();
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_objects.GetEnumerator());
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly IEnumerator<ManagementBaseObject> _objects;

            internal ManagementObjectEnumerator(IEnumerator<ManagementBaseObject> objects)
            {
                _objects = objects;
            }

            public ManagementBaseObject Current => _objects.Current;

            public bool MoveNext()
            {
                return _objects.MoveNext();
            }

            /// <summary>
            /// Does nothing here; the real enumerator releases its underlying WMI enumerator when
            /// disposed.
            /// </summary>
            public void Dispose()
            { }
        }
    }

    /// <summary>
    /// Runs a WQL query of the form "Select * From Class [Where Property = value]" at Get().
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Only "Select * From" a class with at most one "Property = value" test is accepted, and
        /// anything else throws Invalid query; real WQL also accepts property lists, AND, OR, LIKE
        /// and other operators.
        /// </summary>
        private static readonly Regex Query = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*(?:'([^']*)'|(\w+)))?\s*$", RegexOptions.IgnoreCase);

        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match query = Query.Match(_queryString);
            if (!query.Success)
                throw new ManagementException("Invalid query");

            IEnumerable<ManagementBaseObject> objects = StubDevices.Instances(query.Groups[1].Value);
            if (query.Groups[2].Success)
            {
                string value = query.Groups[3].Success ? query.Groups[3].Value : query.Groups[4].Value;
                objects = objects.Where(o => o.Matches(query.Groups[2].Value, value));
            }

            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        { }
    }

    #endregion // WMI types

    #region Stand-in devices

    internal static class StubDevices
    {
        [DllImport("libc")]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        /// <summary>
        /// The file name that a symlink points to, or null when the path is no symlink.
        /// </summary>
        private static string LinkTarget(string path)
        {
            var buffer = new byte[4096];
            long length = (long)readlink(path, buffer, (IntPtr)buffer.Length);
            return length < 0 ? null : Path.GetFileName(Encoding.UTF8.GetString(buffer, 0, (int)length));
        }

        internal static IEnumerable<ManagementBaseObject> Instances(string className)
        {
            var folder = Environment.GetEnvironmentVariable("STUB_DEVICES");
            var entries = Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder).OrderBy(p => p, StringComparer.Ordinal).ToList() : new List<string>();
            var links = entries.Select(p => new { Name = Path.GetFileName(p), Target = LinkTarget(p) }).ToList();
            var volumes = links.Where(l => l.Target != null && Regex.IsMatch(l.Name, "^[A-Za-z]:$"))
                .Select(l => new { Letter = l.Name.ToUpperInvariant(), Disk = l.Target }).ToList();

            switch (className.ToLowerInvariant())
            {
                case "win32_diskdrive":
                    return links.Where(l => l.Target == null)
                        .Select(l => l.Name)
                        .Where(name => Regex.IsMatch(name, @"^PhysicalDrive\d+$"))
                        .Select(name =>
                        {
                            uint index = uint.Parse(name.Substring("PhysicalDrive".Length), CultureInfo.InvariantCulture);
                            var partitions = volumes.Where(v => v.Disk == name).Select((v, k) =>
                                new ManagementObject("Win32_DiskPartition",
                                    new[] { new ManagementObject("Win32_LogicalDisk", new ManagementObject[0], "DeviceID", v.Letter) },
                                    "DeviceID", $"Disk #{index}, Partition #{k}", "Index", (uint)k));
                            return new ManagementObject("Win32_DiskDrive", partitions,
                                "Index", index, "Name", $@"\\.\PHYSICALDRIVE{index}", "DeviceID", $@"\\.\PHYSICALDRIVE{index}",
                                "Caption", "Stub SD Card Reader", "MediaType", "Removable Media");
                        }).ToList();
                case "win32_volume":
                    return volumes.Select(v => new ManagementObject("Win32_Volume", new ManagementObject[0],
                        "DriveType", 2u, "DriveLetter", v.Letter, "Name", v.Letter + @"\")).ToList();
                default:
                    throw new ManagementException("Invalid class");
            }
        }
    }

    #endregion // Stand-in devices
}
