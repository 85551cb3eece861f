// Replacement for the WinSCP .NET assembly, written from the program's calls: upload settings.
namespace WinSCP
{
    public enum TransferMode
    {
        Binary
    }

    public enum TransferResumeSupportState
    {
        Off
    }

    public class TransferResumeSupport
    {
        public TransferResumeSupportState State { get; set; }
    }

    /// <summary>
    /// Unix permissions; the number is read as octal digits, so 755 is rwxr-xr-x.
    /// </summary>
    public class FilePermissions
    {
        public FilePermissions(int octal)
        {
            Octal = octal.ToString();
        }

        public string Octal { get; }
    }

    public class TransferOptions
    {
        public TransferMode TransferMode { get; set; }
        public TransferResumeSupport ResumeSupport { get; } = new TransferResumeSupport();
        public FilePermissions FilePermissions { get; set; }
    }
}
