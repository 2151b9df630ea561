namespace LauncherMU.Models
{
    /// <summary>
    /// The status.php answer: whether the game server is online and the external links.
    /// </summary>
    public class LauncherStatus
    {
        public bool Online { get; set; }
        public string Site { get; set; }
        public string Discord { get; set; }
        public string Whatsapp { get; set; }
    }
}
