// Stand-in for BepInEx 5's logging (BepInEx.Logging): log sources, listeners, and the console output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = Fatal | Error | Warning | Message | Info | Debug }

public interface ILogSource : IDisposable {
    string SourceName { get; }
    event EventHandler<LogEventArgs> LogEvent;
}

public interface ILogListener : IDisposable {
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public class LogEventArgs : EventArgs {
    public object Data { get; protected set; }
    public LogLevel Level { get; protected set; }
    public ILogSource Source { get; protected set; }
    public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
    // The console line: level padded to 7, then the source's name, then the text.
    public override string ToString() => $"[{Level,-7}:{Source?.SourceName}] {Data}";
}

/// <summary>
/// Only the Error, Warning and Info shortcuts exist here; BepInEx's ManualLogSource also has
/// LogFatal, LogMessage and LogDebug.
/// </summary>
public class ManualLogSource : ILogSource {
    public string SourceName { get; }
    public event EventHandler<LogEventArgs> LogEvent;
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void Dispose() => LogEvent = null;
}

// Writes every line to standard output; in Logger.Listeners from the start.
public class ConsoleLogListener : ILogListener {
    /// <summary>
    /// Every level, Debug included, is written plainly; BepInEx's console listener drops levels not
    /// in its displayed-level setting, which by default leaves out Debug.
    /// </summary>
    public void LogEvent(object sender, LogEventArgs eventArgs) => Console.Out.WriteLine(eventArgs.ToString());
    public void Dispose() { }
}

public static class Logger {
    private static readonly ListenerCollection listeners = new ListenerCollection { new ConsoleLogListener() };
    public static ICollection<ILogListener> Listeners => listeners;

    public static ManualLogSource CreateLogSource(string sourceName) {
        var source = new ManualLogSource(sourceName);
        source.LogEvent += Dispatch;
        return source;
    }

    // Each line goes to the listeners present when it was logged, so adding or removing one meanwhile is safe.
    private static void Dispatch(object sender, LogEventArgs eventArgs) {
        foreach (var listener in listeners.Snapshot) listener.LogEvent(sender, eventArgs);
    }

    // Copy-on-write: readers walk an array that is never changed in place.
    private sealed class ListenerCollection : ICollection<ILogListener> {
        private readonly object gate = new object();
        private ILogListener[] items = new ILogListener[0];
        public ILogListener[] Snapshot => Volatile.Read(ref items);
        public int Count => Snapshot.Length;
        public bool IsReadOnly => false;
        public void Add(ILogListener item) {
            if (item == null) throw new ArgumentNullException(nameof(item));
            lock (gate) { var next = new ILogListener[items.Length + 1]; items.CopyTo(next, 0); next[items.Length] = item; Volatile.Write(ref items, next); }
        }
        public bool Remove(ILogListener item) {
            lock (gate) {
                int i = Array.IndexOf(items, item);
                if (i < 0) return false;
                var next = new List<ILogListener>(items); next.RemoveAt(i);
                Volatile.Write(ref items, next.ToArray());
                return true;
            }
        }
        public void Clear() { lock (gate) Volatile.Write(ref items, new ILogListener[0]); }
        public bool Contains(ILogListener item) => Array.IndexOf(Snapshot, item) >= 0;
        public void CopyTo(ILogListener[] array, int arrayIndex) => Snapshot.CopyTo(array, arrayIndex);
        public IEnumerator<ILogListener> GetEnumerator() => ((IEnumerable<ILogListener>)Snapshot).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
