/*
 * Holds the delay between crawled pages and persists it to user_preferences.json in the local
 * app-data folder. The constructor creates the folder and loads any stored value. Every change
 * goes through clamping before it is kept. Crawlers consume the value through ICrawlPace and
 * DelayBetweenPagesAsync.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using VallaTec.Core;

namespace VallaTec.App.Services;

/// <summary>Page-to-page crawl delay: default 1s, 0–30s.</summary>
public sealed class CrawlPaceSettings : ICrawlPace
{
    public const double DefaultPageDelaySeconds = 1.0;
    public const double MinPageDelaySeconds = 0.0;
    public const double MaxPageDelaySeconds = 30.0;

    private readonly string _path;

    public CrawlPaceSettings()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VallaTec");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "user_preferences.json");
        Load();
    }

    private double _pageDelaySeconds = DefaultPageDelaySeconds;

    public double PageDelaySeconds => _pageDelaySeconds;

    public TimeSpan BetweenPages => TimeSpan.FromSeconds(_pageDelaySeconds);

    /// <summary>
    /// Out-of-range input is clamped: 45 becomes 30 and -2 becomes 0. Changes smaller than 0.0001
    /// seconds skip the disk write.
    /// </summary>
    public void SetSeconds(double seconds)
    {
        var clamped = Math.Clamp(seconds, MinPageDelaySeconds, MaxPageDelaySeconds);
        if (Math.Abs(clamped - _pageDelaySeconds) < 0.0001)
        {
            return;
        }

        _pageDelaySeconds = clamped;
        Save();
    }

    /// <summary>
    /// Only parses and does not clamp. Callers pass the result to SetSeconds for range enforcement.
    /// </summary>
    public static bool TryParseSeconds(string? text, out double seconds)
    {
        seconds = DefaultPageDelaySeconds;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Commas become dots before the invariant parse, so 1,5 is read as 1.5. The
        // current-culture parse is tried only when that fails. A failed parse leaves seconds at 0
        // and returns false.
        text = text.Trim().Replace(',', '.');
        return double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out seconds)
            || double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out seconds);
    }

    public async Task DelayBetweenPagesAsync(CancellationToken cancel = default)
    {
        // Rounds to whole milliseconds. A delay under 0.5 ms rounds to 0 and returns without
        // waiting.
        var ms = (int)Math.Round(BetweenPages.TotalMilliseconds);
        if (ms <= 0)
        {
            return;
        }

        await Task.Delay(ms, cancel).ConfigureAwait(false);
    }

    private void Load()
    {
        if (!File.Exists(_path))
        {
            return;
        }

        try
        {
            var stored = JsonSerializer.Deserialize<StoredPreferences>(File.ReadAllText(_path));
            if (stored?.PageDelaySeconds is { } seconds)
            {
                // A stored value outside 0–30 is clamped on load. A corrupt or unreadable file
                // keeps the default.
                _pageDelaySeconds = Math.Clamp(seconds, MinPageDelaySeconds, MaxPageDelaySeconds);
            }
        }
        catch
        {
            // Ignore corrupt prefs.
        }
    }

    private void Save()
    {
        try
        {
            // The file is rewritten with this single property each time it is saved.
            var payload = new StoredPreferences { PageDelaySeconds = _pageDelaySeconds };
            var json = JsonSerializer.Serialize(payload);
            File.WriteAllText(_path, json);
        }
        catch
        {
            // Ignore disk errors.
        }
    }

    private sealed class StoredPreferences
    {
        [JsonPropertyName("page_delay_seconds")]
        public double? PageDelaySeconds { get; set; }
    }
}
