namespace LauncherMU.Models
{
    /// <summary>
    /// Settings read from Launcher.ini by IniConfig.Load.
    /// </summary>
    public class LauncherConfig
    {
        public bool AllowHttp { get; set; }
        public string[] ProtectedFiles { get; set; }
    }
}
