/*
 * Keeps audio clips in an in-memory cache backed by a database access object. Load reads stored
 * rows, then adds the three built-in WAV resources that are missing, saving each to the database.
 * Upload and Delete call Load first, refuse to change built-in entries, and write to both the
 * database and the cache. Get and GetList read the cache only. Clear empties the cache so the next
 * Load reads everything again.
 */
using Genetec.Sdk.Diagnostics.Logging.Core;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Audio;
using SmartSearch.Plugin.Common.Request;
using SmartSearch.Plugin.Server.Database;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace SmartSearch.Plugin.Server.CustomRequst
{
    internal class AudioFileService
    {
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(AudioFileService));

        // Built-in audio files, read from the plugin's resources.
        private static readonly (Guid guid, string name)[] s_builtinFiles =
        {
            (new Guid("D0D72034-BB85-4AF7-BA77-EA2D5E683A6F"), "Alarm1"),
            (new Guid("3951BD13-1D02-4A43-9079-E33D57347EC4"), "Alarm2"),
            (new Guid("FD7B7CC3-263B-4D07-B6BB-89B7BF3890B4"), "Alarm3"),
        };

        private readonly AudioFileDao _dao;
        private ConcurrentDictionary<Guid, AudioFileInfo> _cache = new ConcurrentDictionary<Guid, AudioFileInfo>();
        /// <summary>
        /// Reset by Clear so that the next Load repopulates the cache.
        /// </summary>
        private bool _loaded;
        private readonly object _loadLock = new object();

        public AudioFileService(AudioFileDao dao)
        {
            _dao = dao;
        }

        /// <summary>
        /// Runs once until Clear, and a call made while loading waits for it; stored rows load
        /// first so a built-in already in the database is kept, not rebuilt.
        /// </summary>
        public void Load()
        {
            lock (_loadLock)
            {
                if (_loaded) return;
                foreach (var item in _dao.LoadAll())
                    _cache[item.guid] = item;
                LoadBuiltinFiles();
                _loaded = true;
            }
            // Reached only when this call actually loaded, because the early return skips the log.
            GlobalLogger.Info(_logger, $"Loaded {_cache.Count} audio files");
        }

        private void LoadBuiltinFiles()
        {
            foreach (var (g, name) in s_builtinFiles)
            {
                // Entries already loaded from the database are kept as they are.
                if (_cache.ContainsKey(g)) continue;
                try
                {
                    var vData = ReadResourceBytes($"Audio/{name}.wav");
                    if (vData == null || vData.Length == 0)
                    {
                        GlobalLogger.Info(_logger, $"Built-in audio {name} not found, skip");
                        continue;
                    }
                    // Fills the clip metadata from the header. If parsing throws, the catch below
                    // logs the error and skips that clip.
                    Pcm.ParseWavHeader(vData,
                        out int vRate, out int vChannels, out int vBits, out int vDuration);
                    var info = new AudioFileInfo
                    {
                        guid = g,
                        ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        name = name,
                        rate = vRate,
                        channels = vChannels,
                        bits = vBits,
                        duration = vDuration,
                        data = vData,
                        buildin = BuiltinKind.Builtin
                    };
                    // Saved before it is cached, so a later Load finds it in the database and does
                    // not rebuild it.
                    _dao.Save(info);
                    _cache[info.guid] = info;
                }
                catch (Exception e)
                {
                    _logger.TraceError(e, $"Failed to load built-in audio {name}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Reads a WPF application resource into memory. Returns null when the resource stream is
        /// missing.
        /// </summary>
        private static byte[] ReadResourceBytes(string relativePath)
        {
            var resource = System.Windows.Application.GetResourceStream(
                new Uri(Global.GetResourcePath(relativePath), UriKind.Absolute));
            if (resource?.Stream == null) return null;
            using (resource.Stream)
            using (var ms = new System.IO.MemoryStream())
            {
                resource.Stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Leaves the database untouched.
        /// </summary>
        public void Clear()
        {
            _cache.Clear();
            _loaded = false;
        }

        /// <summary>
        /// Serializes whatever is cached now. If Load has not run, the list is empty.
        /// </summary>
        public byte[] GetList()
        {
            var request = new GetAudioFile { list = _cache.Values.ToList() };
            return request.Serialize();
        }

        /// <summary>
        /// Returns null for an unknown guid, and does not trigger Load.
        /// </summary>
        public AudioFileInfo Get(Guid guid)
        {
            _cache.TryGetValue(guid, out var value);
            return value;
        }

        /// <summary>
        /// Malformed input or a null list does nothing. Uploads with an existing non-built-in guid
        /// overwrite that entry in both the database and the cache.
        /// </summary>
        public void Upload(byte[] data)
        {
            var request = JsonMessage<UploadAudioFile>.Deserialize(data);
            if (request?.list == null) return;

            Load();
            foreach (var item in request.list)
            {
                if (_cache.TryGetValue(item.guid, out var existed) && existed.buildin == BuiltinKind.Builtin)
                {
                    GlobalLogger.Info(_logger, $"Skip upload built-in audio {item.guid}");
                    continue;
                }
                GlobalLogger.Info(_logger, "Add audio " + item.name);
                _dao.Save(item);
                _cache[item.guid] = item;
            }
        }

        public void Delete(byte[] data)
        {
            var request = JsonMessage<DelAudioFile>.Deserialize(data);
            if (string.IsNullOrEmpty(request?.ids)) return;

            Load();
            // Example: "a;  b ;x" yields the trimmed ids a and b, and x is skipped because it
            // fails to parse.
            var parts = request.ids.Split(';');
            foreach (var id in parts)
            {
                if (!Guid.TryParse(id.Trim(), out var guid))
                    continue;
                if (_cache.TryGetValue(guid, out var existed) && existed.buildin == BuiltinKind.Builtin)
                {
                    GlobalLogger.Info(_logger, $"Skip delete built-in audio {guid}");
                    continue;
                }
                // An id that is not cached still reaches DeleteOne; the log then shows no name.
                GlobalLogger.Info(_logger, "Delete audio " + existed?.name);
                _dao.DeleteOne(guid);
                _cache.TryRemove(guid, out _);
            }
        }
    }
}
