/*
 * Replaces the running launcher executable with a newer published build, using three processes.
 * PrepareUpdateAsync downloads and checks the candidate in a new stage directory beside the
 * executable. It writes a request record, copies the current executable there as the worker and
 * starts it with WorkerArgument. The worker's ReplaceLauncher waits for the original, swaps the
 * files under the instance lock and starts the new copy. If that copy never signals startup, the
 * worker restores the backup and records the version as rejected. The new or restored copy calls
 * ConfirmRestart, which signals the startup event and removes the stage.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace SyraTra.Launcher;

// Hidden, single-purpose duty cycle (never command-line exposed): validate
// before running. --replace-launcher waits for the exact launcher process,
// replaces only it, starts the new copy, and has the new copy delete the
// temporary stage.
internal sealed class LauncherSelfUpdater(string userDirectory)
{
    internal const string WorkerArgument = "--replace-launcher";
    private const string UpdatedArgument = "--launcher-updated";
    private const string RestoredArgument = "--launcher-restored";
    private const string Channel = "/updates/launcher/windows-x64";
    private const string StagePrefix = ".bravaza-launcher-";
    private const string WorkerFile = "worker.exe";
    private const string CandidateFile = "pending.exe";
    private const string BackupFile = "previous.exe";
    private const string RequestFile = "request.json";
    private static readonly Version AssemblyVersion = Assembly.GetExecutingAssembly()
        .GetName().Version!;
    private static readonly Version CurrentVersion =
        new(AssemblyVersion.Major, AssemblyVersion.Minor, AssemblyVersion.Build);
    private const long MaximumSize = 256L * 1024 * 1024;

    /// <summary>
    /// Stored as request.json. ParentStartTicks together with ParentId identifies the original
    /// process, so a reused process id is not mistaken for it.
    /// </summary>
    private sealed record Replacement(
        string Target, int ParentId, long ParentStartTicks, string Version,
        long Size, string Sha256);

    /// <summary>
    /// Holds a single version string. Each rejection overwrites it, so only the latest rejected
    /// version is skipped.
    /// </summary>
    private string RejectedVersion => Path.Combine(userDirectory, "failed-launcher-version.txt");

    internal async Task<bool> PrepareUpdateAsync(
        IProgress<UpdateProgress> progress, CancellationToken cancellation)
    {
        string? stage = null;
        var workerStarted = false;
        try
        {
            using HttpClient http = UpdateDownload.CreateClient();
            using JsonDocument manifest = await UpdateDownload.ReadManifestAsync(
                http, $"{Channel}/manifest.json", cancellation);
            JsonElement root = manifest.RootElement;
            if (root.GetProperty("schema").GetInt32() != 1 ||
                root.GetProperty("channel").GetString() != "launcher-windows-x64")
            {
                return false;
            }
            Version version = ReadVersion(root.GetProperty("version").GetString()!);
            // Only strictly newer versions are taken, and a version that earlier failed to start
            // is skipped.
            if (version <= CurrentVersion || WasRejected(version))
                return false;
            UpdateArtifact artifact = UpdateDownload.ReadArtifact(
                root, $"{Channel}/SyraTra-Launcher-{version}.exe", MaximumSize);
            string executable = Environment.ProcessPath!;
            // The stage sits beside the executable because ReplaceLauncher finds the install
            // directory as the worker's grandparent folder. Its name must pass IsStageName.
            stage = Path.Combine(
                Path.GetDirectoryName(executable)!, StagePrefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            string candidate = Path.Combine(stage, CandidateFile);
            await UpdateDownload.SaveAsync(
                http, artifact, candidate, "Baixando o novo launcher…", progress, cancellation);
            if (!IsLauncher(candidate, version))
                throw new InvalidDataException("O executável não corresponde à versão publicada.");

            using Process current = Process.GetCurrentProcess();
            // Only the target's file name is stored. The worker rebuilds the full path from the
            // stage's parent.
            var request = new Replacement(
                Path.GetFileName(executable), current.Id, current.StartTime.ToUniversalTime().Ticks,
                version.ToString(), artifact.Size, Convert.ToHexString(artifact.Sha256));
            File.WriteAllText(Path.Combine(stage, RequestFile), JsonSerializer.Serialize(request));
            string worker = Path.Combine(stage, WorkerFile);
            // The worker runs from a copy, so the installed executable is not held open by the
            // worker and can be replaced.
            File.Copy(executable, worker);
            // This is the last cancellation point. Once the worker starts, the update continues
            // without this process.
            cancellation.ThrowIfCancellationRequested();
            using Process _ = Start(worker, WorkerArgument);
            workerStarted = true;
            return true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only caller cancellation propagates. Timeouts from other sources fall into the
            // failure filter and return false.
            throw;
        }
        catch (Exception error) when (IsUpdateFailure(error))
        {
            Trace.TraceWarning(error.ToString());
            return false;
        }
        finally
        {
            // If no worker was started, the whole stage is removed, including the worker copy.
            if (stage is not null && !workerStarted)
                DeleteStage(stage, deleteWorker: true);
        }
    }

    // Runs before UI and single-instance. Validate locations so a malformed
    // or manual invocation does nothing.
    internal void ReplaceLauncher()
    {
        string executable = Environment.ProcessPath!;
        string stage = Path.GetDirectoryName(executable)!;
        string name = Path.GetFileName(stage);
        // Runs only as worker.exe inside a directory named with the stage prefix and a GUID. Any
        // other invocation returns without doing anything.
        if (Path.GetFileName(executable) != WorkerFile || !IsStageName(name))
            return;
        string? installed = null;
        string backup = Path.Combine(stage, BackupFile);
        Version? version = null;
        var replaced = false;
        var removeStage = true;
        try
        {
            Replacement request = JsonSerializer.Deserialize<Replacement>(
                File.ReadAllText(Path.Combine(stage, RequestFile))) ?? throw new InvalidDataException(
                    "Atualização do launcher inválida.");
            if (!IsFileName(request.Target) || request.ParentId < 1)
                throw new InvalidDataException("Destino da atualização inválido.");
            string target = Path.Combine(Path.GetDirectoryName(stage)!, request.Target);
            version = ReadVersion(request.Version);
            // Never downgrade this launcher.
            if (version <= CurrentVersion || !IsLauncher(target, CurrentVersion))
                return;
            // installed is set only after these checks. A failure earlier than this leaves nothing
            // to restore.
            installed = target;
            WaitForOriginal(request, installed);
            string candidate = Path.Combine(stage, CandidateFile);
            VerifyCandidate(candidate, request, version);
            // The swap happens only while no launcher instance holds the lock. File.Replace leaves
            // the old executable as previous.exe in the stage.
            using (FileStream _ = OpenInstance(userDirectory))
                File.Replace(candidate, installed, backup);
            replaced = true;

            // Manual-reset event named after the stage. The started copy sets it through
            // ConfirmRestart once its window is shown.
            using var startupSignal = new EventWaitHandle(
                false, EventResetMode.ManualReset, StartupEvent(name));
            using (Process child = Start(installed, UpdatedArgument, name))
            {
                // On success the finally block deletes the candidate, backup and request. The
                // started copy then sees the stage as finished.
                if (WaitForStartup(child, startupSignal))
                    return;
                // The new copy did not signal startup; stop it if it is
                // still running.
                if (!child.HasExited)
                {
                    child.Kill();
                    child.WaitForExit(5000);
                }
                throw new IOException("A nova versão do launcher não iniciou.");
            }
        }
        catch (Exception error) when (IsUpdateFailure(error))
        {
            Trace.TraceError(error.ToString());
            if (installed is null)
                return;
            // The old launcher is dead now, but wait for the last instance
            // lock before the disposable worker restores the compatible copy.
            try
            {
                using (FileStream _ = OpenInstance(userDirectory))
                {
                    // Restoring with a null backup name discards the failed new copy.
                    if (File.Exists(backup))
                    {
                        if (File.Exists(installed))
                            File.Replace(backup, installed, null);
                        else
                            File.Move(backup, installed);
                    }
                    else if (!File.Exists(installed))
                    {
                        // No usable launcher remains: still open something
                        // installable instead of stranding the player.
                        File.Copy(executable, installed);
                    }
                }
                // If the newly started copy is the one that failed, close the
                // update loop so the restored executable does not re-offer it.
                if (replaced && version is not null)
                    RememberRejection(version);
                using Process restored = Start(installed, RestoredArgument, name);
            }
            catch (Exception restoreError) when (IsUpdateFailure(restoreError))
            {
                // Keep the stage while the backup still exists.
                removeStage = !File.Exists(backup);
                Trace.TraceError(restoreError.ToString());
            }
        }
        finally
        {
            // The stage is kept only when a backup could not be restored.
            if (removeStage)
                DeleteStage(stage, deleteWorker: false);
        }
    }

    internal static bool IsRestored(string[] args) => IsRestart(args, RestoredArgument);

    private static bool IsRestart(string[] args, string command) =>
        args.Length == 2 && args[0] == command && IsStageName(args[1]);

    internal static void ConfirmRestart(string[] args)
    {
        bool replaced = IsRestart(args, UpdatedArgument);
        if (!replaced && !IsRestored(args))
            return;
        string stage = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath!)!, args[1]);
        // Only an updated copy signals, because only the worker that started it waits on the
        // event.
        if (replaced && EventWaitHandle.TryOpenExisting(StartupEvent(args[1]), out EventWaitHandle startup))
        {
            using (startup)
                startup.Set();
        }
        // Remove the finished stage once its request and backup are gone,
        // retrying for a while until the worker has exited.
        _ = Task.Run(async () =>
        {
            // 80 attempts 250 ms apart give about 20 seconds. Deleting worker.exe fails while the
            // worker still runs, so the loop retries until it exits or time runs out.
            for (int attempt = 0; attempt < 80; attempt++)
            {
                bool pending = File.Exists(Path.Combine(stage, RequestFile)) ||
                               File.Exists(Path.Combine(stage, BackupFile));
                if (!pending)
                {
                    TryDelete(Path.Combine(stage, WorkerFile));
                    if (!File.Exists(Path.Combine(stage, WorkerFile)))
                    {
                        TryDelete(stage, isDirectory: true);
                        break;
                    }
                }
                await Task.Delay(250);
            }
        });
    }

    private static bool IsStageName(string name) =>
        name.StartsWith(StagePrefix, StringComparison.Ordinal) &&
        Guid.TryParseExact(name.AsSpan(StagePrefix.Length), "N", out _);

    /// <summary>
    /// Accepts only a bare .exe name with no directory part or invalid characters.
    /// </summary>
    private static bool IsFileName(string name) =>
        Path.GetFileName(name) == name && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
        Path.GetExtension(name).Equals(".exe", StringComparison.OrdinalIgnoreCase);

    private static Version ReadVersion(string value)
    {
        if (!Version.TryParse(value, out Version? version) || version.Build < 0 ||
            version.Revision >= 0 || version.ToString() != value ||
            version.Major > ushort.MaxValue || version.Minor > ushort.MaxValue ||
            version.Build > ushort.MaxValue)
        {
            throw new InvalidDataException("Número de versão do launcher inválido.");
        }
        return version;
    }

    /// <summary>
    /// Checks the file's version resource: product name, description and the first three version
    /// parts. The revision is ignored.
    /// </summary>
    private static bool IsLauncher(string file, Version version)
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
        return info.ProductName == "SyraTra" &&
               info.FileDescription == "SyraTra Launcher" &&
               info.FileMajorPart == version.Major &&
               info.FileMinorPart == version.Minor &&
               info.FileBuildPart == version.Build;
    }

    /// <summary>
    /// Rechecks the download against the request. The size must be between 1 and MaximumSize and
    /// equal the recorded size. The SHA-256 must match the 32-byte hex digest through a
    /// constant-time comparison, and the version resource must match. Malformed hex throws
    /// FormatException, which counts as an update failure.
    /// </summary>
    private static void VerifyCandidate(
        string candidate, Replacement request, Version version)
    {
        using FileStream stream = File.OpenRead(candidate);
        byte[] expected = Convert.FromHexString(request.Sha256);
        if (request.Size < 1 || request.Size > MaximumSize ||
            stream.Length != request.Size || expected.Length != 32 ||
            !CryptographicOperations.FixedTimeEquals(
                expected, SHA256.HashData(stream)) ||
            !IsLauncher(candidate, version))
        {
            throw new InvalidDataException("A atualização do launcher não passou pela verificação.");
        }
    }

    /// <summary>
    /// Returns at once if the original is gone or the id now belongs to a process started at
    /// another time. Throws if the matching process runs a different executable or does not exit
    /// within 25 seconds.
    /// </summary>
    private static void WaitForOriginal(Replacement request, string executable)
    {
        Process original;
        try
        {
            original = Process.GetProcessById(request.ParentId);
        }
        catch (ArgumentException)
        {
            // The original process has already exited.
            return;
        }
        using (original)
        {
            if (original.HasExited ||
                original.StartTime.ToUniversalTime().Ticks != request.ParentStartTicks)
                return;
            if (!string.Equals(original.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O processo de origem do launcher é diferente.");
            if (!original.WaitForExit(25000))
                throw new IOException("O launcher precisa fechar antes de atualizar.");
        }
    }

    /// <summary>
    /// ArgumentList passes each argument as a single argument, without manual quoting.
    /// </summary>
    private static Process Start(string file, params string[] arguments)
    {
        var start = new ProcessStartInfo(file)
        {
            WorkingDirectory = Path.GetDirectoryName(file)!,
            CreateNoWindow = true
        };
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);
        return Process.Start(start) ?? throw new IOException("Não foi possível abrir o launcher.");
    }

    /// <summary>
    /// Polls in 125 ms slices so that a child exiting early ends the wait. A final zero-timeout
    /// check catches a signal set just before exit or timeout.
    /// </summary>
    private static bool WaitForStartup(Process child, EventWaitHandle ready)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!child.HasExited && stopwatch.Elapsed < TimeSpan.FromSeconds(25))
        {
            if (ready.WaitOne(125))
                return true;
        }
        return ready.WaitOne(0);
    }

    private static string StartupEvent(string stage) => @"Local\SyraTra-Ready-" + stage;

    private bool WasRejected(Version version) =>
        File.Exists(RejectedVersion) && File.ReadAllText(RejectedVersion) == version.ToString();

    private void RememberRejection(Version version)
    {
        try { File.WriteAllText(RejectedVersion, version.ToString()); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning(error.ToString());
        }
    }

    /// <summary>
    /// Exceptions outside this set are not handled by the update code and propagate.
    /// </summary>
    private static bool IsUpdateFailure(Exception error) => error is
        IOException or UnauthorizedAccessException or HttpRequestException or
        OperationCanceledException or FormatException or JsonException or
        InvalidOperationException or InvalidDataException or KeyNotFoundException or
        System.ComponentModel.Win32Exception or ArgumentException;

    /// <summary>
    /// Each delete is best effort. The directory is removed only once it is empty.
    /// </summary>
    private static void DeleteStage(string stage, bool deleteWorker)
    {
        foreach (string file in new[] { CandidateFile, BackupFile, RequestFile })
            TryDelete(Path.Combine(stage, file));
        if (deleteWorker)
            TryDelete(Path.Combine(stage, WorkerFile));
        TryDelete(stage, isDirectory: true);
    }

    private static void TryDelete(string path, bool isDirectory = false)
    {
        try
        {
            if (isDirectory) Directory.Delete(path);
            else File.Delete(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    // Held for the lifetime of a launcher instance; a second holder fails
    // with an IOException.
    internal static FileStream OpenInstance(string directory) =>
        new(Path.Combine(directory, "launcher.lock"), FileMode.OpenOrCreate,
            FileAccess.Write, FileShare.None);
}
