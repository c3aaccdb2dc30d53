/*
 * Manages an entry for the bundled server package in a JSON configuration file under the user's
 * application-data folder, and finds or stops processes whose executable matches that package.
 * ConfigPath and BundledPackagePath resolve the two paths that the other members compare against.
 * IsStorageReady checks the configuration folder and leaves any failure reason in the shared
 * LastMessage, which DescribeStatus reads, so the check must run first for that text to be
 * current. GetStatus, TryRegister and TryUnregister read the file through ReadConfig, and both Try
 * methods back it up before rewriting it. Process matching compares full executable paths without
 * regard to case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Strings;
using Ledger;

namespace Allocation;

/// <summary>
/// Registers the bundled MCP server in the desktop client's configuration file,
/// reports the registration status and stops running server processes.
/// </summary>
public static class McpInstaller
{
    public const string PackageFileName = "TaldeTor.mcpb";
    public const string ProductName = "TaldeTor";
    private const string ServerExecutableName = "TaldeTor.Mcp.exe";

    /// <summary>
    /// GetStatus gives Unavailable when the storage check fails, and Registered or Unregistered by
    /// comparing the configured command with the bundled path. With no entry it gives NotFound or
    /// Unknown, depending on whether the package file exists; a read error also gives Unknown.
    /// </summary>
    public enum InstallState
    {
        Unavailable = 0,
        NotFound = 1,
        Registered = 2,
        Unregistered = 3,
        Unknown = 4
    }

    /// <summary>
    /// Set only by IsStorageReady, which clears it at the start of every evaluation, so the value
    /// reflects the most recent check.
    /// </summary>
    public static string LastMessage { get; private set; } = StringTable.DecodedString35();

    public static string ExecutablePath
    {
        get
        {
            // Resolved against the application base directory, so the result does not depend on
            // the working directory the process was started from.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetString966());
        }
    }

    public static bool ExecutableExists
    {
        get
        {
            // Any exception while building or checking the path is reported as the file not being
            // there.
            try
            {
                return File.Exists(ExecutablePath);
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool TryLaunchSetup(out string message)
    {
        // Returns false with no side effects when the executable is missing. Otherwise the
        // clipboard copy and the shell launch are each tried on their own, and the method returns
        // true even if both fail.
        if (!ExecutableExists)
        {
            message = StringTable.GetString967() + ExecutablePath + StringTable.GetString968();
            return false;
        }

        var clipboardOk = false;
        try
        {
            // Windows Forms clipboard access throws on a thread that is not STA; a failure here
            // only changes which message suffix is used.
            System.Windows.Forms.Clipboard.SetText(ExecutablePath);
            clipboardOk = true;
        }
        catch
        {
            // Opening the folder is still enough for manual setup.
        }

        try
        {
            // UseShellExecute lets the shell resolve FileName; the executable path is wrapped
            // between two table strings in the arguments.
            Process.Start(new ProcessStartInfo
            {
                FileName = StringTable.GetString969(),
                Arguments = StringTable.GetString970() + ExecutablePath + StringTable.CachedString370(),
                UseShellExecute = true
            });
        }
        catch
        {
            // Shell association is unavailable — the path is still copied/displayed.
        }

        message = StringTable.GetString971() + ExecutablePath
                  + (clipboardOk
                      ? StringTable.GetString973()
                      : StringTable.GetString972());
        return true;
    }

    // --- Path resolution ---

    private static string AppDataRoot()
    {
        // Falls back to an environment variable when the special-folder lookup gives a blank
        // result, and to DecodedString35 when that variable is missing too.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrWhiteSpace(appData))
        {
            appData = Environment.GetEnvironmentVariable(StringTable.GetString974()) ?? StringTable.DecodedString35();
        }
        return appData;
    }

    public static string ConfigPath
    {
        get
        {
            var appData = AppDataRoot();
            // A blank root returns the fallback instead of a relative path; IsStorageReady and
            // InstallDirectory both test for a blank result.
            if (string.IsNullOrWhiteSpace(appData))
            {
                return StringTable.DecodedString35();
            }
            return Path.Combine(appData, StringTable.GetString975(), StringTable.GetString976());
        }
    }

    public static string BundledPackagePath
    {
        get
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Prefers the package in a subfolder of the base directory. It falls back to the base
            // directory only when the nested file is missing, and returns that path even if the
            // file is absent there too, which is why GetStatus and TryRegister check File.Exists.
            var nested = Path.Combine(baseDirectory, StringTable.GetString977(), StringTable.GetString978());
            if (!File.Exists(nested))
            {
                return Path.Combine(baseDirectory, StringTable.GetString978());
            }
            return nested;
        }
    }

    /// <summary>Checks that the configuration folder can be used; records the reason in LastMessage when not.</summary>
    public static bool IsStorageReady
    {
        get
        {
            // Each evaluation first clears LastMessage; the blank-path returns below leave it
            // empty, so DescribeStatus shows its shorter text for them.
            LastMessage = StringTable.DecodedString35();
            var configPath = ConfigPath;
            if (string.IsNullOrWhiteSpace(configPath))
            {
                return false;
            }
            var directory = Path.GetDirectoryName(configPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return false;
            }
            try
            {
                // Returns true as soon as the folder or the file exists. Otherwise it tries to
                // open the file: a FileNotFoundException still counts as ready, while any other
                // error records a reason and returns false. For example, with no application-data
                // subfolder at all, the open fails with DirectoryNotFoundException, LastMessage
                // gets that message, details are logged, and false is returned.
                if (Directory.Exists(directory))
                {
                    return true;
                }
                if (File.Exists(configPath))
                {
                    return true;
                }
                using (File.OpenRead(configPath))
                {
                }
                return true;
            }
            catch (FileNotFoundException)
            {
                return true;
            }
            catch (DirectoryNotFoundException ex)
            {
                LastMessage = StringTable.GetString979() + ex.Message;
                LogStorageFailure(directory, configPath, ex);
                return false;
            }
            catch (Exception ex)
            {
                LastMessage = ex.GetType().Name + StringTable.CachedString583() + ex.Message;
                LogStorageFailure(directory, configPath, ex);
                return false;
            }
        }
    }

    public static string InstallDirectory
    {
        get
        {
            // ConfigPath is evaluated twice here, so each access repeats the application-data
            // lookup.
            if (!string.IsNullOrWhiteSpace(ConfigPath))
            {
                return Path.GetDirectoryName(ConfigPath);
            }
            return StringTable.GetString980();
        }
    }

    // --- Status + toggle ---

    public static InstallState GetStatus()
    {
        // Evaluating IsStorageReady also refreshes LastMessage, which DescribeStatus uses for the
        // Unavailable text.
        if (!IsStorageReady)
        {
            return InstallState.Unavailable;
        }
        try
        {
            // An exception while reading or parsing the file, or a command value that is not a
            // JSON string, makes the status Unknown.
            var entry = (ReadConfig()?[StringTable.GetString981()] as JsonObject)?[StringTable.GetString982()] as JsonObject;
            if (entry != null)
            {
                var command = entry[StringTable.GetString983()]?.GetValue<string>() ?? StringTable.DecodedString35();
                // Registered only when the configured command resolves to the same full path as
                // the bundled package, ignoring case; an entry that points anywhere else is
                // Unregistered.
                return PathsEqual(command, BundledPackagePath)
                    ? InstallState.Registered
                    : InstallState.Unregistered;
            }
        }
        catch
        {
            return InstallState.Unknown;
        }
        // With no entry, a missing package gives NotFound and a present one gives Unknown.
        if (!File.Exists(BundledPackagePath))
        {
            return InstallState.NotFound;
        }
        return InstallState.Unknown;
    }

    private static bool PathsEqual(string a, string b)
    {
        try
        {
            // Path.GetFullPath throws on an empty or malformed path; that is reported as not equal
            // instead of being passed on.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static string DescribeStatus(InstallState state)
    {
        // Relies on LastMessage from the latest IsStorageReady evaluation, so it is meant to
        // follow GetStatus. Unknown and any value outside the named states share the last text.
        return state switch
        {
            InstallState.Unavailable => string.IsNullOrEmpty(LastMessage)
                ? StringTable.GetString986() + InstallDirectory
                : StringTable.GetString984() + InstallDirectory + StringTable.GetString985() + LastMessage,
            InstallState.NotFound => StringTable.GetString987(),
            InstallState.Registered => StringTable.GetString988(),
            InstallState.Unregistered => StringTable.GetString989(),
            _ => StringTable.GetString990(),
        };
    }

    /// <summary>
    /// Adds the server entry to the configuration file (keeping other servers).
    /// Returns true with a success message, false with an error message.
    /// </summary>
    public static bool TryRegister(out string message)
    {
        // Stops early only when the storage check failed without recording a reason and the
        // install folder is also missing; a failure that did record a reason continues to the read
        // and write below.
        if (!IsStorageReady && string.IsNullOrEmpty(LastMessage) && !Directory.Exists(InstallDirectory))
        {
            message = StringTable.GetString991() + InstallDirectory + StringTable.GetString992();
            return false;
        }

        if (!File.Exists(BundledPackagePath))
        {
            message = StringTable.GetString993();
            return false;
        }

        JsonObject obj;
        try
        {
            // A missing or blank file, or a file whose root is not an object, starts from an empty
            // object, and that object is what gets written back.
            obj = ReadConfig();
            if (obj == null)
            {
                obj = new JsonObject();
            }
        }
        catch (JsonException)
        {
            // Malformed JSON is reported with the config path, and the file is left unchanged.
            message = StringTable.GetString994() + ConfigPath;
            return false;
        }
        catch (Exception ex)
        {
            message = StringTable.GetString998() + ex.Message;
            return false;
        }

        try
        {
            // Back up the file before changing it.
            if (File.Exists(ConfigPath))
            {
                // The backup runs only when a file exists, and before any change to it.
                BackupConfig();
            }

            // A missing servers value, or one that is not an object, is replaced by a new object;
            // other top-level properties are kept.
            if (obj[StringTable.GetString981()] is not JsonObject servers)
            {
                servers = new JsonObject();
                obj[StringTable.GetString981()] = servers;
            }

            // Overwrites any existing entry under this key, so registering twice leaves one entry
            // that points at the current package path with an empty array.
            servers[StringTable.GetString982()] = new JsonObject
            {
                [StringTable.GetString983()] = BundledPackagePath,
                [StringTable.GetString995()] = new JsonArray()
            };

            // Creates the folder if needed; UTF8Encoding(false) writes the file without a
            // byte-order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath) ?? StringTable.DecodedString35());
            File.WriteAllText(ConfigPath, obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                              new UTF8Encoding(false));

            // The result is success either way; only the message depends on whether a client
            // process is running.
            message = IsClientRunning()
                ? StringTable.GetString997()
                : StringTable.GetString996();
            return true;
        }
        catch (Exception ex)
        {
            message = StringTable.GetString998() + ex.Message;
            return false;
        }
    }

    /// <summary>Removes the server entry from the configuration file (leaving other servers) and stops its processes.</summary>
    public static bool TryUnregister(out string message)
    {
        try
        {
            var config = ReadConfig();
            var servers = config?[StringTable.GetString981()] as JsonObject;
            // With no entry to remove, the file is not touched. Processes are still stopped
            // through StopServerProcesses with the fallback command, and the result is true only
            // if at least one was stopped.
            if (servers == null || !servers.ContainsKey(StringTable.GetString982()))
            {
                var stopped = StopServerProcesses(StringTable.DecodedString35());
                message = stopped > 0
                    ? StringTable.GetString1000()
                    : StringTable.GetString999();
                return stopped > 0;
            }

            // The command is read before the entry is removed, so processes started from a custom
            // path can still be matched afterwards.
            var command = (servers[StringTable.GetString982()] as JsonObject)?[StringTable.GetString983()]?.GetValue<string>();
            if (command == null)
            {
                command = StringTable.DecodedString35();
            }

            // An entry was found, which means ReadConfig read an existing file, so there is
            // something to back up here.
            BackupConfig();

            servers.Remove(StringTable.GetString982());

            File.WriteAllText(ConfigPath, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                              new UTF8Encoding(false));

            // Processes are stopped after the file is written, matching both the removed command
            // and the bundled path.
            if (StopServerProcesses(command) > 0)
            {
                message = StringTable.GetString1001();
            }
            else
            {
                // When nothing was stopped, running processes with the server's name but an
                // executable other than the bundled package are listed in the message.
                var otherPaths = FindOtherServerPaths();
                message = otherPaths.Count > 0
                    ? StringTable.GetString1003() + string.Join(StringTable.CachedString489(), otherPaths)
                    : StringTable.GetString1002();
            }
            return true;
        }
        catch (Exception ex)
        {
            message = StringTable.GetString998() + ex.Message;
            return false;
        }
    }

    public static bool IsClientRunning()
    {
        try
        {
            // Matches by process name only; an error while listing processes reads as not running.
            return Process.GetProcessesByName(StringTable.GetString1004()).Length != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true when at least one running server process matches the configured command or the
    /// bundled package path; the configuration only adds a path to match against.
    /// </summary>
    public static bool IsRegistered()
    {
        try
        {
            var command = StringTable.DecodedString35();
            try
            {
                command = ((ReadConfig()?[StringTable.GetString981()] as JsonObject)?[StringTable.GetString982()] as JsonObject)?[StringTable.GetString983()]?.GetValue<string>()
                          ?? StringTable.DecodedString35();
            }
            catch
            {
                // The configured command is optional; the bundled path is still checked.
            }
            // The Process objects are only counted, so each one is disposed before the result is
            // returned.
            var found = FindServerProcesses(command);
            foreach (var process in found)
            {
                process.Dispose();
            }
            return found.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    // --- Helpers ---

    private static int StopServerProcesses(string command)
    {
        // Counts only processes whose Kill call succeeded; WaitForExit waits up to 3000 ms, and a
        // process still shutting down after that is counted too.
        var stopped = 0;
        foreach (var process in FindServerProcesses(command))
        {
            try
            {
                process.Kill();
                process.WaitForExit(3000);
                stopped++;
            }
            catch
            {
                // The process may already have exited.
            }
            finally
            {
                // Every found process is disposed whether killing it worked or not, because
                // FindServerProcesses hands ownership to the caller.
                process.Dispose();
            }
        }
        return stopped;
    }

    /// <summary>
    /// Collects distinct executable paths of processes with the server's name, excluding the
    /// bundled package path. Every failure is swallowed, so the result may be partial but the
    /// method does not throw.
    /// </summary>
    private static List<string> FindOtherServerPaths()
    {
        var result = new List<string>();
        try
        {
            var bundledPath = StringTable.DecodedString35();
            try
            {
                bundledPath = Path.GetFullPath(BundledPackagePath);
            }
            catch
            {
            }
            foreach (var process in Process.GetProcessesByName(StringTable.GetString1005()))
            {
                try
                {
                    try
                    {
                        var fileName = process.MainModule?.FileName ?? StringTable.DecodedString35();
                        if (!string.IsNullOrWhiteSpace(fileName)
                            && !string.Equals(fileName, bundledPath, StringComparison.OrdinalIgnoreCase)
                            && !result.Contains(fileName))
                        {
                            result.Add(fileName);
                        }
                    }
                    catch
                    {
                        // Access to another process's module can be denied.
                    }
                }
                finally
                {
                    process.Dispose();
                }
            }
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// Resolves the command and the bundled package path to full paths, skipping blank or
    /// unresolvable ones; if neither resolves, no process is returned.
    /// </summary>
    private static List<Process> FindServerProcesses(string command)
    {
        var result = new List<Process>();
        var paths = new List<string>();
        foreach (var candidate in new[] { command, BundledPackagePath })
        {
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                try
                {
                    paths.Add(Path.GetFullPath(candidate));
                }
                catch
                {
                }
            }
        }
        if (paths.Count == 0)
        {
            return result;
        }

        Process[] processes;
        try
        {
            processes = Process.GetProcessesByName(StringTable.GetString1005());
        }
        catch
        {
            return result;
        }

        // Matching processes are returned without being disposed and become the caller's to
        // dispose; non-matching ones are disposed here.
        foreach (var process in processes)
        {
            bool matches;
            try
            {
                var exePath = process.MainModule?.FileName ?? StringTable.DecodedString35();
                matches = !string.IsNullOrWhiteSpace(exePath)
                          && paths.Exists(path => string.Equals(path, exePath, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // A process whose main module cannot be read counts as non-matching.
                matches = false;
            }
            if (matches)
            {
                result.Add(process);
            }
            else
            {
                process.Dispose();
            }
        }
        return result;
    }

    private static void LogStorageFailure(string directory, string path, Exception error)
    {
        try
        {
            // The message lists the user name, domain, application-data root, folder, file path,
            // both existence checks and the working directory, and wraps the original exception as
            // the inner one.
            var details = StringTable.GetString1006() + Environment.UserName
                          + StringTable.GetString1007() + Environment.UserDomainName
                          + StringTable.GetString1008() + AppDataRoot()
                          + StringTable.GetString1009() + directory
                          + StringTable.GetString1010() + path
                          + StringTable.GetString1011() + DescribeDirectoryExists(directory)
                          + StringTable.GetString1012() + DescribeFileExists(path)
                          + StringTable.GetString1013() + Environment.CurrentDirectory
                          + StringTable.GetString1014();
            // Errors while logging are swallowed so that IsStorageReady still returns its own
            // result.
            ServiceGateway.LogError(StringTable.GetString1015(), new Exception(details, error));
        }
        catch
        {
        }
    }

    private static string DescribeDirectoryExists(string directory)
    {
        try
        {
            // Returns the exception type name instead of throwing, so one failing check does not
            // lose the rest of the log text.
            return Directory.Exists(directory).ToString();
        }
        catch (Exception ex)
        {
            return ex.GetType().Name;
        }
    }

    private static string DescribeFileExists(string path)
    {
        try
        {
            return File.Exists(path).ToString();
        }
        catch (Exception ex)
        {
            return ex.GetType().Name;
        }
    }

    private static JsonObject ReadConfig()
    {
        // Never returns null: a missing or blank file, or a root that is not an object, gives a
        // new empty object. Invalid JSON throws JsonException, which TryRegister reports
        // separately.
        if (!File.Exists(ConfigPath))
        {
            return new JsonObject();
        }
        var text = File.ReadAllText(ConfigPath);
        if (string.IsNullOrWhiteSpace(text))
        {
            return new JsonObject();
        }
        return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
    }

    /// <summary>Copies the configuration file to a timestamped backup before changing it.</summary>
    private static void BackupConfig()
    {
        try
        {
            var src = ConfigPath;
            // The backup name is the config path followed by a table string and the current local
            // time in a table-given format.
            var dst = $"{ConfigPath}{StringTable.GetString1016()}{DateTime.Now.ToString(StringTable.GetString1017())}";
            // With overwrite false, File.Copy throws if a backup with the same name already
            // exists; that error is ignored along with any other.
            File.Copy(src, dst, false);
        }
        catch
        {
            // Backup is best-effort.
        }
    }
}
