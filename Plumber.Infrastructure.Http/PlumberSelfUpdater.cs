using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Plumber.Application.Billing;

namespace Plumber.Infrastructure.Http;

/// <summary>
/// Finds the newest desktop release on the server (channel plumber-win), downloads it under the
/// user's local application data folder, checks it against the release's SHA-256 and stages it for
/// installation. A download whose hash does not match is refused and nothing is staged.
/// </summary>
public sealed class PlumberSelfUpdater(string apiBaseUrl)
{
    public const string Channel = "plumber-win";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public sealed record ReleaseInfo(string Version, string DownloadUrl, string Sha256);

    private static string UpdatesDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PLUMBER", "updates");

    private static string StagedInfoPath => Path.Combine(UpdatesDirectory, "staged.json");

    /// <summary>Written when the staged installer could not be started; the desktop shows it once.</summary>
    public static string UpdateFailedMarkerPath => Path.Combine(UpdatesDirectory, "update-failed.marker");

    /// <summary>The running program's version as major.minor.build.</summary>
    public static string CurrentVersion() =>
        ((Assembly.GetEntryAssembly() ?? typeof(PlumberSelfUpdater).Assembly).GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>Versions that do not parse are never newer.</summary>
    public static bool IsNewer(string candidate, string current) =>
        Version.TryParse(candidate.TrimStart('v'), out var c) && Version.TryParse(current.TrimStart('v'), out var v) && c > v;

    public bool HasStagedUpdate => ReadStaged() is { } file && File.Exists(file);

    public async Task<ReleaseInfo?> GetLatestAsync()
    {
        try
        {
            var release = await http.GetFromJsonAsync<ReleaseDto>(
                $"{apiBaseUrl.TrimEnd('/')}/api/releases/latest?channel={Channel}", Json);
            return release is null ? null : new ReleaseInfo(release.Version, release.DownloadUrl, release.Sha256);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Reports progress as text and returns the outcome as text.</summary>
    public async Task<string> DownloadAndStageAsync(ReleaseInfo info, Action<string> progress)
    {
        Directory.CreateDirectory(UpdatesDirectory);
        var fileName = Path.GetFileName(new Uri(info.DownloadUrl).LocalPath);
        var partial = Path.Combine(UpdatesDirectory, fileName + ".download");
        var hash = await DownloadAsync(http, info.DownloadUrl, partial, (done, length) =>
            progress(length is > 0 ? $"Скачивание: {done * 100 / length.Value}%" : $"Скачано {done / 1024} КБ"));

        if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(partial);
            return "Обновление отклонено: контрольная сумма файла не совпала.";
        }

        var staged = Path.Combine(UpdatesDirectory, fileName);
        File.Move(partial, staged, overwrite: true);
        await File.WriteAllTextAsync(StagedInfoPath, JsonSerializer.Serialize(new { info.Version, File = staged }, Json));
        return $"Версия {info.Version} скачана и готова к установке.";
    }

    /// <summary>
    /// Downloads url into path, reporting bytes done and the total when known, and returns the
    /// file's SHA-256 as hex. The phone's updater downloads the same way.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, string url, string path, Action<long, long?> progress)
    {
        using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var length = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                progress(done, length);
            }
        }

        await using var file = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(file));
    }

    /// <summary>Starts the staged installer and ends this program; a start that fails leaves the marker.</summary>
    public void InstallStagedAndExit()
    {
        if (ReadStaged() is not { } file) return;
        try
        {
            File.Delete(StagedInfoPath);
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            File.WriteAllText(UpdateFailedMarkerPath, ex.Message);
            return;
        }

        Environment.Exit(0);
    }

    private static string? ReadStaged()
    {
        try
        {
            return File.Exists(StagedInfoPath)
                ? JsonDocument.Parse(File.ReadAllText(StagedInfoPath)).RootElement.GetProperty("file").GetString()
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or KeyNotFoundException)
        {
            return null;
        }
    }
}
