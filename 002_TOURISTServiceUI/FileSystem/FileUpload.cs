/*
 * Reads SMB share settings from the shared Ini settings and uploads one local file to that share
 * under Tourist_Datensicherung\{givenFolder}\{subfolder}. The constructor loads the settings, and
 * a caller then runs Connect, Login and Upload in that order on the one SMB2Client. Upload creates
 * the remote folders one level at a time. It then proves that the folder can be listed and that a
 * probe file can be created, written, read back and deleted. Only after that does it stream the
 * file in 64 KiB chunks. Login disconnects when it fails, and Upload always logs off and
 * disconnects when it ends, so every further upload needs a new Connect and Login.
 */
using Serilog;
using SMBLibrary;
using SMBLibrary.Client;
using static TOURISTServiceUI.Services.AppServices;

namespace TOURISTServiceUI.FileSystem
{
    class FileUpload
    {
        private string? UncServer { get; set; }
        private string? UncShareName { get; set; }
        private string? UncUsername { get; set; }
        private string? UncPassword { get; set; }
        private string? UncDomain { get; set; }
        /// <summary>
        /// Connect replaces this with a new client on every call, so a client that Login or Upload
        /// has disconnected is never reused.
        /// </summary>
        private SMB2Client Smb2Client { get; set; } = new SMB2Client();
        /// <summary>
        /// Holds the last status that Login or TreeConnect returned, so the error logs can report
        /// it.
        /// </summary>
        private NTStatus Status { get; set; }

        public FileUpload()
        {
            // The boolean result is ignored here; a caller that needs to know whether server,
            // share and user were all found must call LoadSettings itself.
            LoadSettings();
        }

        /// <summary>
        /// Returns false only when server, share or username is empty; an empty domain is accepted.
        /// Each call re-reads the values, so changed settings apply to the next Connect.
        /// </summary>
        public bool LoadSettings()
        {
            UncServer = Ini?.Read("Backup", "UNC_Server");
            UncShareName = Ini?.Read("Backup", "UNC_ShareName");
            UncUsername = Ini?.Read("Backup", "UNC_Username");
            UncDomain = Ini?.Read("Backup", "UNC_Domain");

            if (string.IsNullOrEmpty(UncServer) || string.IsNullOrEmpty(UncShareName) || string.IsNullOrEmpty(UncUsername))
            {
                return false;
            }

            // The password is read only after the required values have passed the check. If the
            // entry is empty, UncPassword keeps its previous value, which is null on the first
            // load.
            string? tmpUncPassword = Ini?.Read("Backup", "UNC_Password");
            if (!string.IsNullOrEmpty(tmpUncPassword))
            {
                UncPassword = AppHelpers.UnCrypt(tmpUncPassword);
            }

            return true;
        }

        public bool Connect()
        {
            // A fresh client per connection means no state from an earlier session, which Login or
            // Upload may have disconnected, is carried over.
            Smb2Client = new SMB2Client();
            // Port 445 (TCP only). NetBIOS Session Service (139) is never used.
            if (Smb2Client.Connect(UncServer!, SMBTransportType.DirectTCPTransport))
            {
                return true;
            }
            Log.Error("Could not connect to {UncServer}:445 — check IP, SMB service, firewall", UncServer);
            return false;
        }

        public bool Login()
        {
            try
            {
                // Only STATUS_SUCCESS counts as a login. Any other status is logged, and the
                // connection is then closed so that a retry starts again with Connect.
                Status = Smb2Client.Login(UncDomain!, UncUsername!, UncPassword!);
                if (Status == NTStatus.STATUS_SUCCESS)
                {
                    return true;
                }

                Log.Error("Login failed: {NtStatus} — check credentials / SMB signing", Status);
            }
            catch
            {
                // If Login throws, the connection is closed first and the exception is then
                // rethrown unchanged to the caller.
                Smb2Client.Disconnect();
                throw;
            }
            Smb2Client.Disconnect();

            return false;
        }

