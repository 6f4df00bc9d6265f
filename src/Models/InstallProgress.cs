/*
 * One install progress report: the step number out of the total, the step's displayed name, and a
 * percentage.
 */
namespace Setup.Models
{
    public class InstallProgress
    {
        public int CurrentStep { get; set; }
        public int TotalSteps { get; set; }
        public string StepName { get; set; }
        /// <summary>
        /// From 0 to 100.
        /// </summary>
        public double Percentage { get; set; }
    }
}
