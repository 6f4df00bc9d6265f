namespace Setup.Models
{
    public class DownloadProgress
    {
        /// <summary>
        /// From 0 to 100; 0 while the total size is unknown.
        /// </summary>
        public double Percentage { get; set; }
        public string Status { get; set; }
    }
}
