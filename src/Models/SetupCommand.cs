namespace Setup.Models
{
    /// <summary>
    /// One action line of setup.pos, with the section it stands in.
    /// </summary>
    public class SetupCommand
    {
        public SetupAction Action { get; set; }
        public string Source { get; set; }
        public string Destination { get; set; }
        public string[] Params { get; set; }
        public string Section { get; set; }
    }
}
