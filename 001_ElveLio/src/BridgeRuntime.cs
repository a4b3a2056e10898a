using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx.Logging;

namespace ElveLio
{
    /// <summary>
    /// The bridge folder that the plug-in and the translator app share: UTF-8 files of one row a
    /// line and tab-separated fields, which a person can also write by hand. The game's thread
    /// reads the tables and queues lines; a timer off that thread reloads changed tables, flushes
    /// settled requests and appends the queued lines.
    /// </summary>
    internal sealed class BridgeRuntime : IDisposable
    {
        private const int LoopMilliseconds = 200;
        private const string RequestsFile = "requests.tsv";
        private const string HitsFile = "hits.tsv";
        private const string EventsFile = "events.tsv";
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private readonly string _folder;
        private readonly ManualLogSource _log;
        private readonly Table _translations;
        private readonly Table _templates;
        private readonly Table _ignored;
        /// <summary>
        /// Lines waiting for each appended file; they leave the queue only once written, so a
        /// failed write is tried again on the next tick.
        /// </summary>
        private readonly Dictionary<string, List<string>> _queued = new Dictionary<string, List<string>>
        {
            { RequestsFile, new List<string>() },
            { HitsFile, new List<string>() },
            { EventsFile, new List<string>() },
        };
        private readonly HashSet<string> _requested = new HashSet<string>(StringComparer.Ordinal);
        private readonly object _gate = new object();
        private readonly object _loopGate = new object();
        private readonly Timer _timer;
        private bool _disposed;
        private int _translationRevision;

        private BridgeRuntime(string folder, ManualLogSource log)
        {
            _folder = folder;
            _log = log;
            _translations = new Table(Path.Combine(folder, "translations.tsv"), 2);
            _templates = new Table(Path.Combine(folder, "templates.tsv"), 2);
            _ignored = new Table(Path.Combine(folder, "ignored.tsv"), 1);
            _translations.Reload();
            _templates.Reload();
            _ignored.Reload();

            Dictionary<string, string> settings = ReadRows(Path.Combine(folder, "settings.tsv"), 2);
            OverrideFont = settings.TryGetValue("OverrideFont", out string overrideFont)
                && bool.TryParse(overrideFont, out bool enabled) && enabled;
            FontFamily = settings.TryGetValue("FontFamily", out string family) ? family : "";
            FontPath = settings.TryGetValue("FontPath", out string path) ? path : "";
            FontCollectionIndex = ReadSetting(settings, "FontCollectionIndex");
            FontSpacing = ReadSetting(settings, "FontSpacing");
            _timer = new Timer(Loop);
        }

        public bool OverrideFont { get; }

        public string FontFamily { get; }

        public string FontPath { get; }

        public int FontCollectionIndex { get; }

        public int FontSpacing { get; }

        /// <summary>
        /// One higher each time the loop has reloaded a changed table.
        /// </summary>
        public int TranslationRevision => Volatile.Read(ref _translationRevision);

