using System.Runtime.InteropServices;
using SyriNia.Host.Capture;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using SharpGen.Runtime;
using ResultCode = Vortice.MediaFoundation.ResultCode;

using static Vortice.MediaFoundation.MediaFactory;

namespace SyriNia.Host.Encoding;

/// <summary>
/// Encoder H.264 sobre un MFT. Con un encoder de hardware trabaja en modo
/// asíncrono, como exige Media Foundation: las entradas y las salidas se
/// sincronizan por eventos, y un hilo aparte bombea la cola de eventos. Un
/// encoder de software trabaja de forma síncrona.
///
/// En modo asíncrono, ProcessInput solo se llama tras un Need Input.
/// </summary>
internal sealed class H264Encoder : IDisposable
{
    // Valores de MF_MT_MPEG2_PROFILE y MF_MT_YUV_MATRIX.
    private const uint H264ProfileBaseline = 66;
    private const uint TransferMatrixBt709 = 1;

    private readonly IMFTransform _mft;
    private readonly IMFDXGIDeviceManager _deviceManager;
    private readonly CodecApi? _codecApi;
    private readonly IMFMediaEventGenerator? _events;
    private readonly Thread? _eventThread;
    /// <summary>
    /// Starts at zero; each Need Input adds one permit, so ProcessInput never runs ahead of the
    /// MFT.
    /// </summary>
    private readonly SemaphoreSlim _inputSlots = new(0);
    private readonly bool _mftProvidesSamples;
    private readonly int _outputBufferSize;
    private readonly long _frameDuration;
    private byte[] _sequenceHeader = [];
    private Exception? _failure;
    private volatile bool _disposed;

    public string Name { get; }
    public bool IsHardware { get; }

    public event Action<EncodedFrame>? FrameEncoded;

    /// <summary>
    /// Crea el encoder priorizando el de hardware cuando el modo lo permite.
    /// En modo Compatibilidad (<paramref name="allowHardware"/> a false) solo se
    /// consideran los encoders de software.
    /// </summary>
    public static H264Encoder Create(Gpu gpu, uint width, uint height, uint fps, uint bitrate, bool allowHardware)
    {
        var failures = new List<string>();

        // Hardware is tried first, then software. The first encoder whose constructor succeeds
        // wins, and each failure is recorded for the final message.
        foreach (var hardware in allowHardware ? new[] { true, false } : new[] { false })
        {
            var flags = (hardware ? EnumFlag.Hardware : EnumFlag.SyncronousMft)
                        | EnumFlag.SortAndFilter;

            using var activates = MFTEnumEx(
                TransformCategoryGuids.VideoEncoder,
                (uint)flags,
                new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.NV12 },
                new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 });

