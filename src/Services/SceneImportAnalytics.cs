/*
 * Reports scene imports to the server in the background without making the caller wait. Record
 * drops the event when 100 are already outstanding. Otherwise it queues a task that waits on a
 * single-entry gate, so posts go out one at a time. Each post gets up to three attempts with a
 * one-second pause between them, and failures are ignored.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace evvoVel.Services;

public static class SceneImportAnalytics
{
    private static int _pending;
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static void Record(string serverUrl, string token, string sceneId)
    {
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(sceneId)) return;
        // The increment both reserves a slot and tests the cap. The 101st concurrent caller undoes
        // its own increment and the event is discarded.
        if (System.Threading.Interlocked.Increment(ref _pending) > 100) { System.Threading.Interlocked.Decrement(ref _pending); return; }
        // The id and timestamp are fixed at call time, so retries resend the same entry.
        var entry = new { Id = Guid.NewGuid().ToString("N"), SceneId = sceneId, OccurredAtUtc = DateTime.UtcNow };
        _ = Task.Run(async () =>
        {
            await Gate.WaitAsync();
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        using var response = await client.PostAsJsonAsync(serverUrl.TrimEnd('/') + "/api/analytics/scene-import", entry);
                        // Any status below 500, including 4xx rejections, ends the attempts. Only
                        // 5xx responses, network errors and timeouts are retried.
                        if (response.IsSuccessStatusCode || (int)response.StatusCode < 500) return;
                    }
                    catch (HttpRequestException) { }
                    catch (TaskCanceledException) { }
                    await Task.Delay(1000);
                }
            }
            catch { }
            finally { Gate.Release(); System.Threading.Interlocked.Decrement(ref _pending); }
        });
    }
}