        /// <summary>
        /// Needs a successful Connect and Login first. Every failure is logged and returns false,
        /// and no later step runs. Whatever the outcome, the finally block tears down the tree
        /// connection and the session.
        /// </summary>
        public bool Upload(string localFilePath, string givenFolder, string subfolder)
        {
            ISMBFileStore? fileStore = null;

            try
            {
                // Opens the share named in the settings. Every path built below is relative to
                // this share's root.
                fileStore = Smb2Client.TreeConnect(UncShareName!, out NTStatus status);
                Status = status;
                if (Status != NTStatus.STATUS_SUCCESS || fileStore == null)
                {
                    Log.Error("TreeConnect to '{UncShareName}' failed: {NtStatus}", UncShareName, Status);
                    return false;
                }

                string remoteBase = $@"Tourist_Datensicherung\{givenFolder}\{subfolder}";

                // Create full remote path segment by segment (mkdir -p)
                if (remoteBase.Length > 0 && remoteBase.Contains('\\'))
                {
                    // For givenFolder "A" and subfolder "B" the loop creates or opens
                    // Tourist_Datensicherung, then Tourist_Datensicherung\A, then
                    // Tourist_Datensicherung\A\B. An empty subfolder leaves a trailing backslash,
                    // and RemoveEmptyEntries drops the empty segment it produces.
                    var segments = remoteBase.Split('\\', StringSplitOptions.RemoveEmptyEntries);
                    var current = "";
                    foreach (var seg in segments)
                    {
                        current = string.IsNullOrEmpty(current) ? seg : $"{current}\\{seg}";
                        if (!CreateRemoteDirectory(fileStore, current))
                        {
                            return false;
                        }
                    }
                }

                string fileName = Path.GetFileName(localFilePath);
                string remoteDir = $@"Tourist_Datensicherung\{givenFolder}\{subfolder}";

                // TrimEnd removes the trailing backslash left by an empty subfolder, so
                // "Tourist_Datensicherung\A\" is checked as "Tourist_Datensicherung\A".
                if (!CheckRemotePermissions(fileStore, remoteDir.TrimEnd('\\')))
                {
                    return false;
                }

                // Only the file name is kept, so a local file "C:\tmp\x.zip" ends up as
                // Tourist_Datensicherung\A\B\x.zip on the share.
                string remotePath = remoteDir.Length > 0 ? $@"{remoteDir.TrimEnd('\\')}\{fileName}" : fileName;

                if (!UploadFile(fileStore, localFilePath, remotePath))
                {
                    return false;
                }

                Log.Information("Upload finished: {LocalFilePath}  ->  \\\\{UncServer}\\{UncShareName}\\{RemotePath2}",
                    localFilePath, UncServer, UncShareName, remotePath);
                return true;
            }
            finally
            {
                // Each teardown step sits in its own finally, so Logoff and Disconnect still run
                // if an earlier step throws; an exception from them replaces the method's result.
                try
                {
                    fileStore?.Disconnect();
                }
                finally
                {
                    try
                    {
                        Smb2Client.Logoff();
                    }
                    finally
                    {
                        Smb2Client.Disconnect();
                    }
                }
            }
        }

