// Stand-in for the WinSCP .NET assembly, which drives a Windows program: the members the program calls,
// handing the work on to SSH.NET for SFTP and to FluentFTP for FTP.
using FluentFTP;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WinSCP
{
    public enum Protocol
    {
        Sftp,
        Ftp
    }

    public class SessionOptions
    {
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public Protocol Protocol { get; set; }

        /// <summary>
        /// The SHA-256 fingerprint of the server's host key, the base64 that ssh-keygen -l prints after
        /// "SHA256:"; a leading key type and bit count and trailing '=' may stand in it.
        /// </summary>
        public string SshHostKeyFingerprint { get; set; }
    }

    public class TransferOptions
    {
    }

    public class TransferOperationResult
    {
        public List<Exception> Failures { get; } = new List<Exception>();
        public bool IsSuccess => Failures.Count == 0;
    }

    public sealed class Session : IDisposable
    {
        private IDisposable _client;
        private Action<string, string> _put;

        /// <summary>
        /// Connects and logs in; throws when it cannot, or when the SSH host key is not the one given.
        /// </summary>
        public void Open(SessionOptions options)
        {
            if (options.Protocol == Protocol.Sftp)
            {
                var sftp = new SftpClient(options.HostName, options.UserName, options.Password);
                _client = sftp;
                var expected = options.SshHostKeyFingerprint?.Split(' ').Last().Replace("SHA256:", "").TrimEnd('=');
                sftp.HostKeyReceived += (_, e) => e.CanTrust = e.FingerPrintSHA256.TrimEnd('=') == expected;
                sftp.Connect();
                _put = (local, remote) =>
                {
                    using var stream = File.OpenRead(local);
                    sftp.UploadFile(stream, remote);
                };
            }
            else
            {
                var ftp = new FtpClient(options.HostName, options.UserName, options.Password);
                _client = ftp;
                ftp.Connect();
                _put = (local, remote) =>
                {
                    if (ftp.UploadFile(local, remote, FtpRemoteExists.Overwrite, true) == FtpStatus.Failed)
                        throw new IOException($"upload of {local} to {remote} failed");
                };
            }
        }

        /// <summary>
        /// Uploads the local file to the remote path; a failed transfer is reported in the result, not
        /// thrown. With remove, the local file is deleted once it is uploaded.
        /// </summary>
        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove, TransferOptions options)
        {
            var result = new TransferOperationResult();
            try
            {
                _put(localPath, remotePath);
                if (remove) File.Delete(localPath);
            }
            catch (Exception e)
            {
                result.Failures.Add(e);
            }
            return result;
        }

        public void Dispose() => _client?.Dispose();
    }
}
