// Small working replacements of two outside libraries that the add-in uses:
// CBWebKomponente.ToolsLib (logging) and Galvira.Utils.RegistryUtil (reading settings).
using System;
using Microsoft.Win32;

namespace CBWebKomponente
{
    public static class ToolsLib
    {
        public static void LogStr(string text)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
        }
    }
}

namespace Galvira.Utils
{
    public static class RegistryUtil
    {
        // The value as a string, or defaultValue where the key or the value is missing.
        public static string ReadFromRegistry(RegistryKey root, string subKey, string name, string defaultValue)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? defaultValue : value.ToString();
            }
        }
    }
}
