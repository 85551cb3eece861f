// Replacement for the WinSCP .NET assembly, written from the program's calls: session settings.
using System;

namespace WinSCP
{
    public enum Protocol
    {
        Scp
    }

    public enum FtpSecure
    {
        None
    }

    public class SessionOptions
    {
        public Protocol Protocol { get; set; }
        public int PortNumber { get; set; }
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// The host keys taken, separated by ';', each ending in its SHA-256 fingerprint as ssh
        /// prints it (for example "ssh-ed25519 255 SHA256:..."); any other key is refused.
        /// </summary>
        public string SshHostKeyFingerprint { get; set; }
        public FtpSecure FtpSecure { get; set; }
        public TimeSpan Timeout { get; set; }
    }
}
