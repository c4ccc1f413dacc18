using System.Text.Json;

namespace Plumber.App.WinUI;

/// <summary>This till's settings, kept as settings.json in SettingsStore.DataDirectory.</summary>
public sealed class LocalSettings
{
    public string? ApiUrl { get; set; }
    public Guid StoreId { get; set; } = Guid.NewGuid();
    public bool LoanSalesEnabled { get; set; }
    public DateTimeOffset? LastSyncAtUtc { get; set; }
    public DateTimeOffset? MobileSalesPulledUpToUtc { get; set; }
}

public static class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The till's folder under the user's local application data: settings and the SQLite file.</summary>
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PLUMBER");

    private static string FilePath => Path.Combine(DataDirectory, "settings.json");

    /// <summary>A first start saves new settings, so the store id stays the same from then on.</summary>
    public static LocalSettings Load()
    {
        if (File.Exists(FilePath) && JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(FilePath), Json) is { } loaded)
            return loaded;
        var settings = new LocalSettings();
        Save(settings);
        return settings;
    }

    public static void Save(LocalSettings settings)
    {
        Directory.CreateDirectory(DataDirectory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Json));
    }
}
