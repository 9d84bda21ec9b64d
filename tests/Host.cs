using System;
using System.Diagnostics;
using System.IO;

namespace ScrollOfEscape.Tests
{
    /// <summary>Runs the example host, one process a run, as the README's start command does.</summary>
    internal static class Host
    {
        /// <summary>
        /// Writes the config file when one is given, types the commands and returns what was
        /// printed. Without a folder, a fresh temporary one is used.
        /// </summary>
        internal static string Run(string commands, string config = null, string folder = null)
        {
            folder = folder ?? Directory.CreateTempSubdirectory().FullName;
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
                File.WriteAllText(ConfigPath(folder), config);
            }

            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\"")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(commands + "\n");
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        internal static string ConfigPath(string folder)
        {
            return Path.Combine(folder, "BepInEx", "config", "local.valheim.scrollofescape.cfg");
        }
    }
}
