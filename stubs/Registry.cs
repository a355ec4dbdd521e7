// Stand-in for the Windows registry (Microsoft.Win32.RegistryKey), which does not exist on Linux.
// The keys live in a .reg-style text file named by the environment variable FDTW_REGISTRY:
// sections [HKEY_LOCAL_MACHINE\...], values "name"="text" or "name"=dword:0000000n.
// No file means an empty registry. Only the members the project calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Win32
{
    public enum RegistryHive
    {
        LocalMachine
    }

    public enum RegistryView
    {
        Default,
        Registry64,
        Registry32
    }

    public class RegistryKey : IDisposable
    {
        private static readonly object fileLock = new object();
        private readonly string path;

        private RegistryKey(string path)
        {
            this.path = path;
        }

        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            // Hive and view are ignored: every key sits under HKEY_LOCAL_MACHINE in one file,
            // whereas Windows keeps separate 32-bit and 64-bit views.
            return new RegistryKey("HKEY_LOCAL_MACHINE");
        }

        public RegistryKey OpenSubKey(string name)
        {
            return OpenSubKey(name, false);
        }

        /// <summary>
        /// A key exists when it or one of its subkeys has a section in the file.
        /// </summary>
        public RegistryKey OpenSubKey(string name, bool writable)
        {
            // writable is ignored, so SetValue works on a key opened read-only, whereas
            // RegistryKey then throws UnauthorizedAccessException.
            string full = path + "\\" + name.Trim('\\');
            lock (fileLock)
            {
                foreach (string section in Load().Keys)
                {
                    if (section.Equals(full, StringComparison.OrdinalIgnoreCase) || section.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        return new RegistryKey(full);
                    }
                }
            }
            return null;
        }

        public RegistryKey CreateSubKey(string name)
        {
            string full = path + "\\" + name.Trim('\\');
            lock (fileLock)
            {
                Dictionary<string, Dictionary<string, object>> keys = Load();
                if (!keys.ContainsKey(full))
                {
                    keys[full] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    Save(keys);
                }
            }
            return new RegistryKey(full);
        }

        public object GetValue(string name)
        {
            lock (fileLock)
            {
                Dictionary<string, Dictionary<string, object>> keys = Load();
                if (keys.TryGetValue(path, out Dictionary<string, object> values) && values.TryGetValue(name, out object value))
                {
                    return value;
                }
            }
            return null;
        }

        public void SetValue(string name, object value)
        {
            lock (fileLock)
            {
                Dictionary<string, Dictionary<string, object>> keys = Load();
                if (!keys.TryGetValue(path, out Dictionary<string, object> values))
                {
                    values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    keys[path] = values;
                }
                // Only int is kept as a DWORD; anything else, byte[] and string[] included, is
                // stored as its ToString text, whereas RegistryKey stores those as binary and
                // multi-string values. A null value fails here with NullReferenceException,
                // whereas RegistryKey throws ArgumentNullException.
                values[name] = value is int ? value : value.ToString();
                Save(keys);
            }
        }

        public string[] GetValueNames()
        {
            lock (fileLock)
            {
                Dictionary<string, Dictionary<string, object>> keys = Load();
                return keys.TryGetValue(path, out Dictionary<string, object> values) ? values.Keys.ToArray() : new string[0];
            }
        }

        public void Dispose()
        {
        }

        private static string FileName()
        {
            return Environment.GetEnvironmentVariable("FDTW_REGISTRY");
        }

        private static Dictionary<string, Dictionary<string, object>> Load()
        {
            Dictionary<string, Dictionary<string, object>> keys = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            string file = FileName();
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return keys;
            }
            Dictionary<string, object> values = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    keys[line.Substring(1, line.Length - 2)] = values;
                }
                else if (values != null && line.StartsWith("\""))
                {
                    int split = line.IndexOf("\"=", 1);
                    if (split < 0)
                    {
                        continue;
                    }
                    string name = Unescape(line.Substring(1, split - 1));
                    string data = line.Substring(split + 2);
                    if (data.StartsWith("dword:"))
                    {
                        values[name] = Convert.ToInt32(data.Substring(6), 16);
                    }
                    else
                    {
                        values[name] = Unescape(data.Substring(1, data.Length - 2));
                    }
                }
            }
            return keys;
        }

        private static void Save(Dictionary<string, Dictionary<string, object>> keys)
        {
            StringBuilder text = new StringBuilder("Windows Registry Editor Version 5.00\n");
            foreach (KeyValuePair<string, Dictionary<string, object>> key in keys)
            {
                text.Append("\n[" + key.Key + "]\n");
                foreach (KeyValuePair<string, object> value in key.Value)
                {
                    string data = value.Value is int number ? "dword:" + number.ToString("x8") : "\"" + Escape((string)value.Value) + "\"";
                    text.Append("\"" + Escape(value.Key) + "\"=" + data + "\n");
                }
            }
            File.WriteAllText(FileName(), text.ToString());
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string Unescape(string text)
        {
            StringBuilder plain = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    i++;
                }
                plain.Append(text[i]);
            }
            return plain.ToString();
        }
    }
}
