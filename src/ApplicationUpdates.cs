/*
 * Checks a JSON feed for a newer build, then downloads, verifies and installs it through a second
 * process. CheckAsync compares the manifest version with the running assembly, constrains the URL,
 * size and hash, and caches the verified file. StartInstallation launches a copy of the running
 * executable with seven arguments, which Apply reads in the same order. Apply waits for the
 * launching process and a named mutex, then ReplaceExecutable swaps the file. Each stage re-checks
 * the payload through ValidatePayload.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace AudioScreen;

internal sealed record UpdateManifest(string Version, string Url, string Sha256, long Size);
internal sealed record DownloadedUpdate(string Path, string Version, string Sha256);

internal static class ApplicationUpdates
{
    internal static readonly Uri Feed = new("https://updates.example/updates/latest.json");
    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails the success checks instead of leaving the
    /// feed host. The buffer cap limits the manifest read, while the installer is streamed.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(5),
        MaxResponseContentBufferSize = 65536
    };

    internal static Version CurrentVersion => typeof(Program).Assembly.GetName().Version!;
    internal static string VersionLabel => CurrentVersion.ToString(3);
    private static string CacheFolder => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "AudioScreen", "Updates");

    /// <summary>
    /// Returns null when the feed version is not newer than the running one. A bad manifest or
    /// payload throws InvalidDataException. A missing Sha256 fails the length test, because null is
    /// not 64.
    /// </summary>
    internal static async Task<DownloadedUpdate?> CheckAsync(IProgress<int> progress, CancellationToken token)
    {
        var json = await Client.GetStringAsync(Feed, token);
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidDataException("Сервер вернул пустое описание обновления.");
        if (!Version.TryParse(manifest.Version, out var version)) throw new InvalidDataException("Неизвестная версия обновления.");
        if (version <= CurrentVersion) return null;
        // The download must use HTTPS on the feed's host and default port, with no user info and a
        // path under /releases/. Its size must be 1,024 to 262,144,000 bytes, with a 64-character
        // hex SHA-256.
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.Host != Feed.Host || !uri.IsDefaultPort || uri.UserInfo.Length != 0 ||
            !uri.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal) ||
            manifest.Size is < 1024 or > 262_144_000 || manifest.Sha256?.Length != 64 ||
            !manifest.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Некорректное описание обновления.");

        Directory.CreateDirectory(CacheFolder);
        var path = Path.Combine(CacheFolder, "AudioScreen-" + version + ".exe");
        // A cached file is reused only if both its length and its hash match; otherwise it is
        // downloaded again.
        if (!File.Exists(path) || new FileInfo(path).Length != manifest.Size || !HasHash(path, manifest.Sha256))
        {
            // Bytes go to a .part file and are moved to the final name only after validation.
            var partial = path + ".part";
            using (var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                // A Content-Length that disagrees with the manifest stops the download early.
                // Without that header, the byte-count checks below still apply.
                if (response.Content.Headers.ContentLength is { } length && length != manifest.Size)
                    throw new InvalidDataException("Размер обновления не совпадает с описанием.");
                await using var source = await response.Content.ReadAsStreamAsync(token);
                await using (var destination = File.Create(partial))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int lastPercent = -1;
                    int count;
                    while ((count = await source.ReadAsync(buffer, token)) != 0)
                    {
                        received += count;
                        if (received > manifest.Size) throw new InvalidDataException("Сервер прислал файл большего размера.");
                        await destination.WriteAsync(buffer.AsMemory(0, count), token);
                        // Progress is reported only when the whole percent changes; for example,
                        // 50,000 of 200,000 bytes gives 25.
                        var percent = (int)(received * 100 / manifest.Size);
                        if (percent != lastPercent) { progress.Report(percent); lastPercent = percent; }
                    }
                    if (received != manifest.Size) throw new InvalidDataException("Обновление загрузилось не полностью.");
                }
                ValidatePayload(partial, manifest.Version, manifest.Sha256);
                File.Move(partial, path, true);
            }
        }
        // Runs on both paths, so a reused cached file also gets its version checked.
        ValidatePayload(path, manifest.Version, manifest.Sha256);
        return new DownloadedUpdate(path, manifest.Version, manifest.Sha256);
    }

    private static bool HasHash(string path, string expected)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Besides the hash, the file must give AudioScreen.dll as its original name and a product
    /// version equal to the expected one. Anything after '+' is ignored, so 1.4.0+abc compares as
    /// 1.4.0.
    /// </summary>
    private static void ValidatePayload(string path, string version, string hash)
    {
        if (!HasHash(path, hash)) throw new InvalidDataException("Проверка целостности обновления не пройдена.");
        var info = FileVersionInfo.GetVersionInfo(path);
        if (info.OriginalFilename != "AudioScreen.dll" ||
            !Version.TryParse(info.ProductVersion?.Split('+')[0], out var actualVersion) ||
            actualVersion != Version.Parse(version)) throw new InvalidDataException("Загружен другой файл или другая версия программы.");
    }

    /// <summary>
    /// Works only when running as AudioScreen.exe. The helper runs from a copy in the cache folder
    /// rather than from the target it replaces. It is started hidden and is not waited for.
    /// </summary>
    internal static void StartInstallation(DownloadedUpdate update, bool restart)
    {
        var target = Environment.ProcessPath ?? throw new IOException("Не найден файл AudioScreen.");
        if (!Path.GetFileName(target).Equals("AudioScreen.exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Обновление доступно в готовой программе AudioScreen.exe.");
        ValidatePayload(update.Path, update.Version, update.Sha256);
        Directory.CreateDirectory(CacheFolder);
        var helper = Path.Combine(CacheFolder, "AudioScreen.Update.exe");
        File.Copy(target, helper, true);
        var startInfo = new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // Apply reads these arguments by index: 1 parent id, 2 target, 3 payload, 4 version, 5
        // hash, 6 restart flag.
        foreach (var arg in new[] { "--apply-update", Environment.ProcessId.ToString(), target,
            update.Path, update.Version, update.Sha256, restart.ToString() }) startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo) ?? throw new IOException("Не удалось запустить установку обновления.");
    }

    /// <summary>
    /// Returns 0 on success. On any failure it returns 1 and writes the time and exception to
    /// last-error.txt in the cache folder. The payload must sit directly in the cache folder, and
    /// the target must be named AudioScreen.exe.
    /// </summary>
    internal static int Apply(string[] args)
    {
        try
        {
            if (args.Length != 7 || !int.TryParse(args[1], out var parentId) || !bool.TryParse(args[6], out var restart))
                throw new InvalidDataException("Некорректные параметры обновления.");
            var target = Path.GetFullPath(args[2]);
            var payload = Path.GetFullPath(args[3]);
            if (!Path.GetFileName(target).Equals("AudioScreen.exe", StringComparison.OrdinalIgnoreCase) ||
                !Path.GetDirectoryName(payload)!.Equals(CacheFolder, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Некорректная папка обновления.");
            ValidatePayload(payload, args[4], args[5]);
            // An ArgumentException means no process has that id, so installation continues. A
            // parent that is still running after two minutes aborts the installation.
            try { using var parent = Process.GetProcessById(parentId); if (!parent.WaitForExit(120_000)) throw new IOException("AudioScreen ещё работает. Обновление отложено."); }
            catch (ArgumentException) { }
            // The mutex is held for the whole file swap. Failing to get it within ten seconds
            // aborts, and an abandoned mutex counts as acquired.
            using var singleton = new Mutex(false, "Local\\AudioScreen.Desktop");
            bool acquired;
            try { acquired = singleton.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new IOException("AudioScreen снова запущен. Обновление отложено.");
            try { ReplaceExecutable(target, payload, args[4], args[5]); }
            finally { singleton.ReleaseMutex(); }
            var workingDirectory = Path.GetDirectoryName(target)!;
            if (restart) Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, WorkingDirectory = workingDirectory });
            return 0;
        }
        catch (Exception exception)
        {
            try { Directory.CreateDirectory(CacheFolder); File.WriteAllText(Path.Combine(CacheFolder, "last-error.txt"), DateTimeOffset.Now + "\n" + exception); }
            catch (Exception) { }
            return 1;
        }
    }

    /// <summary>
    /// Proceeds only if the target's file version parses and is older than the new version. The
    /// payload is copied beside the target as .update, checked again, and swapped in with .previous
    /// as backup. The backup and payload deletions ignore IO and access errors, and the .update
    /// copy is removed in every case.
    /// </summary>
    private static void ReplaceExecutable(string target, string payload, string version, string hash)
    {
        var current = FileVersionInfo.GetVersionInfo(target).FileVersion;
        if (current is null || !Version.TryParse(current, out var currentVersion) || Version.Parse(version) <= currentVersion)
            throw new IOException("Установлена такая же или более новая версия.");
        ValidatePayload(payload, version, hash);
        var replacement = target + ".update";
        var backup = target + ".previous";
        try
        {
            File.Copy(payload, replacement, true);
            ValidatePayload(replacement, version, hash);
            File.Replace(replacement, target, backup, true);
            try { File.Delete(backup); File.Delete(payload); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        finally { try { File.Delete(replacement); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }
    }
}
