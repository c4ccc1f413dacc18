/*
 * Drives the phone's update check through a small state machine that the UI follows via
 * StateChanged. CheckAsync goes from Checking to Idle when nothing newer is released, or to
 * Downloading, then to ReadyToInstall once the file's SHA-256 matches, or to Failed. Install acts
 * only in ReadyToInstall, using the file that a successful check recorded. Downloading and hashing
 * reuse the desktop updater's DownloadAsync and IsNewer.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Plumber.Application.Billing;
using Plumber.Infrastructure.Http;

namespace Plumber.Mobile.Shared.Services;

public enum UpdateState
{
    Idle,
    Checking,
    Downloading,
    ReadyToInstall,
    Failed,
}

/// <summary>
/// Checks the server for a newer phone release (channel plumber-android) than AppInfo's version,
/// downloads it into the cache folder and checks its SHA-256; a mismatch is refused. Install hands
/// the file to the platform's installer.
/// </summary>
public sealed class AppUpdater
{
    public const string Channel = "plumber-android";

    /// <summary>
    /// Shared by all instances; the long timeout allows for large packages over slow links.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Set only after the hash matches, so Install never opens an unchecked file.
    /// </summary>
    private string? downloadedFile;

    public UpdateState CurrentState { get; private set; } = UpdateState.Idle;

    /// <summary>Download progress from 0 to 1.</summary>
    public double Progress { get; private set; }

    public string? StatusMessage { get; private set; }

    /// <summary>Raised on every change of state, progress or message; may come off the UI thread.</summary>
    public event Action? StateChanged;

    public async Task CheckAsync()
    {
        // Returns at once while a check or download is running, so repeated taps do not start a
        // second one; from Idle, Failed or ReadyToInstall a new check starts.
        if (CurrentState is UpdateState.Checking or UpdateState.Downloading) return;
        Set(UpdateState.Checking, "Проверяем обновления...");
        try
        {
            var release = await Http.GetFromJsonAsync<ReleaseDto>(
                $"{SessionState.ServerUrl.TrimEnd('/')}/api/releases/latest?channel={Channel}", Json);
            // A version that does not parse is not newer, so the app stays Idle.
            if (release is null || !PlumberSelfUpdater.IsNewer(release.Version, AppInfo.Current.VersionString))
            {
                Set(UpdateState.Idle, $"У вас последняя версия ({AppInfo.Current.VersionString}).");
                return;
            }

            Set(UpdateState.Downloading, $"Скачивание версии {release.Version}...");
            var file = Path.Combine(FileSystem.CacheDirectory, Path.GetFileName(new Uri(release.DownloadUrl).LocalPath));
            var hash = await PlumberSelfUpdater.DownloadAsync(Http, release.DownloadUrl, file, (done, length) =>
            {
                // Progress stays 0 when the server sends no length; only StateChanged fires here,
                // so the status message is unchanged.
                Progress = length is > 0 ? (double)done / length.Value : 0;
                StateChanged?.Invoke();
            });
            // Case is ignored because the computed hex is uppercase while the release may give it
            // in lowercase.
            if (!string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
                Set(UpdateState.Failed, "Обновление отклонено: контрольная сумма не совпала.");
                return;
            }

            downloadedFile = file;
            Set(UpdateState.ReadyToInstall, $"Версия {release.Version} готова к установке.");
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // A 404 means no release exists for this channel and counts as up to date.
            Set(UpdateState.Idle, $"У вас последняя версия ({AppInfo.Current.VersionString}).");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException
                                       or InvalidOperationException or UriFormatException)
        {
            // Any other failure, including a bad download URL, ends in Failed, so Install refuses.
            Set(UpdateState.Failed, "Не удалось проверить обновления: нет связи с сервером.");
        }
    }

    /// <summary>Opens the downloaded package with the platform's installer.</summary>
    public void Install()
    {
        if (CurrentState != UpdateState.ReadyToInstall || downloadedFile is null) return;
        // The open is not awaited; its outcome never reaches this object's state.
        _ = Launcher.Default.OpenAsync(new OpenFileRequest("PLUMBER", new ReadOnlyFile(downloadedFile, "application/vnd.android.package-archive")));
    }

    /// <summary>
    /// Every state change also replaces the message and notifies listeners.
    /// </summary>
    private void Set(UpdateState state, string message)
    {
        CurrentState = state;
        StatusMessage = message;
        StateChanged?.Invoke();
    }
}
