/*
 * Holds application preferences as plain properties: configs path, startup and scheduling flags,
 * window size, theme, service mode and update notices.
 */
namespace CalvaRex
{
    public class AppSettings
    {
        public string configsPath { get; set; }
        public bool runAtStartup { get; set; }
        public bool runSchedulingAtStart { get; set; }
        public double windowWidth { get; set; }
        public double windowHeight { get; set; }
        public bool darkTheme { get; set; }
        public bool runAsService { get; set; }
        public bool dontNotifyUpdates { get; set; }
    }
}
