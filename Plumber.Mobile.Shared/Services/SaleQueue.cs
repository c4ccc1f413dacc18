using System.Text.Json;

namespace Plumber.Mobile.Shared.Services;

/// <summary>
/// Sales made offline, oldest first, kept in Preferences so they survive a restart until the
/// server takes them.
/// </summary>
public static class SaleQueue
{
    private const string Key = "plumber.saleQueue";
    private static readonly object Gate = new();

    public static int Count => Load().Count;

    public static void Enqueue(MobileSaleRequest sale)
    {
        lock (Gate)
        {
            var queue = Load();
            queue.Add(sale);
            Save(queue);
        }
    }

    /// <summary>
    /// Sends the queued sales in order and returns how many went out. The first one the server does
    /// not take stops the flush; it and those after it stay queued.
    /// </summary>
    public static async Task<int> FlushAsync(MobileApiClient api)
    {
        var sent = 0;
        foreach (var sale in Load())
        {
            if (!await api.PushSaleAsync(sale)) break;
            sent++;
            lock (Gate) Save(Load().Where(s => s.SaleId != sale.SaleId).ToList());
        }

        return sent;
    }

    private static List<MobileSaleRequest> Load()
    {
        try
        {
            return JsonSerializer.Deserialize<List<MobileSaleRequest>>(Preferences.Get(Key, "[]")) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static void Save(List<MobileSaleRequest> queue) => Preferences.Set(Key, JsonSerializer.Serialize(queue));
}
