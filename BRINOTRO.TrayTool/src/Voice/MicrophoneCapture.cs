/*
 * Captures microphone audio through NAudio and delivers it as mono float samples at the requested
 * rate. Start picks a WASAPI endpoint by a case-insensitive match on part of the device name, or
 * else the default communications endpoint. If WASAPI fails, it falls back to the WinMM
 * WaveInEvent device. Each buffer goes through OnDataAvailable, which decodes 16-bit or 32-bit
 * float data using the device's reported format, averages the channels, and raises OnAudioFrame.
 * Start and Stop are serialized by _stateLock, and CaptureUntilStoppedAsync wraps that pair to
 * collect every frame until its token is cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 麦克风捕获模块：使用 NAudio WasapiCapture 获取系统默认麦克风音频。
/// 输出格式：Mono Float32 16kHz（32位浮点 / 单声道 / 16 kHz 采样率），与 sherpa-onnx 直接兼容，无需二次转换。
/// 优先使用 WasapiCapture（低延迟，Windows 原生支持）；不可用时降级到 WaveInEvent（兼容旧系统）。
/// </summary>
public sealed class MicrophoneCapture : IDisposable
{
    // ------------------------------------------------------------------ 字段

    private readonly int _targetSampleRate;
    /// <summary>
    /// Matched as a substring of the device name, ignoring case; an empty name means the system
    /// default.
    /// </summary>
    private readonly string _preferredDeviceName;
    /// <summary>
    /// Volatile because IsCapturing reads it without taking _stateLock.
    /// </summary>
    private volatile bool _isCapturing;
    private bool _disposed;
    private IWaveIn? _captureDevice;
    private long _totalFrames;     // 累计收到的音频帧数（每次 DataAvailable 计一帧）
    private long _totalSamples;    // 用于诊断日志，不影响逻辑
    /// <summary>
    /// Serializes Start and Stop; Dispose goes through Stop, so it is covered as well.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// In milliseconds; it sets the 10-second interval for the running statistics log.
    /// </summary>
    private long _lastStatLogTick = Environment.TickCount64;

    // ------------------------------------------------------------------ 事件

    /// <summary>
    /// 每次收到音频数据时触发，传出 Float32 单声道音频。
    /// 重采样已在内部完成，输出即目标采样率。
    /// </summary>
    public event Action<float[]>? OnAudioFrame;

    /// <summary>采集发生致命错误时触发。</summary>
    public event Action<Exception>? OnError;

    // ------------------------------------------------------------------ 构造

    /// <param name="targetSampleRate">目标输出采样率（默认 16000 Hz）。</param>
    /// <param name="preferredDeviceName">优先使用的设备名称（空字符串 = 系统默认）。</param>
    public MicrophoneCapture(int targetSampleRate = 16_000, string preferredDeviceName = "")
    {
        // No device is opened here; the device is chosen and opened in Start.
        _targetSampleRate = targetSampleRate;
        _preferredDeviceName = preferredDeviceName;
    }

    // ------------------------------------------------------------------ 属性

    public bool IsCapturing => _isCapturing;

    /// <summary>当前活跃设备名称。</summary>
    public string ActiveDeviceName { get; private set; } = string.Empty;

    // ------------------------------------------------------------------ 公开方法

    /// <summary>枚举设备列表，返回可用输入设备。</summary>
    public static List<MicrophoneDevice> EnumerateDevices()
    {
        var list = new List<MicrophoneDevice>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            MMDevice? defaultDevice = null;
            try
            {
                // If this lookup fails, enumeration still runs, but no entry is marked default.
                defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            }
            catch
            {
                // 无默认设备时仍继续枚举
            }
            // Only active capture endpoints are listed, so disabled or unplugged microphones do
            // not appear.
            foreach (var dev in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                list.Add(new MicrophoneDevice
                {
                    Id = dev.ID,
                    Name = dev.FriendlyName,
                    IsDefault = defaultDevice != null && dev.ID == defaultDevice.ID,
                });
            }
        }
        catch (Exception)
        {
            // 降级：返回一个伪设备代表系统默认
            list.Add(new MicrophoneDevice { Id = "default", Name = "系统默认麦克风", IsDefault = true });
        }
        // If enumeration throws partway through, entries added before the failure stay and the
        // placeholder entry is appended after them.
        return list;
    }

    /// <summary>开始采集。</summary>
    public void Start()
    {
        lock (_stateLock)
        {
            // Calling Start while already capturing or after Dispose does nothing.
            if (_isCapturing || _disposed) return;

            try
            {
                _captureDevice = CreateCaptureDevice();
                // Handlers are attached before StartRecording so the first buffer is not missed.
                _captureDevice.DataAvailable += OnDataAvailable;
                _captureDevice.RecordingStopped += OnRecordingStopped;

                _captureDevice.StartRecording();

                ActiveDeviceName = GetDeviceFriendlyName(_captureDevice);
                // The flag and counters are set only after StartRecording succeeds, so a failed
                // start leaves IsCapturing false.
                _isCapturing = true;
                _totalFrames  = 0;
                _totalSamples = 0;
                _lastStatLogTick = Environment.TickCount64;

                Logger.Info($"[MicCapture] 开始录音：{ActiveDeviceName}（{_targetSampleRate}Hz Mono Float32）", "Start");
            }
            catch (Exception ex)
            {
                // Any partly built device is released. OnError is raised while the lock is still
                // held, so its handlers run inside Start.
                _captureDevice?.Dispose();
                _captureDevice = null;
                _isCapturing = false;
                Logger.Warning($"[MicCapture] 启动失败（{ex.GetType().Name}）：{ex.Message}", "Start");
                OnError?.Invoke(ex);
            }
        }
    }

    /// <summary>停止采集。</summary>
    public void Stop()
    {
        lock (_stateLock)
        {
            // A Stop without a successful Start does nothing, and no summary is logged.
            if (!_isCapturing) return;

            try
            {
                // Exceptions from stopping or disposing are swallowed, so the finally block always
                // resets the flag and the device name.
                _captureDevice?.StopRecording();
                _captureDevice?.Dispose();
                _captureDevice = null;
            }
            catch { }
            finally
            {
                // ── 诊断日志：总结本次 session 采集情况
                var totalMs = _totalSamples * 1_000.0 / Math.Max(1, _targetSampleRate);
                // For example, 48,000 samples at 16,000 Hz are reported as 3000 ms.
                Logger.Info($"[MicCapture] 停止录音：共采集 {_totalFrames} 帧 / {_totalSamples} 样本 / {totalMs:F0}ms", "Stop");

                _isCapturing = false;
                ActiveDeviceName = string.Empty;
            }
        }
    }

    /// <summary>
    /// 异步采集，直到 ct 取消或超时，返回累积的 Float32 PCM 数组。
    /// 适用于同步 UI 场景（超时录音、Demo）。
    /// </summary>
    public async Task<float[]> CaptureUntilStoppedAsync(CancellationToken ct)
    {
        // A concurrent queue and Interlocked counter are used because frames arrive from the
        // capture callback while this method is awaiting.
        var frames = new ConcurrentQueue<float[]>();
        int total = 0;

        void OnFrame(float[] frame)
        {
            frames.Enqueue(frame);
            Interlocked.Add(ref total, frame.Length);
        }

        // Subscribed before Start so that no frame slips between the two calls.
        OnAudioFrame += OnFrame;
        Start();

        try
        {
            // Returns only when ct is cancelled; if Start failed, it still waits and then yields
            // an empty array.
            await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Stop runs before unsubscribing so that frames raised during shutdown are still
            // collected.
            Stop();
            OnAudioFrame -= OnFrame;
        }

        // 合并所有帧
        var result = new float[total];
        int offset = 0;
        while (frames.TryDequeue(out var f))
        {
            Array.Copy(f, 0, result, offset, f.Length);
            offset += f.Length;
        }
        return result;
    }

    // ------------------------------------------------------------------ 私有方法

    /// <summary>
    /// 创建 IWaveIn 设备：优先 WASAPI（低延迟）；不可用时降级为 WaveInEvent。
    /// 按优先设备名称匹配 MMDevice；未指定或未匹配时使用系统默认通信设备。
    /// </summary>
    private IWaveIn CreateCaptureDevice()
    {
        // ── 1. 优先 WASAPI
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            MMDevice? device = null;

            // 按名称匹配（忽略大小写部分匹配）
            if (!string.IsNullOrEmpty(_preferredDeviceName))
            {
                // The first matching device in enumeration order wins.
                foreach (var dev in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                {
                    if (dev.FriendlyName.Contains(_preferredDeviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        device = dev;
                        break;
                    }
                }
            }

            // 降级到默认通信设备（Role.Communications 更适合语音采集）
            device ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);

            // Polling mode with a 100 ms buffer.
            var wasapi = new WasapiCapture(device, useEventSync: false, audioBufferMillisecondsLength: 100);
            // Requests 16-bit mono at the target rate. OnDataAvailable still reads the device's
            // actual WaveFormat rather than assuming this one.
            wasapi.WaveFormat = new WaveFormat(_targetSampleRate, 16, 1);
            return wasapi;
        }
        catch (Exception)
        {
            // WASAPI 不可用（驱动不兼容 / 企业策略禁用）→ 降级
        }

        // ── 2. 降级到 WaveInEvent（WinMM，仍支持 16kHz）
        // 查找匹配名称的设备编号
        int deviceNumber = WaveInEvent.DeviceCount > 0 ? 0 : -1;
        if (!string.IsNullOrEmpty(_preferredDeviceName))
        {
            // Same substring rule as the WASAPI match, applied to the WinMM product name.
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                var cap = WaveInEvent.GetCapabilities(i);
                if (cap.ProductName.Contains(_preferredDeviceName, StringComparison.OrdinalIgnoreCase))
                {
                    deviceNumber = i;
                    break;
                }
            }
        }

        return new WaveInEvent
        {
            DeviceNumber        = Math.Max(0, deviceNumber),
            WaveFormat          = new WaveFormat(_targetSampleRate, 16, 1),
            BufferMilliseconds  = 100,
        };
    }

    /// <summary>
    /// Used only for logging and for ActiveDeviceName; each branch falls back to fixed text if the
    /// lookup throws.
    /// </summary>
    private static string GetDeviceFriendlyName(IWaveIn device)
    {
        if (device is WasapiCapture wasapi)
        {
            // WasapiCapture 没有公开 FriendlyName，通过反射获取 AudioClient
            try
            {
                // Looks up a property named AudioClient by reflection and returns the text form of
                // its value.
                var clientProp = wasapi.GetType().GetProperty("AudioClient");
                var client = clientProp?.GetValue(wasapi);
                return client?.ToString() ?? "WASAPI 设备";
            }
            catch { return "WASAPI 设备"; }
        }
        if (device is WaveInEvent wie)
        {
            try
            {
                var caps = WaveInEvent.GetCapabilities(wie.DeviceNumber);
                return caps.ProductName;
            }
            catch { return "WaveIn 设备"; }
        }
        return "麦克风";
    }

    /// <summary>
    /// 核心数据处理：16-bit PCM → Float32 单声道 [-1, 1]。
    /// NAudio 已经完成重采样（WaveFormat 指定 16kHz），此处只做格式转换。
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Empty buffers and callbacks that arrive after Dispose are dropped.
        if (e.BytesRecorded == 0 || _disposed) return;

        try
        {
            // ─ 引擎实际采集格式：WasapiCapture 以目标格式请求，99% 情况下会满足
            //   我们要求的 16kHz / Mono / 16-bit。万一设备拒绝降级格式，
            //   回退到 device MixFormat 时可能变成 48kHz stereo Float32 —— 此时
            //   必须按实际 bytes-per-sample 解码，而不是盲信目标格式。
            var fmt = _captureDevice?.WaveFormat;
            int actualChannels = fmt?.Channels ?? 1;
            int actualBitsPerSample = fmt?.BitsPerSample ?? 16;
            // 16 bits gives 2 bytes and 32 bits gives 4. Any depth other than 16 is decoded by the
            // float branch below.
            int actualBytesPerSample = actualBitsPerSample / 8;   // 16bit=2, 32bit=4
            int actualBytesPerFrame = actualBytesPerSample * actualChannels;

            // A trailing partial frame is ignored; for example, 3201 bytes of 16-bit mono become
            // 1600 samples.
            int frameCount = e.BytesRecorded / actualBytesPerFrame;
            var samples = new float[frameCount];

            for (int i = 0; i < frameCount; i++)
            {
                int baseOffset = i * actualBytesPerFrame;
                float sampleValue;

                if (actualBitsPerSample == 16)
                {
                    // 16-bit PCM 有符号
                    short s = (short)(e.Buffer[baseOffset] | (e.Buffer[baseOffset + 1] << 8));
                    if (actualChannels > 1)
                    {
                        // The sum is kept in a long because the channels can exceed the short
                        // range: 30000 + 30000 = 60000, and averaging brings it back to 30000.
                        long sum = s;
                        for (int ch = 1; ch < actualChannels; ch++)
                        {
                            int o = baseOffset + ch * actualBytesPerSample;
                            sum += (short)(e.Buffer[o] | (e.Buffer[o + 1] << 8));
                        }
                        s = (short)(sum / actualChannels);
                    }
                    // Dividing by 32768 maps −32768 to −1.0 and 32767 to about 0.99997.
                    sampleValue = s / 32768f;
                }
                else
                {
                    // 32-bit Float（WASAPI 回退格式）：逐字节读出 float
                    float f32 = BitConverter.ToSingle(e.Buffer, baseOffset);
                    if (actualChannels > 1)
                    {
                        float sum = f32;
                        for (int ch = 1; ch < actualChannels; ch++)
                        {
                            sum += BitConverter.ToSingle(e.Buffer, baseOffset + ch * actualBytesPerSample);
                        }
                        // The channels are averaged into mono with no clamping, so the values stay
                        // within the device's float range.
                        f32 = sum / actualChannels;
                    }
                    sampleValue = f32;
                }

                samples[i] = sampleValue;
            }

            // ── 诊断日志：统计 + 定期汇报 ──────────────────────────────
            Interlocked.Increment(ref _totalFrames);
            Interlocked.Add(ref _totalSamples, samples.Length);
            var nowTick = Environment.TickCount64;
            // Checked on every buffer, so the log appears at the first buffer 10 seconds or more
            // after the last one.
            if (nowTick - _lastStatLogTick >= 10_000)   // 10 秒报一次
            {
                _lastStatLogTick = nowTick;
                var totalMs = _totalSamples * 1_000.0 / Math.Max(1, _targetSampleRate);
                float rmsSample = 0f;
                foreach (var s in samples) rmsSample += s * s;
                float rmsOne = MathF.Sqrt(rmsSample / samples.Length);
                Logger.Debug($"[MicCapture] 运行中：已录 {_totalFrames} 帧 / {totalMs:F0}ms  当前帧RMS={rmsOne:F4}（阈值参考×10={rmsOne * 10:F2}）", "OnDataAvailable");
            }

            // Subscribers run inside this try block, so an exception in a handler is logged here
            // and does not reach NAudio.
            OnAudioFrame?.Invoke(samples);
        }
        catch (Exception ex)
        {
            Logger.Warning($"[MicCapture] 数据处理异常（{ex.GetType().Name}）：{ex.Message}", "OnDataAvailable");
        }
    }

    /// <summary>
    /// A normal stop raises nothing; only a stop that carries an exception is passed to OnError.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception != null)
        {
            Logger.Warning($"[MicCapture] 录音意外停止（{e.Exception.GetType().Name}）：{e.Exception.Message}", "OnRecordingStopped");
            OnError?.Invoke(e.Exception);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before Stop so that buffers arriving during shutdown are dropped, and any later
        // Start returns at once.
        _disposed = true;
        Stop();
    }
}
