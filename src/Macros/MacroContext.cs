/*
 * Holds mutable machine state (position, tools, feed, spindle, probe results) alongside delegates
 * for motion, dwell, spindle, coolant, messaging and probing; no delegate has an initializer, so
 * each starts null until assigned.
 */
using System;

namespace CncController.Macros
{
    public sealed class MacroContext
    {
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double PosZ { get; set; }
        public int CurrentTool { get; set; }
        public int RequestedTool { get; set; }
        public double FeedRate { get; set; }
        public bool SpindleRunning { get; set; }
        public double SpindleRpm { get; set; }
        /// <summary>
        /// Each axis argument is a nullable double, so a caller can pass a value for some axes and
        /// null for others.
        /// </summary>
        public Action<double?, double?, double?> RapidAction { get; set; }
        public Action<double?, double?, double?, double> MoveAction { get; set; }
        public Action<double> DwellAction { get; set; }
        public Action<bool, bool, double> SpindleAction { get; set; }
        public Action<bool> CoolantAction { get; set; }
        public Action WaitAction { get; set; }
        public bool ToolChangeAutomatic { get; set; }
        public bool StopMacroAfterWait { get; set; }
        public Action<string> MessageAction { get; set; }
        public Action<string> LogAction { get; set; }
        public Action<int> SetToolAction { get; set; }
        public Action<string, int> GCodeFileAction { get; set; }
        public bool Finished { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>
        /// This is the only delegate annotated nullable, and the only one that returns a result.
        /// </summary>
        public Func<double?, double?, double?, double, bool>? ProbeAction { get; set; }
        /// <summary>
        /// Plain settable values: nothing here links them to the boolean that ProbeAction returns.
        /// </summary>
        public bool ProbeTripped { get; set; }
        public double ProbeX { get; set; }
        public double ProbeY { get; set; }
        public double ProbeZ { get; set; }
    }
}