            foreach (var activate in activates)
            {
                var name = TryGetName(activate);
                try
                {
                    var mft = activate.ActivateObject<IMFTransform>();
                    return new H264Encoder(mft, name, hardware, gpu, width, height, fps, bitrate);
                }
                catch (Exception e)
                {
                    failures.Add($"{name}: {e.Message}");
                }
            }
        }

        throw new InvalidOperationException(
            "No hay ningún encoder H.264 disponible.\n" + string.Join("\n", failures));
    }

    private H264Encoder(IMFTransform mft, string name, bool hardware, Gpu gpu, uint width, uint height, uint fps, uint bitrate)
    {
        _mft = mft;
        Name = name;
        IsHardware = hardware;
        // Sample duration in 100 ns units, e.g. 30 fps gives 333,333.
        _frameDuration = 10_000_000 / fps;

        _deviceManager = MFCreateDXGIDeviceManager();

        try
        {
            var attributes = _mft.Attributes;

            if (hardware)
            {
                // Imprescindible para cualquier MFT asíncrono, también el de hardware.
                attributes.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u)
                          .CheckError();
            }

            // No CheckError here: an encoder that ignores low latency is still used.
            attributes.Set(SinkWriterAttributeKeys.LowLatency, 1u);

            _deviceManager.ResetDevice(gpu.Device).CheckError();

            // A software MFT only gets the device manager if it declares itself D3D11-aware.
            if (hardware || MFGetAttributeUInt32(attributes, TransformAttributeKeys.D3D11Aware, 0) != 0)
            {
                _mft.ProcessMessage(TMessageType.SetD3DManager, (nuint)_deviceManager.NativePointer);
            }

            _codecApi = CodecApi.TryCreate(_mft.NativePointer);
            if (_codecApi is not null)
            {
                _codecApi.TrySet(CodecApi.LowLatencyMode, true);
                // TrySet ignores properties the encoder does not support.
                _codecApi.TrySet(CodecApi.RateControlMode, 0u);   // CBR
                _codecApi.TrySet(CodecApi.MeanBitRate, bitrate);
                _codecApi.TrySet(CodecApi.BPictureCount, 0u);     // sin B-frames
                // A key frame every ten seconds, e.g. 300 frames at 30 fps.
                _codecApi.TrySet(CodecApi.GopSize, fps * 10);
            }

            // Perfil Baseline.
            using (var output = MFCreateMediaType())
            {
                // The output type is set before the input type, as the H.264 encoder MFT requires.
                SetVideoType(output, VideoFormatGuids.H264, width, height, fps);
                output.Set(MediaTypeAttributeKeys.AvgBitrate, bitrate);
                output.Set(MediaTypeAttributeKeys.Mpeg2Profile, H264ProfileBaseline);
                _mft.SetOutputType(0, output, 0);
            }

            using (var input = MFCreateMediaType())
            {
                SetVideoType(input, VideoFormatGuids.NV12, width, height, fps);
                _mft.SetInputType(0, input, 0);
            }

            // Read once the types are set; it can be empty, and then Emit adds nothing.
            ReadSequenceHeader();

            var info = _mft.GetOutputStreamInfo(0);
            // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES
            _mftProvidesSamples = (info.Flags & 0x300) != 0;
            // At least one NV12 frame, e.g. 1920x1080 gives 3,110,400 bytes.
            _outputBufferSize = Math.Max(info.Size, (int)(width * height * 3 / 2));

            _mft.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
            _mft.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);

            if (hardware)
            {
                // Only the asynchronous (hardware) encoder emits events and gets the pump thread.
                _events = _mft.QueryInterface<IMFMediaEventGenerator>();
                _eventThread = new Thread(PumpEvents) { IsBackground = true, Name = "H.264 encoder events" };
                _eventThread.Start();
            }
        }
        catch
        {
            _codecApi?.Dispose();
            _deviceManager.Dispose();
            _mft.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Un encoder síncrono no emite eventos y no hay nada que esperar. En uno
    /// asíncrono se espera al Need Input que llega por la cola de eventos.
    /// </summary>
    public bool WaitForInputSlot(int timeoutMs)
    {
        if (_failure is not null)
        {
            throw new InvalidOperationException("El encoder falló.", _failure);
        }

        // In async mode, the failure path also releases a permit, so a waiting caller wakes and
        // the next call throws.
        return _events is null || _inputSlots.Wait(timeoutMs);
    }

    public void Encode(ID3D11Texture2D nv12, long timestamp100ns, bool forceKeyFrame)
    {
        if (forceKeyFrame)
        {
            // Applies to the next input, so it is set before ProcessInput.
            _codecApi?.TrySet(CodecApi.ForceKeyFrame, 1u);
        }

        // Wraps subresource 0 of the texture as the input buffer.
        using var buffer = MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, nv12, 0, false);
        using var sample = MFCreateSample();

        sample.AddBuffer(buffer);
        sample.SampleTime = timestamp100ns;
        sample.SampleDuration = _frameDuration;

        _mft.ProcessInput(0, sample, 0);

        if (_events is null)
        {
            // Síncrono: la salida está lista de inmediato.
            while (TryProcessOutput())
            {
            }
        }
        // Asíncrono: la salida llega con el evento Have Output.
    }

    private void PumpEvents()
    {
        try
        {
            while (!_disposed)
            {
                // Blocks until an event arrives; Dispose unblocks it through Shutdown.
                using var e = _events!.GetEvent(0);

                switch (e.EventType)
                {
                    case MediaEventTypes.TransformNeedInput:
                        _inputSlots.Release();
                        break;
                    case MediaEventTypes.TransformHaveOutput:
                        // In async mode, FrameEncoded is raised on this event thread; in sync
                        // mode, on the thread that calls Encode.
                        TryProcessOutput();
                        break;
                    case MediaEventTypes.Error:
                        throw new SharpGenException(e.Status);
                }
            }
        }
        catch (Exception e) when (!_disposed)
        {
            // El fallo llega al hilo de captura a través de WaitForInputSlot;
            // sin esto, la captura se quedaría esperando sin aviso.
            _failure = e;
            _inputSlots.Release();
        }
        catch
        {
            // Salida ordenada al cerrar el MFT o la cola de eventos.
        }
    }

    /// <summary>Extrae una salida. Devuelve false si el MFT pide más entrada.</summary>
    private bool TryProcessOutput()
    {
        // Si el MFT no proporciona sus propias muestras, hay que entregarle una.
        var ownsSample = !_mftProvidesSamples;
        var sample = ownsSample ? CreateOutputSample() : null;
        var output = new OutputDataBuffer { StreamID = 0, Sample = sample };

        var result = _mft.ProcessOutput(ProcessOutputFlags.None, 1, ref output, out _);
        // The event collection is released whatever the result.
        output.Events?.Dispose();

        if (result == ResultCode.TransformNeedMoreInput)
        {
            sample?.Dispose();
            return false;
        }

        if (result == ResultCode.TransformStreamChange)
        {
            sample?.Dispose();

            // The first available type is taken, and SPS/PPS are read again because they may have
            // changed.
            using var type = _mft.GetOutputAvailableType(0, 0);
            _mft.SetOutputType(0, type, 0);
            ReadSequenceHeader();

            return true;
        }

        result.CheckError();

        // Released after Emit, whether the MFT allocated the sample or CreateOutputSample did.
        using (output.Sample)
        {
            Emit(output.Sample);
        }

        return true;
    }

    private IMFSample CreateOutputSample()
    {
        var sample = MFCreateSample();
        using var buffer = MFCreateMemoryBuffer(_outputBufferSize);
        sample.AddBuffer(buffer);
        return sample;
    }

    private void Emit(IMFSample sample)
    {
        // CleanPoint marks IDR frames.
        var keyFrame = MFGetAttributeUInt32(sample, SampleAttributeKeys.CleanPoint, 0) != 0;

        byte[] data;
        using (var buffer = sample.ConvertToContiguousBuffer())
        {
            buffer.Lock(out var pointer, out _, out var length);
            try
            {
                data = new byte[length];
                Marshal.Copy(pointer, data, 0, length);
            }
            finally
            {
                buffer.Unlock();
            }
        }

        // El encoder no siempre repite SPS/PPS antes de cada IDR; sin ellos el
        // receptor no puede decodificar a partir de ese fotograma.
        if (keyFrame && _sequenceHeader.Length > 0 && !H264Nal.ContainsSps(data))
        {
            // The stored SPS/PPS go before the frame data, so the key frame is decodable on its
            // own.
            data = [.. _sequenceHeader, .. data];
        }

        FrameEncoded?.Invoke(new EncodedFrame(data, keyFrame));
    }

    private void ReadSequenceHeader()
    {
        using var type = _mft.GetOutputCurrentType(0);
        _sequenceHeader = type.GetBlobSize(MediaTypeAttributeKeys.MpegSequenceHeader, out var size).Success && size > 0
            ? type.GetBlob(MediaTypeAttributeKeys.MpegSequenceHeader)
            : [];
    }

    private static void SetVideoType(IMFMediaType type, Guid subtype, uint width, uint height, uint fps)
    {
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        type.Set(MediaTypeAttributeKeys.Subtype, subtype);
        type.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
        type.Set(MediaTypeAttributeKeys.FrameRate, Pack(fps, 1));
        type.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
        type.Set(MediaTypeAttributeKeys.InterlaceMode, 2u);      // progresivo
        type.Set(MediaTypeAttributeKeys.YuvMatrix, TransferMatrixBt709);
        type.Set(MediaTypeAttributeKeys.VideoNominalRange, 2u);  // vídeo (16-235)
    }

    /// <summary>
    /// The high value goes in the upper 32 bits, e.g. Pack(30, 1) is frame rate 30/1.
    /// </summary>
    private static ulong Pack(uint high, uint low) => ((ulong)high << 32) | low;

    private static string TryGetName(IMFActivate activate)
    {
        try
        {
            return activate.GetString(TransformAttributeKeys.MftFriendlyNameAttribute);
        }
        catch (SharpGenException)
        {
            // A missing name does not stop activation.
            return "(sin nombre)";
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before Shutdown, so the exception this raises on the event thread goes to the silent
        // catch and not to _failure.
        _disposed = true;

        if (_events is not null)
        {
            // Desbloquea el GetEvent del hilo de eventos.
            using (var shutdown = _mft.QueryInterfaceOrNull<IMFShutdown>())
            {
                shutdown?.Shutdown();
            }
            // The join is bounded; the thread is a background thread, so it cannot keep the
            // process alive.
            _eventThread!.Join(TimeSpan.FromSeconds(1));
            _events.Dispose();
        }

        _codecApi?.Dispose();
        _mft.Dispose();
        _deviceManager.Dispose();
        _inputSlots.Dispose();
    }
}

/// <summary>Una unidad de acceso H.264 en Annex B.</summary>
internal sealed record EncodedFrame(byte[] Data, bool KeyFrame);
