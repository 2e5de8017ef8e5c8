// Stand-in for the host program: its shared helpers, logging, clock and settings.
using System.Collections.Concurrent;

namespace Finkit.ManicTime.Shared
{
    /// <summary>The host's clock; a test may set it.</summary>
    public static class Clock
    {
        public static Func<DateTime> Now { get; set; } = () => DateTime.Now;
    }

    public static class ObjectExtensions
    {
        public static bool IsAnyOf<T>(this T value, params T[] values) => values.Contains(value);
    }

    /// <summary>A cache of at most maxCacheItems entries, each kept for cacheExpiration after it was set.</summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int _maxCacheItems;
        private readonly TimeSpan _cacheExpiration;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Added)> _items = new();
        private readonly object _lock = new();

        public LruCache(int maxCacheItems, TimeSpan cacheExpiration)
        {
            _maxCacheItems = maxCacheItems;
            _cacheExpiration = cacheExpiration;
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_lock)
            {
                var node = Find(key);
                if (node == null)
                    return default;
                if (Clock.Now() - node.Value.Added > _cacheExpiration)
                {
                    _items.Remove(node);
                    return default;
                }
                _items.Remove(node);
                _items.AddFirst(node);
                return node.Value.Value;
            }
        }

        public void Set(TKey key, TValue value)
        {
            lock (_lock)
            {
                var node = Find(key);
                if (node != null)
                    _items.Remove(node);
                _items.AddFirst((key, value, Clock.Now()));
                while (_items.Count > _maxCacheItems)
                    _items.RemoveLast();
            }
        }

        private LinkedListNode<(TKey Key, TValue Value, DateTime Added)> Find(TKey key)
        {
            for (var node = _items.First; node != null; node = node.Next)
                if (EqualityComparer<TKey>.Default.Equals(node.Value.Key, key))
                    return node;
            return null;
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] values) =>
            values.Any(v => string.Equals(value, v, StringComparison.OrdinalIgnoreCase));
    }

    public static class IOHelper
    {
        /// <summary>Runs an IO action, trying again a few times while it fails with an IOException.</summary>
        public static void PerformIOActionWithRetry(Action action, int retries = 3, int delayMilliseconds = 100)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < retries)
                {
                    Thread.Sleep(delayMilliseconds);
                }
            }
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>The host's application log; lines go to Writer (standard error unless set).</summary>
    public static class ApplicationLog
    {
        private static readonly object Lock = new();

        public static TextWriter Writer { get; set; } = Console.Error;

        public static void WriteInfo(string message, params object[] args) =>
            Write("INFO", args.Length == 0 ? message : string.Format(message, args));

        public static void WriteError(Exception exception) => Write("ERROR", exception.ToString());

        public static void WriteError(string message) => Write("ERROR", message);

        public static void WriteError(string message, Exception exception) => Write("ERROR", message + " " + exception);

        private static void Write(string level, string text)
        {
            lock (Lock)
                Writer.WriteLine($"[{level}] {text}");
        }
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
    }

    /// <summary>The host's settings: named values that plug-ins read from snapshots and follow through subscriptions.</summary>
    public class GlobalAppSettings
    {
        public const string DataDirKey = "DataDir";

        private readonly ConcurrentDictionary<string, object> _values = new();
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public GlobalAppSettings(string dataDir)
        {
            _values[DataDirKey] = dataDir;
        }

        public void Set(string key, object value)
        {
            _values[key] = value;
            Changed?.Invoke(GetSnapshot());
        }

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(new Dictionary<string, object>(_values));

        public IGlobalAppSettingsSnapshot GetSnapshot(string userName, bool refresh) => GetSnapshot();

        /// <summary>Calls onChanged with each new snapshot; an exception in it is logged and the subscription stays.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            Action<IGlobalAppSettingsSnapshot> handler = snapshot =>
            {
                try
                {
                    onChanged(snapshot);
                }
                catch (Exception ex)
                {
                    Logging.ApplicationLog.WriteError(ex);
                }
            };
            Changed += handler;
            return new Subscription(() => Changed -= handler);
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private sealed class Snapshot(Dictionary<string, object> values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key)
            {
                if (!values.TryGetValue(key, out var value) || value == null)
                    return default;
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (value is string text && type == typeof(TimeSpan))
                    return (T)(object)TimeSpan.Parse(text);
                return (T)(value is string other && type != typeof(string) ? Convert.ChangeType(other, type) : value);
            }

            public string DataDir() => Get<string>(DataDirKey);
        }
    }
}
