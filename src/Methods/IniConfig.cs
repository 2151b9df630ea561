/*
 * Turns a launcher INI file into a LauncherConfig, setting only AllowHttp and ProtectedFiles; keys
 * that are absent leave their defaults, and unknown keys are ignored.
 */
using System;
using System.IO;
using LauncherMU.Models;

namespace LauncherMU.Methods
{
    public static class IniConfig
    {
        /// <summary>
        /// Reads key=value lines; blank lines, ';' or '#' comments and [section] headers are
        /// skipped and keys ignore case. A missing file gives the defaults.
        /// </summary>
        public static LauncherConfig Load(string path)
        {
            LauncherConfig config = new LauncherConfig();
            if (!File.Exists(path))
                return config;

            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("["))
                    continue;

                // Splitting at the first '=' keeps any later '=' inside the value, and a line
                // without '=' is dropped.
                int separator = line.IndexOf('=');
                if (separator < 0)
                    continue;

                string key = line.Substring(0, separator).Trim();
                string value = line.Substring(separator + 1).Trim();
                // Only an exact "1" sets AllowHttp, so "true" gives false; a repeated key
                // overwrites the earlier one, and ';' pieces are not trimmed, so "a; b" gives "
                // b".
                if (key.Equals("AllowHttp", StringComparison.OrdinalIgnoreCase))
                    config.AllowHttp = value == "1";
                else if (key.Equals("ProtectedFiles", StringComparison.OrdinalIgnoreCase))
                    config.ProtectedFiles = value.Split(';');
            }
            return config;
        }
    }
}
