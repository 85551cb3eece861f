// Replacement for the WinSCP .NET assembly, written from the program's calls: an SSH session that
// runs commands and uploads files by SCP through SSH.NET.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace WinSCP
{
    public class OperationResultBase
    {
        internal string Error { get; set; }

        public bool IsSuccess => Error == null;

        /// <summary>
        /// Throws with the error text when the operation failed.
        /// </summary>
        public void Check()
        {
            // Here Check throws a plain System.Exception carrying the error text, whereas WinSCP's
            // Check throws SessionRemoteException.
            if (!IsSuccess)
                throw new Exception(Error);
        }
    }

    public class CommandExecutionResult : OperationResultBase
    {
        public string Output { get; internal set; }
    }

    public class TransferOperationResult : OperationResultBase
    {
    }

    public class FileTransferProgressEventArgs : EventArgs
    {
        /// <summary>Part of the file sent, from 0 to 1.</summary>
        public double FileProgress { get; internal set; }
    }

    public delegate void FileTransferProgressEventHandler(object sender, FileTransferProgressEventArgs e);

    public class Session : IDisposable
    {
        private ConnectionInfo _connectionInfo;
        private SshClient _ssh;
        private ScpClient _scp;
        private string _hostKeyFingerprint;
        private string _refusedHostKey;

        public event FileTransferProgressEventHandler FileTransferProgress;

        /// <summary>
        /// Connects with password login once the host key is found among SshHostKeyFingerprint.
        /// Text on the channel is windows-1251.
        /// </summary>
        public void Open(SessionOptions sessionOptions)
        {
            _hostKeyFingerprint = sessionOptions.SshHostKeyFingerprint ?? "";
            _connectionInfo = new ConnectionInfo(sessionOptions.HostName, sessionOptions.PortNumber, sessionOptions.UserName,
                new PasswordAuthenticationMethod(sessionOptions.UserName, sessionOptions.Password))
            {
                Timeout = sessionOptions.Timeout,
                Encoding = Encoding.GetEncoding("windows-1251")
            };
            _ssh = new SshClient(_connectionInfo);
            _ssh.HostKeyReceived += CheckHostKey;
            try
            {
                _ssh.Connect();
            }
            catch (SshConnectionException) when (_refusedHostKey != null)
            {
                throw new SshConnectionException($"Host key {_refusedHostKey} of {sessionOptions.HostName} is not among the trusted fingerprints");
            }
        }

        private void CheckHostKey(object sender, HostKeyEventArgs e)
        {
            e.CanTrust = _hostKeyFingerprint.Split(';').Any(f => f.Trim().EndsWith(e.FingerPrintSHA256, StringComparison.Ordinal));
            _refusedHostKey = e.CanTrust ? null : $"{e.HostKeyName} {e.KeyLength} SHA256:{e.FingerPrintSHA256}";
        }

        public CommandExecutionResult ExecuteCommand(string command)
        {
            using (var cmd = _ssh.CreateCommand(command))
            {
                cmd.Execute();
                return new CommandExecutionResult
                {
                    Output = cmd.Result,
                    Error = cmd.ExitStatus == 0 ? null : (string.IsNullOrEmpty(cmd.Error) ? $"{command}: exit status {cmd.ExitStatus}" : cmd.Error)
                };
            }
        }

        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove, TransferOptions options)
        {
            var result = new TransferOperationResult();
            _scp = new ScpClient(_connectionInfo, RemotePathTransformation.ShellQuote);
            _scp.HostKeyReceived += CheckHostKey;
            _scp.Uploading += (sender, e) => FileTransferProgress?.Invoke(this,
                new FileTransferProgressEventArgs { FileProgress = e.Size > 0 ? (double)e.Uploaded / e.Size : 1 });
            try
            {
                _scp.Connect();
                // The local path is opened as one file. A wildcard or a directory, which WinSCP's
                // PutFiles accepts, fails here, and the exception text lands in Error.
                using (var file = File.OpenRead(localPath))
                {
                    _scp.Upload(file, remotePath);
                }
                if (options?.FilePermissions != null)
                {
                    ExecuteCommand($"chmod {options.FilePermissions.Octal} '{remotePath}'").Check();
                }
                if (remove)
                {
                    File.Delete(localPath);
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            finally
            {
                _scp?.Dispose();
                _scp = null;
            }
            return result;
        }

        /// <summary>
        /// Ends the session; a transfer under way stops with an error.
        /// </summary>
        public void Close()
        {
            _scp?.Dispose();
            _ssh?.Dispose();
            _ssh = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
