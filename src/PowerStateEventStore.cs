/*
 * Keeps the latest sleep/resume record in memory and in a JSON file under the common application
 * data folder. The file is loaded once at construction. RecordSuspend begins a record with a fresh
 * id and the sleep time. RecordResume completes it with the resume time and kind, keeping the
 * earlier id and sleep time. Writes go to a temporary file that then replaces the real one; _gate
 * guards _current.
 */
using System.Text.Json;

namespace Velmenia.WindowsAgent;

public sealed class PowerStateEventStore
{
    private readonly string _path;
    private LastPowerStateEvent? _current;
    private readonly object _gate = new();

    public PowerStateEventStore()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        _path = Path.Combine(root, "Dalnelio", "Velmenia", "last-power-state.json");
        _current = Load();
    }

    public LastPowerStateEvent? Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public void RecordSuspend()
    {
        Save(new LastPowerStateEvent(Guid.NewGuid(), DateTimeOffset.UtcNow, null, null));
    }

    public void RecordResume(string kind)
    {
        var current = Current;
        // A resume with no earlier record gets a new id and a null sleep time.
        Save(new LastPowerStateEvent(current?.EventId ?? Guid.NewGuid(), current?.SleepUtc, DateTimeOffset.UtcNow, kind));
    }

    private void Save(LastPowerStateEvent value)
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var temp = _path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(value));
                File.Move(temp, _path, overwrite: true);
                // Updated only after the file write succeeds; on failure the error is logged and
                // the previous value stays current.
                _current = value;
            }
            catch (Exception ex)
            {
                BootstrapLog.WriteException("power state event save failed", ex);
            }
        }
    }

    /// <summary>
    /// A missing or unreadable file gives null rather than an exception.
    /// </summary>
    private LastPowerStateEvent? Load()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<LastPowerStateEvent>(File.ReadAllText(_path)) : null;
        }
        catch (Exception ex)
        {
            BootstrapLog.WriteException("power state event load failed", ex);
            return null;
        }
    }
}
