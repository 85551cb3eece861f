// Replacement for the WinSCP .NET assembly, written from the program's calls: an SSH session that
// runs commands and uploads files by SCP through SSH.NET.
using System;
using System.IO;
using System.Text;
using Renci.SshNet;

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

        public event FileTransferProgressEventHandler FileTransferProgress;

        /// <summary>
        /// Connects with password login. SSH.NET takes any host key when no handler refuses it,
        /// which is the only policy the options know. Text on the channel is windows-1251.
        /// </summary>
        public void Open(SessionOptions sessionOptions)
        {
            _connectionInfo = new ConnectionInfo(sessionOptions.HostName, sessionOptions.PortNumber, sessionOptions.UserName,
                new PasswordAuthenticationMethod(sessionOptions.UserName, sessionOptions.Password))
            {
                Timeout = sessionOptions.Timeout,
                Encoding = Encoding.GetEncoding("windows-1251")
            };
            _ssh = new SshClient(_connectionInfo);
            _ssh.Connect();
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
            _scp.Uploading += (sender, e) => FileTransferProgress?.Invoke(this,
                new FileTransferProgressEventArgs { FileProgress = e.Size > 0 ? (double)e.Uploaded / e.Size : 1 });
            try
            {
                _scp.Connect();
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
