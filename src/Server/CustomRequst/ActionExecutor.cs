/*
 * Runs one configured action against cameras: an HTTP GET or POST to the camera using stored
 * credentials, or playback of an uploaded audio clip or synthesized speech through the camera's
 * audio output. ExecuteAsync synthesizes speech once, then calls TestOneAsync for each distinct
 * camera in turn. TestOneAsync checks the camera, its credentials and whether it is online, then
 * routes by action type. Audio playback starts a background task and reports success right away. A
 * static dictionary shared by every executor keeps at most one playback per camera, and a new
 * playback cancels the one already running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Media;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Audio;
using SmartSearch.Plugin.Common.Request;
using ActionType = SmartSearch.Plugin.Common.ActionType;

namespace SmartSearch.Plugin.Server.CustomRequst
{
    internal class ActionExecutor
    {
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(ActionExecutor));

        /// <summary>
        /// Keyed by camera id and shared across all instances. An entry is removed when a newer
        /// playback replaces it, or by the finishing task's continuation, but only if the entry is
        /// still that task's own context.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, AudioPlaybackContext> _activePlaybacks = new ConcurrentDictionary<Guid, AudioPlaybackContext>();

        /// <summary>
        /// Pairs a transmitter with the token source that stops it. The continuation compares
        /// contexts by reference to tell its own entry from a replacement.
        /// </summary>
        private sealed class AudioPlaybackContext
        {
            public AudioTransmitter Transmitter { get; set; }
            public CancellationTokenSource Cts { get; set; }
        }

        private readonly IEngine _engine;
        private readonly CameraAuthService _cameraAuth;
        private readonly AudioFileService _audioFile;
        private readonly RoleConfiguration _cfg;
        /// <summary>
        /// Serializes transmitter creation and Initialize, but only among calls on this instance,
        /// because the lock is not static.
        /// </summary>
        private readonly object _audioInitLock = new object();

        public ActionExecutor(IEngine engine, CameraAuthService cameraAuth,
            AudioFileService audioFile, RoleConfiguration cfg)
        {
            _engine = engine;
            _cameraAuth = cameraAuth;
            _audioFile = audioFile;
            _cfg = cfg;
        }

        public string CurrentVoiceName => _cfg?.VoiceName;

        /// <summary>
        /// Returns without doing anything when either argument is null. Per-camera results are
        /// discarded, and cameras run sequentially, not in parallel.
        /// </summary>
        public async Task ExecuteAsync(ActionDataInfo item, IEnumerable<Guid> camIds)
        {
            if (item == null || camIds == null) return;

            byte[] preSynth = null;
            // Speech is synthesized once and shared by all cameras. A blank body leaves preSynth
            // null, which PlayAudioAsync reports as AudioFileInvalid.
            if (item.actionType == ActionType.AudioSpeech && !string.IsNullOrWhiteSpace(item.body))
                preSynth = await TtsSynthesizer.SynthesizeAsync(item.body, _cfg?.VoiceName);

            foreach (var camId in camIds.Distinct())
                await TestOneAsync(item, camId, preSynth);
        }

        /// <summary>
        /// Checks run in a fixed order (action, camera, credentials, online) before dispatch. Any
        /// exception thrown here or by an awaited handler becomes ExecFail.
        /// </summary>
        public async Task<ActionTestResult> TestOneAsync(ActionDataInfo item, Guid camId, byte[] preSynthesizedWav)
        {
            try
            {
                if (item == null) return TestResult(camId, StatusValue.ActionEmpty);

                var state = _cameraAuth.GetState(camId);
                // Without an auth state, the camera is looked up directly through the engine, so
                // audio actions still work for cameras that have no stored credentials.
                var cam = state?.Cam ?? _engine.GetEntity(camId) as Camera;
                if (cam == null) return TestResult(camId, StatusValue.CameraNotFound);
                // Only the two audio types skip the credential check. An unknown action type
                // without credentials therefore reports NoAuth, not UnsupportedAction.
                bool needAuth = item.actionType != ActionType.AudioFile
                    && item.actionType != ActionType.AudioSpeech;
                if (needAuth && (string.IsNullOrWhiteSpace(state?.Username) || string.IsNullOrWhiteSpace(state?.Password)))
                    return TestResult(camId, StatusValue.NoAuth);
                if (!cam.IsOnline) return TestResult(camId, StatusValue.Offline);

                if (item.actionType == ActionType.HttpGet)
                    return await ExecuteHttpAsync(item, camId, state, "GET");
                if (item.actionType == ActionType.HttpPost)
                    return await ExecuteHttpAsync(item, camId, state, "POST");
                if (item.actionType == ActionType.AudioFile)
                    return await ExecuteAudioFileAsync(item, camId, state);
                if (item.actionType == ActionType.AudioSpeech)
                    return await PlayAudioAsync(camId, preSynthesizedWav, state);

                return TestResult(camId, StatusValue.UnsupportedAction);
            }
            catch (Exception e)
            {
                _logger.TraceError(e, $"TestOneAsync {camId} failed: {e.Message}");
                return TestResult(camId, StatusValue.ExecFail);
            }
        }

        private static ActionTestResult TestResult(Guid camId, string status) => new ActionTestResult { guid = camId, status = status };

        /// <summary>
        /// The state is non-null here, because TestOneAsync only reaches HTTP types after finding a
        /// non-blank Username and Password on it.
        /// </summary>
        private static async Task<ActionTestResult> ExecuteHttpAsync(ActionDataInfo item, Guid camId, CameraState state, string method)
        {
            var result = await Common.Web.ExecWebCall(new Common.WebCall
            {
                Address = state.NetAddr,
                Username = state.Username,
                Password = state.Password,
                Method = method,
                Url = item.url,
                Body = item.body,
                Expected = item.expected,
                Timeout = Common.Web.ApiTimeout
            });

            if (result == null) return TestResult(camId, StatusValue.HttpFailed);
            // The call returns either the reply text or one of these status strings. Null and the
            // two recognised markers are mapped before the reply is inspected.
            if (result == StatusValue.AuthFailed) return TestResult(camId, StatusValue.AuthFailed);
            if (result == StatusValue.Unreachable) return TestResult(camId, StatusValue.Offline);
            // Body-keyword mismatch: the device was reached, only Expected didn't match the reply.
            if (!string.IsNullOrWhiteSpace(item.expected) && !result.Contains(item.expected))
                return TestResult(camId, StatusValue.ExpectedMismatch);
            return TestResult(camId, StatusValue.ExecSuccess);
        }

        /// <summary>
        /// For audio-file actions, the url field carries the clip's guid. The clip is read from the
        /// service cache only.
        /// </summary>
        private Task<ActionTestResult> ExecuteAudioFileAsync(ActionDataInfo item, Guid camId, CameraState state)
        {
            if (!Guid.TryParse(item.url, out var audioGuid))
                return Task.FromResult(TestResult(camId, StatusValue.AudioFileInvalid));

            var file = _audioFile.Get(audioGuid);
            if (file?.data == null || file.data.Length == 0)
                return Task.FromResult(TestResult(camId, StatusValue.AudioFileNotFound));

            return PlayAudioAsync(camId, file.data, state);
        }

        /// <summary>
        /// Success only means the transmitter initialized and playback was queued. Conversion or
        /// streaming failures later are only logged.
        /// </summary>
        private Task<ActionTestResult> PlayAudioAsync(Guid camId, byte[] wavData, CameraState state)
        {
            // Data no longer than a 44-byte WAV header carries no samples.
            if (wavData == null || wavData.Length <= 44)
                return Task.FromResult(TestResult(camId, StatusValue.AudioFileInvalid));

            AudioTransmitter audioTransmitter = null;
            CancellationTokenSource cts = null;
            try
            {
                // Removing and cancelling the old entry first means the replacement below never
                // stays next to a live older playback for this camera.
                CancelExistingPlayback(camId);

                lock (_audioInitLock)
                {
                    audioTransmitter = new AudioTransmitter();
                    audioTransmitter.Initialize(_engine, camId);
                }

                cts = new CancellationTokenSource();
                audioTransmitter.UnhandledException += (s, e) =>
                {
                    var ex = e.ExceptionObject as Exception;
                    _logger.TraceError(ex, $"AudioTransmitter UnhandledException for camera {camId}: {ex?.Message}");
                    // Cancel this playback's CTS so RunAudioPlaybackAsync exits cleanly.
                    // Do NOT call CancelExistingPlayback here — the dict still holds THIS
                    // (about-to-be-faulted) transmitter at event-fire time, so cancelling
                    // would target our own context. A subsequent PlayAudioAsync will handle
                    // dict-level replacement via CancelExistingPlayback at its start.
                    try { cts.Cancel(); } catch (ObjectDisposedException) { }
                };

                var context = new AudioPlaybackContext { Transmitter = audioTransmitter, Cts = cts };
                // Registered before the task starts, so a following call for this camera can
                // cancel it.
                _activePlaybacks[camId] = context;

                var localTransmitter = audioTransmitter;
                var localWav = wavData;
                var localState = state;
                var localCts = cts;
                var localCtx = context;
                var ct = localCts.Token;
                // Fire-and-forget. The continuation runs whether playback finished, was cancelled
                // or faulted.
                Task.Run(async () => await RunAudioPlaybackAsync(camId, localTransmitter, localWav, localState, ct))
                    .ContinueWith((t) =>
                    {
                        // A newer playback may already have replaced this entry; removing only our
                        // own context leaves that one registered.
                        if (_activePlaybacks.TryGetValue(camId, out var current) && ReferenceEquals(current, localCtx))
                            _activePlaybacks.TryRemove(camId, out _);
                        try { localCts.Dispose(); } catch (ObjectDisposedException) { }
                    }, TaskScheduler.Default);

                return Task.FromResult(TestResult(camId, StatusValue.ExecSuccess));
            }
            catch (NoAudioOnCameraException e)
            {
                GlobalLogger.Info(_logger, $"Audio init failed for camera {camId}: {e.Message}");
                // Playback never started, so whatever was created is disposed here instead of in
                // RunAudioPlaybackAsync.
                cts?.Dispose();
                audioTransmitter?.Dispose();
                return Task.FromResult(TestResult(camId, StatusValue.AudioOutNotSupported));
            }
            catch (Exception e)
            {
                _logger.TraceError(e, $"Audio init failed for camera {camId}: {e.Message}");
                cts?.Dispose();
                audioTransmitter?.Dispose();
                return Task.FromResult(TestResult(camId, StatusValue.AudioInitFailed));
            }
        }

        /// <summary>
        /// Only cancels. The transmitter is disposed by the running task's finally block once it
        /// observes the token.
        /// </summary>
        private static void CancelExistingPlayback(Guid camId)
        {
            if (_activePlaybacks.TryRemove(camId, out var existing))
            {
                try { existing.Cts?.Cancel(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Prefers the first online audio input among the unit's children, then any audio input. It
        /// falls back to 8000 when the unit is null, has no audio inputs, or has an unlisted rate.
        /// </summary>
        private int GetPlaybackSampleRate(VideoUnit unit)
        {
            var audioInputs = unit?.HierarchicalChildren
                .Select(id => _engine.GetEntity(id))
                .OfType<AudioInputDevice>();

            var firstAudio = audioInputs?.FirstOrDefault(x => x.IsOnline) ?? audioInputs?.FirstOrDefault();
            if (firstAudio == null) return 8000;

            switch (firstAudio.SamplingRate)
            {
                case Genetec.Sdk.Enumerations.AudioSamplingRate.Hertz8000: return 8000;
                case Genetec.Sdk.Enumerations.AudioSamplingRate.Hertz11025: return 11025;
                case Genetec.Sdk.Enumerations.AudioSamplingRate.Hertz16000: return 16000;
                case Genetec.Sdk.Enumerations.AudioSamplingRate.Hertz22050: return 22050;
                case Genetec.Sdk.Enumerations.AudioSamplingRate.Hertz24000: return 24000;
                case Genetec.Sdk.Enumerations.AudioSamplingRate.Hertz32000: return 32000;
                case Genetec.Sdk.Enumerations.AudioSamplingRate.Hertz44100: return 44100;
                case Genetec.Sdk.Enumerations.AudioSamplingRate.Hertz48000: return 48000;
                default: return 8000;
            }
        }

        /// <summary>
        /// Converts, starts transmitting, queues the audio in paced chunks, then stops. The finally
        /// block disposes the transmitter on every path.
        /// </summary>
        private async Task RunAudioPlaybackAsync(Guid camId, AudioTransmitter audioTransmitter, byte[] wavData, CameraState state, CancellationToken ct)
        {
            try
            {
                // Always convert + slice at 8 kHz.
                const int targetSampleRate = 8000;

                var audioData = Pcm.ConvertToTransmitterPcm(wavData, targetSampleRate);
                if (audioData == null || audioData.Length == 0)
                {
                    GlobalLogger.Info(_logger, $"Audio playback skipped for camera {camId}: empty or invalid wav");
                    return;
                }

                GlobalLogger.Info(_logger, $"StartTransmitting for camera {camId}: targetSampleRate={targetSampleRate} wav:{wavData.Length}->{audioData.Length}");
                await audioTransmitter.StartTransmitting();

                int payloadSize = audioTransmitter.IdealPayloadSize;
                if (payloadSize <= 0)
                {
                    // 8000 × 2 / 16 = 1000 bytes, one sixteenth of a second at 16000 bytes per
                    // second.
                    payloadSize = targetSampleRate * 2 / 16; // 16 fps fallback
                    GlobalLogger.Info(_logger, $"IdealPayloadSize was {audioTransmitter.IdealPayloadSize}, using fallback {payloadSize}");
                }

                // Treats the converted data as 2 bytes per sample: 8000 × 2 = 16000 bytes per
                // second.
                int targetByteRate = targetSampleRate * 2;

                int offset = 0;
                while (offset < audioData.Length)
                {
                    // Checked before each chunk. Task.Delay below also observes the token, so
                    // cancellation between chunks ends the loop promptly.
                    ct.ThrowIfCancellationRequested();

                    int toSend = Math.Min(payloadSize, audioData.Length - offset);
                    audioTransmitter.QueueBuffer(audioData, offset, toSend);
                    offset += toSend;

                    // Example: a 1000-byte chunk gives 1000 × 960 / 16000 = 60 ms. Chunks under 17
                    // bytes round down to 0, so no delay follows them.
                    int sendTime = (int)((long)toSend * 960 / targetByteRate);
                    if (sendTime > 0)
                        await Task.Delay(sendTime, ct);
                }

                audioTransmitter.StopTransmitting();
                GlobalLogger.Info(_logger, $"StopTransmitting for camera {camId}");
            }
            catch (OperationCanceledException)
            {
                // Errors from stopping are swallowed so the cancellation path always reaches the
                // log and Dispose.
                try { audioTransmitter.StopTransmitting(); } catch { }
                GlobalLogger.Info(_logger, $"Audio playback cancelled for camera {camId}");
            }
            catch (Exception e)
            {
                // Other failures are only logged. StopTransmitting is not attempted on this path.
                _logger.TraceError(e, $"Audio playback failed for camera {camId}: {e.Message}");
            }
            finally
            {
                audioTransmitter.Dispose();
            }
        }
    }
}
