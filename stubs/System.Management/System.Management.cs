// A plain stand-in for WMI's Win32_Printer class, for Mono, whose System.Management throws
// NotImplementedException on every call. It holds only the members that GarlaLix calls, and keeps
// the printers in the text file named by the environment variable WIN32_PRINTERS, one printer a
// line: name, driver name, port name, tab-separated. DeviceID and Name are the name.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ConnectionOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementPath
    {
        /// <summary>The local computer's root\cimv2, the only namespace here.</summary>
        public static ManagementPath DefaultPath
        {
            get { return new ManagementPath(); }
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
        }

        public ManagementScope(ManagementPath path)
        {
        }

        /// <summary>The printers file is opened by each query and method, so there is nothing to connect.</summary>
        public void Connect()
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery()
        {
        }

        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
    }

    public class ManagementBaseObject
    {
        // WMI property names are case-insensitive.
        private readonly Dictionary<string, object> mProperties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return mProperties[propertyName]; }
            set { mProperties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>The Win32 error RenamePrinter returns when the new name is taken.</summary>
        private const uint ERROR_PRINTER_ALREADY_EXISTS = 1802;

        internal ManagementObject(string[] printer)
        {
            this["DeviceID"] = printer[0];
            this["Name"] = printer[0];
            this["DriverName"] = printer[1];
            this["PortName"] = printer[2];
        }

        protected ManagementObject()
        {
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            ManagementBaseObject outParameters = new ManagementBaseObject();
            outParameters["ReturnValue"] = InvokeMethod(methodName, new object[] { inParameters["NewPrinterName"] });
            return outParameters;
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "RenamePrinter")
            {
                throw new ArgumentException("Win32_Printer has no method " + methodName + " here.");
            }
            string newName = (string)args[0];
            List<string[]> printers = Printers.Read();
            if (printers.Any(p => string.Equals(p[0], newName, StringComparison.OrdinalIgnoreCase)))
            {
                return ERROR_PRINTER_ALREADY_EXISTS;
            }
            printers.Single(p => p[0] == (string)this["DeviceID"])[0] = newName;
            Printers.Write(printers);
            this["DeviceID"] = newName;
            this["Name"] = newName;
            return 0u;
        }

        public void Delete()
        {
            List<string[]> printers = Printers.Read();
            printers.RemoveAll(p => p[0] == (string)this["DeviceID"]);
            Printers.Write(printers);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path)
        {
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> mObjects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            mObjects = objects;
        }

        public int Count
        {
            get { return mObjects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return mObjects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ObjectQuery mQuery;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            mQuery = query;
        }

        /// <summary>
        /// Returns the printers that meet the query's WHERE clause: conditions of the form
        /// Property LIKE|=|!= 'value', joined by AND, where a value escapes ' and \ with \ and
        /// LIKE takes % for any run of characters. WQL compares strings case-insensitively.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match where = Regex.Match(mQuery.QueryString, @"\sWHERE\s(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string clause = where.Success ? where.Groups[1].Value : "";
            List<Match> conditions = Regex.Matches(clause, @"\G\s*(?:AND\s+)?(\w+)\s*(LIKE|!=|=)\s*'((?:[^'\\]|\\.)*)'\s*", RegexOptions.IgnoreCase)
                .Cast<Match>().ToList();
            if (conditions.Sum(c => c.Length) != clause.Length)
            {
                throw new ArgumentException("Invalid query: " + mQuery.QueryString);
            }
            var tests = conditions.Select(c => new
            {
                Property = c.Groups[1].Value,
                Op = c.Groups[2].Value.ToUpperInvariant(),
                Value = Regex.Replace(c.Groups[3].Value, @"\\(.)", "$1")
            }).ToList();
            List<ManagementObject> found = new List<ManagementObject>();
            foreach (string[] printer in Printers.Read())
            {
                ManagementObject item = new ManagementObject(printer);
                if (tests.All(t => Meets(item[t.Property].ToString(), t.Op, t.Value)))
                {
                    found.Add(item);
                }
            }
            return new ManagementObjectCollection(found);
        }

        private static bool Meets(string property, string op, string value)
        {
            if (op == "LIKE")
            {
                string pattern = "^" + string.Join(".*", value.Split('%').Select(Regex.Escape)) + "$";
                return Regex.IsMatch(property, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            return string.Equals(property, value, StringComparison.OrdinalIgnoreCase) == (op == "=");
        }
    }

    /// <summary>The printers file named by WIN32_PRINTERS: name, driver name, port name a line.</summary>
    internal static class Printers
    {
        private static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("WIN32_PRINTERS"); }
        }

        internal static List<string[]> Read()
        {
            return File.ReadAllLines(FilePath, Encoding.UTF8).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList();
        }

        internal static void Write(List<string[]> printers)
        {
            File.WriteAllLines(FilePath, printers.Select(p => string.Join("\t", p)), new UTF8Encoding(false));
        }
    }
}
