// Stand-in for Squirrel.Windows (no registry serves it here): only what src/ calls.
// There is no Windows .lnk format here: a link is a small text file holding its target and arguments.
using System.IO;

namespace Squirrel.Shell
{
    public class ShellLink
    {
        public string Target { get; set; }
        public string Arguments { get; set; }

        /// <summary>Like a real shortcut, the link's folder must exist.</summary>
        public void Save(string linkFile)
        {
            File.WriteAllLines(linkFile, new[] { Target, Arguments ?? string.Empty });
        }
    }
}