        /// <summary>
        /// The bridge folder is the folder of the plug-in's own DLL. Returns null, after a warning,
        /// when the bridge cannot start.
        /// </summary>
        public static BridgeRuntime Start(ManualLogSource log)
        {
            try
            {
                string folder = Path.GetDirectoryName(typeof(BridgeRuntime).Assembly.Location);
                var runtime = new BridgeRuntime(folder, log);
                TextTranslator.Install(runtime, log);
                runtime._timer.Change(LoopMilliseconds, Timeout.Infinite);
                log?.LogInfo("ElveLio bridge started: " + folder);
                return runtime;
            }
            catch (Exception exception)
            {
                log?.LogWarning("ElveLio bridge failed to start: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Stops the loop and writes out what is still queued.
        /// </summary>
        public void Dispose()
        {
            lock (_loopGate)
            {
                if (_disposed)
                    return;
                _disposed = true;
                _timer.Dispose();
                try
                {
                    WriteQueued();
                }
                catch (Exception exception)
                {
                    _log?.LogWarning("ElveLio bridge could not write its queue: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// The lowercase hex SHA-1 of the text's UTF-8 bytes.
        /// </summary>
        public string HashId(string text)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                var builder = new StringBuilder(40);
                foreach (byte value in sha1.ComputeHash(Utf8.GetBytes(text)))
                    builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }

        public bool TryGetTranslation(string id, out string translation)
        {
            return _translations.Rows.TryGetValue(id, out translation);
        }

        /// <summary>
        /// On a miss both outs are null, since TextTranslator takes a non-null key for a hit.
        /// </summary>
        public bool TryGetDynamicTranslation(string text, out string translation, out string key)
        {
            if (DynamicNumericTemplates.TryTranslate(text, _templates.Rows, out translation, out key))
                return true;
            translation = null;
            key = null;
            return false;
        }

        public bool IsIgnored(string id)
        {
            return _ignored.Rows.ContainsKey(id);
        }

        /// <summary>
        /// Each id is asked for at most once while the game runs, since callers repeat the request
        /// on every refresh; an id with a translation or on the ignored list never is.
        /// </summary>
        public void Request(string id, string text)
        {
            if (_translations.Rows.ContainsKey(id) || IsIgnored(id))
                return;
            lock (_gate)
                if (!_requested.Add(id))
                    return;
            Queue(RequestsFile, id, text);
        }

        public void RecordHit(string key, string translation)
        {
            Queue(HitsFile, key, translation);
        }

        public void RecordEvent(string kind, string message)
        {
            Queue(EventsFile, kind, message);
        }

        private void Queue(string file, string first, string second)
        {
            string line = Escape(first) + "\t" + Escape(second) + "\n";
            lock (_gate)
                _queued[file].Add(line);
        }

        /// <summary>
        /// One tick of the bridge loop; the timer is armed again only after the tick, so ticks never
        /// overlap.
        /// </summary>
        private void Loop(object state)
        {
            lock (_loopGate)
            {
                if (_disposed)
                    return;
                try
                {
                    foreach (Table table in new[] { _translations, _templates, _ignored })
                        if (table.Reload())
                            Interlocked.Increment(ref _translationRevision);
                    TextTranslator.FlushStableRequests(this);
                    WriteQueued();
                }
                catch (Exception exception)
                {
                    _log?.LogWarning("ElveLio bridge loop failed: " + exception.Message);
                }
                _timer.Change(LoopMilliseconds, Timeout.Infinite);
            }
        }

        private void WriteQueued()
        {
            foreach (KeyValuePair<string, List<string>> entry in _queued)
            {
                string[] lines;
                lock (_gate)
                    lines = entry.Value.ToArray();
                if (lines.Length == 0)
                    continue;
                File.AppendAllText(Path.Combine(_folder, entry.Key), string.Concat(lines), Utf8);
                lock (_gate)
                    entry.Value.RemoveRange(0, lines.Length);
            }
        }

        private static int ReadSetting(Dictionary<string, string> settings, string name)
        {
            return settings.TryGetValue(name, out string text)
                && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        /// <summary>
        /// Rows keyed by their first field, with the second as value; a row without the fields that
        /// it needs, or with one of them empty, is skipped. A missing file gives no rows.
        /// </summary>
        private static Dictionary<string, string> ReadRows(string path, int fields)
        {
            var rows = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(path))
                return rows;
            foreach (string line in File.ReadAllLines(path, Utf8))
            {
                string[] parts = line.Split('\t');
                if (parts.Length < fields || parts[0].Length == 0 || parts[fields - 1].Length == 0)
                    continue;
                rows[Unescape(parts[0])] = fields > 1 ? Unescape(parts[1]) : string.Empty;
            }
            return rows;
        }

        /// <summary>
        /// Game texts hold newlines and tabs, so inside a field "\\", "\t", "\n" and "\r" stand for
        /// a backslash, a tab, a newline and a carriage return.
        /// </summary>
        private static string Escape(string field)
        {
            return field.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        /// <summary>
        /// A backslash before any other character is kept as it stands.
        /// </summary>
        private static string Unescape(string field)
        {
            if (field.IndexOf('\\') < 0)
                return field;
            var builder = new StringBuilder(field.Length);
            for (int i = 0; i < field.Length; i++)
            {
                char next = i + 1 < field.Length ? field[i + 1] : '\0';
                if (field[i] == '\\' && (next == '\\' || next == 't' || next == 'n' || next == 'r'))
                {
                    builder.Append(next == 't' ? '\t' : next == 'n' ? '\n' : next == 'r' ? '\r' : '\\');
                    i++;
                    continue;
                }
                builder.Append(field[i]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// A table read from the bridge folder; a reload swaps in a whole new dictionary, so the
        /// game's thread always reads a complete one without a lock.
        /// </summary>
        private sealed class Table
        {
            private readonly string _path;
            private readonly int _fields;
            private DateTime _written = DateTime.MinValue;
            private volatile Dictionary<string, string> _rows = new Dictionary<string, string>(StringComparer.Ordinal);

            public Table(string path, int fields)
            {
                _path = path;
                _fields = fields;
            }

            public Dictionary<string, string> Rows => _rows;

            /// <summary>
            /// Reads the file again when its last write time changed; a missing file counts as
            /// empty. True when the table was read.
            /// </summary>
            public bool Reload()
            {
                DateTime written = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;
                if (written == _written)
                    return false;
                _rows = ReadRows(_path, _fields);
                _written = written;
                return true;
            }
        }
    }
}
