// Replacement for the WinSCP .NET assembly, written from the program's calls: session settings.
using System;

namespace WinSCP
{
    public enum Protocol
    {
        Scp
    }

    public enum SshHostKeyPolicy
    {
        /// <summary>Any host key is taken.</summary>
        GiveUpSecurityAndAcceptAny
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
        public SshHostKeyPolicy SshHostKeyPolicy { get; set; }
        public FtpSecure FtpSecure { get; set; }
        public TimeSpan Timeout { get; set; }
    }
}
