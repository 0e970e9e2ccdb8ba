using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Maui.ApplicationModel;

namespace SmartDockDeploymentApp.Utils;

/// <summary>
/// Log of the network recovery runs. Files are rolled over so no single file
/// grows past MaxFileSize, only the last KeepFileCount files are kept, and files
/// older than KeepDays are deleted.
/// </summary>
public static class NetworkRecoveryLog
{
    /// <summary>
    /// Name pattern is prefix + yyyyMMdd_HHmmss + .txt. Because that stamp sorts the same as text
    /// and as time, the newest file is also the last one by name.
    /// </summary>
    public const string FileNamePrefix = "NetworkRecovery_";
    private const string FileNameExtension = ".txt";
    private const string FileNameTimeFormat = "yyyyMMdd_HHmmss";

    /// <summary>Files older than this are deleted when a new file is opened.</summary>
    private const int KeepDays = 7;
    /// <summary>At most this many files are kept after a new file is opened.</summary>
    private const int KeepFileCount = 10;
    /// <summary>Size a file may reach before the next line starts a new one.</summary>
    private const long MaxFileSize = 512 * 1024;

    /// <summary>
    /// Guards _currentFilePath and every append, so a rollover and the write that follows it happen
    /// as one step.
    /// </summary>
    private static readonly object _writeLock = new object();
    private static string _currentFilePath;

    /// <summary>Folder the log files are written to.</summary>
    public static string FolderPath => NetworkDiagnosticHelper.FolderPath;
    /// <summary>File that is being written now, created when there is none yet.</summary>
    public static string CurrentFilePath
    {
        // Reading the path can create a file and run the cleanup, so it takes the same lock as the
        // writers.
        get { lock (_writeLock) return GetCurrentFilePath(); }
    }

    private static string Now()
    {
        return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    }

    #region Write

    /// <summary>Log one line with a stage tag.</summary>
    public static void Write(string stage, string message)
    {
        // Logging must never break a recovery run, so every error here is swallowed.
        try
        {
            WriteLines(new List<string>
            {
                $"{Now()}  [{stage}] {message}"
            });
        }
        catch (Exception)
        { }
    }

    /// <summary>Open a recovery session with a header block.</summary>
    public static void WriteSessionStart(string trigger)
    {
        try
        {
            // One batch always goes to a single file, so a header block is never split across a
            // rollover.
            WriteLines(new List<string>
            {
                "",
                "==================================================================",
                Now() + "  [Session] Network recovery started. Trigger=" + trigger,
                $"{Now()}  [Session] {AppInfo.Current.Name} {AppInfo.Current.VersionString}",
                "=================================================================="
            });
        }
        catch (Exception)
        { }
    }

    /// <summary>Close the current session with the final result.</summary>
    public static void WriteSessionEnd(string result, string detail)
    {
        try
        {
            WriteLines(new List<string>
            {
                Now() + "  [Session] Network recovery finished. Result=" + result,
                Now() + "  [Session] " + detail,
                "------------------------------------------------------------------"
            });
        }
        catch (Exception)
        { }
    }

    /// <summary>Log a fingerprint on one line, so fingerprints can be compared at a glance.</summary>
    public static void WriteFingerprint(string title, RestfulAPI_SimDatabase.NetworkFingerprint fingerprint)
    {
        try
        {
            // A missing fingerprint is still logged, so the log shows that there was none.
            if (fingerprint == null)
            {
                Write("Fingerprint", title + " = none");
                return;
            }
            Write("Fingerprint",
                $"{title} = NIC[{fingerprint.NICName}] Id={fingerprint.NICId} NICMAC={fingerprint.NICMAC} " +
                $"IP={fingerprint.IP}/{fingerprint.PrefixLength} Gateway={fingerprint.GatewayIP} " +
                $"GatewayMAC={fingerprint.GatewayMAC} DHCP={fingerprint.DhcpServer} DnsSuffix={fingerprint.DnsSuffix} " +
                $"Verified={fingerprint.Verified} VerifiedTime={fingerprint.VerifiedTime}");
        }
        catch (Exception)
        { }
    }

    #endregion

    #region Files