        /// <summary>
        /// Works in two stages: first it opens the folder with list access and lists it, then it
        /// hands over to the probe-file test. Because of the short-circuit at the end, the probe
        /// runs only when the listing succeeded. If closing the folder handle fails, the result is
        /// false as well.
        /// </summary>
        private bool CheckRemotePermissions(ISMBFileStore fileStore, string remotePath)
        {
            object? dirHandle = null;
            FileStatus fileStatus;
            var displayPath = $@"\\{UncServer}\{UncShareName}\{remotePath}";
            // Records the step in progress, so that the catch block can log which SMB call threw.
            var action = "open directory for listing";
            var directoryAccessible = false;

            try
            {
                var status = fileStore.CreateFile(
                    out var handle,
                    out fileStatus,
                    remotePath,
                    (AccessMask)DirectoryAccessMask.FILE_LIST_DIRECTORY,
                    SMBLibrary.FileAttributes.Directory,
                    ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
                    CreateDisposition.FILE_OPEN,
                    CreateOptions.FILE_DIRECTORY_FILE,
                    null);

                if (status != NTStatus.STATUS_SUCCESS)
                {
                    Log.Error("SMB permission check '{Path}': {Action} failed: {NtStatus}",
                        displayPath, action, status);
                    return false;
                }

                // The handle is stored only once the open has succeeded, so the finally block
                // closes only a handle that was really obtained.
                dirHandle = handle;
                action = "list directory";
                status = fileStore.QueryDirectory(out List<QueryDirectoryFileInformation> entries, handle, "*",
                    FileInformationClass.FileNamesInformation);
                // These two "no entries" statuses still show that the listing itself was allowed,
                // so an empty folder passes.
                directoryAccessible = status == NTStatus.STATUS_SUCCESS ||
                                      status == NTStatus.STATUS_NO_MORE_FILES ||
                                      status == NTStatus.STATUS_NO_SUCH_FILE;
                if (!directoryAccessible)
                {
                    Log.Error("SMB permission check '{Path}': {Action} failed: {NtStatus}",
                        displayPath, action, status);
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "SMB permission check '{Path}': {Action} failed with an exception",
                    displayPath, action);
                directoryAccessible = false;
            }
            finally
            {
                if (dirHandle != null)
                {
                    try
                    {
                        var status = fileStore.CloseFile(dirHandle);
                        if (status != NTStatus.STATUS_SUCCESS)
                        {
                            Log.Error("SMB permission check '{Path}': close directory failed: {NtStatus}",
                                displayPath, status);
                            directoryAccessible = false;
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Error(exception, "SMB permission check '{Path}': close directory failed with an exception", displayPath);
                        directoryAccessible = false;
                    }
                }
            }

            return directoryAccessible && CheckRemoteProbeFile(fileStore, remotePath, displayPath);
        }

        /// <summary>
        /// Checks create, write, read and delete rights by working with a throwaway file that has a
        /// unique GUID name ("N" format, 32 hex digits without hyphens). FILE_CREATE fails if the
        /// name already exists, and ShareAccess.None keeps other clients out while the test runs.
        /// Every failure is logged with the step it happened in and returns false.
        /// </summary>
        private static bool CheckRemoteProbeFile(ISMBFileStore fileStore, string remotePath, string displayPath)
        {
            var probeName = $".tourist-permission-{Guid.NewGuid():N}.tmp";
            var probePath = $@"{remotePath}\{probeName}";
            var displayProbePath = $@"{displayPath}\{probeName}";
            object? probeHandle = null;
            FileStatus fileStatus;
            var action = "create probe file";
            var success = false;

            try
            {
                var status = fileStore.CreateFile(
                    out var handle,
                    out fileStatus,
                    probePath,
                    AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE | AccessMask.DELETE,
                    SMBLibrary.FileAttributes.Normal,
                    ShareAccess.None,
                    CreateDisposition.FILE_CREATE,
                    CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_DELETE_ON_CLOSE,
                    null);

                if (status != NTStatus.STATUS_SUCCESS)
                {
                    Log.Error("SMB permission check '{Path}': {Action} failed: {NtStatus}",
                        displayProbePath, action, status);
                    return false;
                }

                probeHandle = handle;
                action = "write probe file";
                // Three fixed bytes; only their count and an exact match on read-back matter.
                var probeData = new byte[] { 0x54, 0x53, 0x4E };
                status = fileStore.WriteFile(out var bytesWritten, probeHandle, offset: 0, data: probeData);
                if (status != NTStatus.STATUS_SUCCESS || bytesWritten != probeData.Length)
                {
                    Log.Error("SMB permission check '{Path}': {Action} failed: {NtStatus}, wrote {Written} of {Expected} bytes",
                        displayProbePath, action, status, bytesWritten, probeData.Length);
                    return false;
                }

                action = "read probe file";
                // Reads from offset 0 with the same handle and compares each byte, so a server
                // that accepts a write but returns other data fails the check.
                status = fileStore.ReadFile(out var probeReadData, probeHandle, 0, probeData.Length);
                if (status != NTStatus.STATUS_SUCCESS ||
                    probeReadData == null ||
                    probeReadData.Length != probeData.Length ||
                    probeReadData[0] != probeData[0] ||
                    probeReadData[1] != probeData[1] ||
                    probeReadData[2] != probeData[2])
                {
                    Log.Error("SMB permission check '{Path}': {Action} failed or returned unexpected data: {NtStatus}",
                        displayProbePath, action, status);
                    return false;
                }

                success = true;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "SMB permission check '{Path}': {Action} failed with an exception", displayProbePath, action);
                success = false;
            }
            finally
            {
                // Runs whenever the file was created, including after a failed write or read, so
                // the probe does not stay on the share.
                if (probeHandle != null)
                {
                    try
                    {
                        // Sets delete-pending explicitly, in addition to FILE_DELETE_ON_CLOSE, so
                        // that a refused delete right shows up as a failure here rather than going
                        // unnoticed at close.
                        var status = fileStore.SetFileInformation(probeHandle,
                            new FileDispositionInformation { DeletePending = true });
                        if (status != NTStatus.STATUS_SUCCESS)
                        {
                            Log.Error("SMB permission check '{Path}': delete probe file failed: {NtStatus}",
                                displayProbePath, status);
                            success = false;
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Error(exception, "SMB permission check '{Path}': delete probe file failed with an exception", displayProbePath);
                        success = false;
                    }

                    try
                    {
                        var status = fileStore.CloseFile(probeHandle);
                        if (status != NTStatus.STATUS_SUCCESS)
                        {
                            Log.Error("SMB permission check '{Path}': close probe file failed: {NtStatus}",
                                displayProbePath, status);
                            success = false;
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Error(exception, "SMB permission check '{Path}': close probe file failed with an exception", displayProbePath);
                        success = false;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// FILE_OVERWRITE_IF replaces an existing remote file or creates a new one. A local read
        /// error, such as the EndOfStreamException below, propagates to the caller after the remote
        /// handle has been closed.
        /// </summary>
        private static bool UploadFile(ISMBFileStore fileStore, string localPath, string remotePath)
        {
            var status = fileStore.CreateFile(
                out var fileHandle,
                out FileStatus fileStatus,
                remotePath,
                AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE,
                SMBLibrary.FileAttributes.Normal,
                ShareAccess.None,
                CreateDisposition.FILE_OVERWRITE_IF,
                CreateOptions.FILE_NON_DIRECTORY_FILE,
                null);

            if (status != NTStatus.STATUS_SUCCESS)
            {
                Log.Error("CreateFile '{RemotePath}' failed: {NtStatus}", remotePath, status);
                return false;
            }

            try
            {
                using var source = File.OpenRead(localPath);
                long fileLength = source.Length;
                long offset = 0;
                byte[] buffer = new byte[65536];

                while (offset < fileLength)
                {
                    // Never asks for more than what is left of the file. For 150000 bytes the
                    // writes are 65536 bytes at offset 0, 65536 at offset 65536 and 18928 at
                    // offset 131072.
                    int bytesRead = source.Read(buffer, 0, (int)Math.Min(buffer.Length, fileLength - offset));
                    // A read of zero bytes before the recorded length is reached means the file
                    // shrank while it was being copied.
                    if (bytesRead <= 0)
                    {
                        throw new EndOfStreamException($"Unexpected EOF reading {localPath}.");
                    }

                    // The range copies exactly the bytes that were read, so the last, shorter
                    // chunk does not send stale bytes from the previous iteration.
                    status = fileStore.WriteFile(out int numberOfBytesWritten, fileHandle, offset, buffer[..bytesRead]);
                    if (status != NTStatus.STATUS_SUCCESS)
                    {
                        Log.Error("WriteFile failed at offset {Offset}: {NtStatus}", offset, status);
                        return false;
                    }

                    // The offset advances only by bytes confirmed as written; a short write stops
                    // the upload instead of leaving a gap.
                    if (numberOfBytesWritten != bytesRead)
                    {
                        Log.Error("Short write: {NumberOfBytesWritten} of {Read} bytes", numberOfBytesWritten, bytesRead);
                        return false;
                    }

                    offset += bytesRead;
                }

                fileStore.FlushFileBuffers(fileHandle);
                return true;
            }
            finally
            {
                // Closes the remote handle on every path once it has been opened, including after
                // a failed write or an exception.
                fileStore.CloseFile(fileHandle);
            }
        }

        /// <summary>
        /// Opens the folder if it already exists and otherwise creates it. If creation reports
        /// STATUS_OBJECT_NAME_COLLISION, the folder now exists, so that also counts as success. Any
        /// other failure is logged and returns false. Every handle that opens successfully is
        /// closed at once.
        /// </summary>
        private static bool CreateRemoteDirectory(ISMBFileStore fileStore, string remotePath)
        {
            var status = fileStore.CreateFile(
                out var fileHandle,
                out FileStatus fileStatus,
                remotePath,
                AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE,
                SMBLibrary.FileAttributes.Directory,
                ShareAccess.None,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_DIRECTORY_FILE,
                null);

            if (status == NTStatus.STATUS_SUCCESS)
            {
                fileStore.CloseFile(fileHandle);
                return true;
            }

            status = fileStore.CreateFile(
                out fileHandle,
                out fileStatus,
                remotePath,
                AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE,
                SMBLibrary.FileAttributes.Directory,
                ShareAccess.None,
                CreateDisposition.FILE_CREATE,
                CreateOptions.FILE_DIRECTORY_FILE,
                null);

            if (status == NTStatus.STATUS_SUCCESS)
            {
                fileStore.CloseFile(fileHandle);
            }
            else if (status != NTStatus.STATUS_OBJECT_NAME_COLLISION)
            {
                Log.Error("CreateDirectory '{RemotePath}' failed: {NtStatus}", remotePath, status);
                return false;
            }

            return true;
        }
    }
}
