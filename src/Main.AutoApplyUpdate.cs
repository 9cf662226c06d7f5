using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Godot;

public partial class Main : Control
{
    private async Task TryAutoApplyUpdateAsync(UpdateManifest manifest, string downloadUrl)
    {
        try
        {
            // Deleting the whole folder first clears leftovers from earlier attempts, so
            // extraction and the script start from an empty tree.
            var root = ProjectSettings.GlobalizePath("user://updates");
            if (Directory.Exists(root))
                Directory.Delete(root, true);
            Directory.CreateDirectory(root);

            var zipPath = Path.Combine(root, "EveMarketNinja-" + manifest.Version + ".zip");
            using (var response = await UpdateHttp.GetAsync(downloadUrl))
            {
                response.EnsureSuccessStatusCode();

                // The stream is disposed before hashing, so the checksum reads the complete file.
                await using (var download = File.Create(zipPath))
                    await response.Content.CopyToAsync(download);
            }

            // A manifest without a hash aborts the update instead of installing unchecked files.
            if (!string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                if (!ValidateSha256(zipPath, manifest.Sha256))
                    throw new InvalidOperationException("Update checksum failed.");
            }
            else
                throw new InvalidOperationException("Update checksum missing.");

            var payloadFolder = Path.Combine(root, "package");
            ZipFile.ExtractToDirectory(zipPath, payloadFolder, true);

            var executablePath = OS.GetExecutablePath();
            var executableFolder = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory;
            var scriptPath = WriteUpdaterScript(root, payloadFolder, executableFolder, executablePath);

            lock (_scanStateLock)
                _pendingUpdateStatus = "AUTO UPDATE READY // RESTARTING INTO INSTALLER";

            OS.CreateProcess(
                "powershell.exe",
                new[]
                {
                    "-ExecutionPolicy", "Bypass",
                    "-File", scriptPath
                });

            // Shutdown runs deferred on the main thread, only after the updater process has been
            // launched.
            CallDeferred(nameof(BeginShutdownSequence));
        }
        catch (Exception ex)
        {
            lock (_scanStateLock)
                _pendingUpdateStatus = "AUTO UPDATE FAILED // " + ex.Message;
        }
        finally
        {
            _autoUpdateRunning = false;
        }
    }

}