    /// <summary>True when any log file has content.</summary>
    public static bool HasLog()
    {
        try
        {
            // A new file always gets a header line, so this is true once any file has been opened.
            return GetLogFiles().Any(file => file.Length > 0);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Copy every non-empty log file into the given folder.
    /// The files are copied, not moved.
    /// </summary>
    public static void CopyToFolder(string folderPath)
    {
        // Copying stops silently at the first file that fails, and the files after it are not
        // copied.
        try
        {
            if (string.IsNullOrWhiteSpace(folderPath))
                return;
            foreach (FileInfo file in GetLogFiles())
            {
                if (file.Length <= 0)
                    continue;
                // An existing file with the same name in the target folder is overwritten.
                System.IO.File.Copy(file.FullName, Path.Combine(folderPath, file.Name), true);
            }
        }
        catch (Exception)
        { }
    }

    /// <summary>Append the lines to the file in use. The file is opened and closed for every batch.</summary>
    private static void WriteLines(List<string> lines)
    {
        lock (_writeLock)
        {
            // Size is checked only before a batch, so a file can end a little past MaxFileSize.
            System.IO.File.AppendAllText(GetCurrentFilePath(), string.Join(Environment.NewLine, lines) + Environment.NewLine);
        }
    }

    /// <summary>
    /// Caller must hold _writeLock.
    /// </summary>
    private static string GetCurrentFilePath()
    {
        string folderPath = FolderPath;
        if (!System.IO.Directory.Exists(folderPath))
            System.IO.Directory.CreateDirectory(folderPath);

        // Keep writing the same file while it is still small.
        if (_currentFilePath != null && System.IO.File.Exists(_currentFilePath) &&
            new FileInfo(_currentFilePath).Length < MaxFileSize)
        {
            return _currentFilePath;
        }

        // The app may have been closed in the middle of a file, the last one can still be used.
        if (_currentFilePath == null)
        {
            // Runs only before the first file of this process is chosen. After a rollover the path
            // is never null, so a full file always leads to a new one.
            FileInfo lastFile = GetLogFiles().OrderByDescending(file => file.Name).FirstOrDefault();
            if (lastFile != null && lastFile.Length < MaxFileSize)
            {
                _currentFilePath = lastFile.FullName;
                return _currentFilePath;
            }
        }

        _currentFilePath = Path.Combine(folderPath,
            FileNamePrefix + DateTime.Now.ToString(FileNameTimeFormat) + FileNameExtension);
        System.IO.File.WriteAllText(_currentFilePath,
            "# Network recovery log. " + AppInfo.Current.Name + " " + AppInfo.Current.VersionString + Environment.NewLine);
        // Runs after _currentFilePath points at the new file, so the cleanup skips the new file.
        // Old files are only removed when a new file is opened.
        CleanOldFiles();
        return _currentFilePath;
    }

    /// <summary>
    /// Delete files older than KeepDays, then the oldest files until at most KeepFileCount remain.
    /// The age is read from the file name where possible.
    /// </summary>
    private static void CleanOldFiles()
    {
        try
        {
            DateTime limit = DateTime.Now.AddDays(-KeepDays);
            // Newest first, so index counts newer files. With 12 files, indices 10 and 11 are the
            // two oldest and are deleted.
            List<FileInfo> files = GetLogFiles().OrderByDescending(file => GetFileTime(file)).ToList();
            for (int index = 0; index < files.Count; index++)
            {
                // Never delete the file that is being written.
                if (string.Equals(files[index].FullName, _currentFilePath, StringComparison.OrdinalIgnoreCase))
                    continue;
                // A file that fails to delete throws, and the remaining files are left until the
                // next cleanup.
                if (GetFileTime(files[index]) < limit || index >= KeepFileCount)
                    files[index].Delete();
            }
        }
        catch (Exception)
        { }
    }

    /// <summary>Start time of the file, taken from the file name and falling back to the modification time.</summary>
    private static DateTime GetFileTime(FileInfo file)
    {
        try
        {
            string name = Path.GetFileNameWithoutExtension(file.Name);
            // A name that does not parse, such as a copy with extra text in it, falls back to
            // LastWriteTime.
            if (name.StartsWith(FileNamePrefix) &&
                DateTime.TryParseExact(name.Substring(FileNamePrefix.Length), FileNameTimeFormat,
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime time))
            {
                return time;
            }
        }
        catch (Exception)
        { }
        return file.LastWriteTime;
    }

    private static List<FileInfo> GetLogFiles()
    {
        try
        {
            DirectoryInfo folder = new DirectoryInfo(FolderPath);
            if (!folder.Exists)
                return new List<FileInfo>();
            return folder.GetFiles(FileNamePrefix + "*" + FileNameExtension).ToList();
        }
        catch (Exception)
        {
            return new List<FileInfo>();
        }
    }

    #endregion
}
