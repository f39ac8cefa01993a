// Stands in for System.Management (WMI) with the members the programs call. It answers
// "SELECT * FROM Win32_Process [WHERE <property> = <value> | <property> LIKE '<pattern>']"
// from /proc, and the Win32_Process GetOwner method from the process's uid and /etc/passwd.
// A process run by mono is named after its .exe, as Windows names it.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementBaseObject
    {
        protected Dictionary<string, object> _props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!_props.TryGetValue(propertyName, out value))
                    throw new ManagementException("Not found");
                return value;
            }
            set { _props[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(int pid, string name, int uid)
        {
            _props["ProcessId"] = (uint)pid;
            _props["Name"] = name;
            _uid = uid;
        }

        int _uid;

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            if (!string.Equals(methodName, "GetOwner", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Method not found");
            return null;
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            GetMethodParameters(methodName);
            ManagementBaseObject result = new ManagementBaseObject();
            // Only User is set. The real GetOwner also returns Domain and ReturnValue, so reading
            // either of them from this result throws ManagementException.
            result["User"] = UserName(_uid);
            return result;
        }

        static string UserName(int uid)
        {
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string[] parts = line.Split(':');
                if (parts.Length > 2 && parts[2] == uid.ToString())
                    return parts[0];
            }
            return uid.ToString();
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex QueryPattern = new Regex(
            @"^\s*select\s+\*\s+from\s+(?<class>\w+)(\s+where\s+(?<prop>\w+)\s*(?<op>=|like)\s*(?<value>'[^']*'|""[^""]*""|\S+))?\s*$",
            RegexOptions.IgnoreCase);

        string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match m = QueryPattern.Match(_query);
            if (!m.Success || !string.Equals(m.Groups["class"].Value, "Win32_Process", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid query");
            List<ManagementObject> found = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid))
                    continue;
                ManagementObject obj = Read(pid);
                if (obj != null && (!m.Groups["prop"].Success || Matches(obj, m.Groups["prop"].Value, m.Groups["op"].Value, m.Groups["value"].Value)))
                    found.Add(obj);
            }
            return new ManagementObjectCollection(found);
        }

        static bool Matches(ManagementObject obj, string prop, string op, string value)
        {
            if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"'))
                value = value.Substring(1, value.Length - 2);
            // Only ProcessId and Name exist here. A WHERE on any other Win32_Process property,
            // such as CommandLine, therefore throws ManagementException rather than filtering as
            // WMI does.
            object actual = obj[prop];
            string text = actual == null ? null : actual.ToString();
            if (text == null)
                return false;
            if (op == "=")
                return string.Equals(text, value, StringComparison.OrdinalIgnoreCase);
            string pattern = "^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        static ManagementObject Read(int pid)
        {
            try
            {
                string dir = "/proc/" + pid;
                string[] args = File.ReadAllText(dir + "/cmdline").Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                string comm = File.ReadAllText(dir + "/comm").Trim();
                int uid = -1;
                foreach (string line in File.ReadAllLines(dir + "/status"))
                    if (line.StartsWith("Uid:"))
                        uid = int.Parse(line.Substring(4).Trim().Split('\t', ' ')[0]);
                string name = comm;
                if (args.Length > 0)
                {
                    name = Path.GetFileName(args[0]);
                    // mono [options] Program.exe args: the process is the program.
                    if (name.StartsWith("mono", StringComparison.Ordinal))
                        foreach (string a in args)
                            if (a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                            {
                                name = Path.GetFileName(a.Replace('\\', '/'));
                                break;
                            }
                }
                return new ManagementObject(pid, name, uid);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        public void Dispose()
        {
        }
    }
}
