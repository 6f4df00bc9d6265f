/*
 * The parsed setup.pos: the download URL, resolved variables by name, and action commands in file
 * order.
 */
using System.Collections.Generic;

namespace Setup.Models
{
    public class SetupPosConfig
    {
        public string DownloadUrl { get; set; }
        public Dictionary<string, string> Variables { get; set; } = new Dictionary<string, string>();
        public List<SetupCommand> Commands { get; set; } = new List<SetupCommand>();
    }
}
