namespace LauncherMU.Models
{
    /// <summary>
    /// One entry of list.json: the path relative to the client folder, its download URL and the
    /// SHA-256 of its content in hex.
    /// </summary>
    public class ServerFile
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string Hash { get; set; }
    }
}
