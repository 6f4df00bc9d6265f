/*
 * Turns setup.pos into a SetupPosConfig in one pass over its lines. Each trimmed line first has
 * defined ${NAME} variables expanded. It is then treated as a comment, a section header, or a
 * name=value pair handled according to the current section. Relative variable values resolve
 * against the solution root from DetectSolutionRoot, or else against the script's own folder.
 * Unknown actions and lines without '=' are dropped without error.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Setup.Models;

namespace Setup.Services
{
    /// <summary>
    /// Reads the install script setup.pos: [Setup] holds DownloadUrl, [Variables] holds NAME=value
    /// pairs usable as ${NAME} in later lines, and every other section holds Action=arg1|arg2|...
    /// lines.
    /// </summary>
    public static class SetupPosParser
    {
        private const string FileName = "setup.pos";

        public static string FindSetupPosFile()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            // Only the application's own folder is searched; the result is null when setup.pos is
            // not there.
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// The first folder, from the application's folder upwards, that holds a .sln file; null on
        /// an installed machine.
        /// </summary>
        public static string DetectSolutionRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null)
            {
                if (dir.GetFiles("*.sln").Length > 0)
                    return dir.FullName;
                dir = dir.Parent;
            }
            return null;
        }

        public static SetupPosConfig Parse(string path, string solutionRoot)
        {
            var config = new SetupPosConfig();
            // Variabilele relative sunt fata de radacina solutiei sau, fara ea, fata de setup.pos
            string baseDir = solutionRoot ?? Path.GetDirectoryName(Path.GetFullPath(path));
            string section = "";

            foreach (string rawLine in File.ReadAllLines(path))
            {
                // Expansion runs before every other check and sees only variables defined on
                // earlier lines, so a ${NAME} used before its definition stays literal.
                string line = ExpandVariables(rawLine.Trim(), config);
                if (line.Length == 0 || line.StartsWith(";")) continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Inner text is trimmed, so "[ Install ]" becomes "Install"; lines before any
                    // header belong to section "" and are parsed as commands.
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int eq = line.IndexOf('=');
                // Only the first '=' splits, so a value may itself contain '='.
                if (eq < 0) continue;
                string name = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();

                if (section.Equals("Setup", StringComparison.OrdinalIgnoreCase))
                {
                    if (name.Equals("DownloadUrl", StringComparison.OrdinalIgnoreCase))
                        config.DownloadUrl = value;
                }
                else if (section.Equals("Variables", StringComparison.OrdinalIgnoreCase))
                {
                    // A repeated name replaces the earlier value. For example, RELEASE=Release
                    // with base C:\src becomes C:\src\Release.
                    config.Variables[name] = Path.IsPathRooted(value)
                        ? value
                        : Path.GetFullPath(Path.Combine(baseDir, value));
                }
                else
                {
                    // Every section other than Setup and Variables, such as Install or
                    // PostInstall.FreshOnly, holds commands, and each command keeps its section
                    // name.
                    var command = ParseCommand(name, value, section);
                    if (command != null)
                        config.Commands.Add(command);
                }
            }

            return config;
        }

        private static SetupCommand ParseCommand(string actionName, string value, string section)
        {
            // Names match the enum ignoring case, so "copy" parses as Copy; a name that is not in
            // SetupAction returns null and the line is dropped.
            string known = Enum.GetNames(typeof(SetupAction))
                .FirstOrDefault(n => n.Equals(actionName, StringComparison.OrdinalIgnoreCase));
            if (known == null) return null;

            var command = new SetupCommand
            {
                Action = (SetupAction)Enum.Parse(typeof(SetupAction), known),
                Params = value.Split('|').Select(p => p.Trim()).ToArray(),
                Section = section
            };

            // Only the listed actions fill Source or Destination; every other action reads its
            // arguments from Params alone.
            switch (command.Action)
            {
                case SetupAction.Copy:
                case SetupAction.CopyIfNew:
                case SetupAction.CopyAll:
                case SetupAction.Exec:
                    // Split always yields at least one element, so Params[0] exists even for an
                    // empty value. "a|b" gives Source a and Destination b, while a single part
                    // leaves Destination null.
                    command.Source = command.Params[0];
                    if (command.Params.Length > 1)
                        command.Destination = command.Params[1];
                    break;
                case SetupAction.Delete:
                case SetupAction.RmDir:
                case SetupAction.RmDirRecursive:
                case SetupAction.Create:
                    command.Destination = command.Params[0];
                    break;
            }

            return command;
        }

        /// <summary>
        /// Replaces ${NAME} of a variable already defined; any other ${...} stays as written.
        /// </summary>
        private static string ExpandVariables(string line, SetupPosConfig config)
        {
            // \w+ allows only letters, digits and underscores in names, and the dictionary lookup
            // is case-sensitive, so ${release} does not match RELEASE.
            return Regex.Replace(line, @"\$\{(\w+)\}", match =>
                config.Variables.TryGetValue(match.Groups[1].Value, out string value) ? value : match.Value);
        }
    }
}
