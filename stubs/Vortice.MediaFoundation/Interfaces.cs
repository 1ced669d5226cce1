// Parte del sustituto de Vortice.MediaFoundation: las interfaces COM, con el número de cada método en su vtable.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>IMFAttributes (mfobjects.h).</summary>
public unsafe class IMFAttributes(nint nativePointer) : ComObject(nativePointer)
{
    public Result Set(Guid key, uint value)
        => ((delegate* unmanaged<nint, Guid*, uint, int>)this[21])(NativePointer, &key, value);

    public Result Set(Guid key, ulong value)
        => ((delegate* unmanaged<nint, Guid*, ulong, int>)this[22])(NativePointer, &key, value);

    public Result Set(Guid key, Guid value)
        => ((delegate* unmanaged<nint, Guid*, Guid*, int>)this[24])(NativePointer, &key, &value);

    public Result GetBlobSize(Guid key, out uint size)
    {
        uint blobSize;
        Result result = ((delegate* unmanaged<nint, Guid*, uint*, int>)this[14])(NativePointer, &key, &blobSize);
        size = blobSize;
        return result;
    }

    public byte[] GetBlob(Guid key)
    {
        GetBlobSize(key, out var size).CheckError();
        var blob = new byte[size];
        fixed (byte* buffer = blob)
        {
            ((Result)((delegate* unmanaged<nint, Guid*, byte*, uint, uint*, int>)this[15])(NativePointer, &key, buffer, size, null)).CheckError();
        }
        return blob;
    }

    public string GetString(Guid key)
    {
        char* text;
        uint length;
        ((Result)((delegate* unmanaged<nint, Guid*, char**, uint*, int>)this[13])(NativePointer, &key, &text, &length)).CheckError();
        try
        {
            return new string(text, 0, (int)length);
        }
        finally
        {
            Marshal.FreeCoTaskMem((nint)text);
        }
    }

    internal Result GetUInt32(Guid key, out uint value)
    {
        uint result;
        Result hr = ((delegate* unmanaged<nint, Guid*, uint*, int>)this[7])(NativePointer, &key, &result);
        value = result;
        return hr;
    }
}

/// <summary>IMFMediaType (mfobjects.h): solo sus atributos.</summary>
public class IMFMediaType(nint nativePointer) : IMFAttributes(nativePointer);

/// <summary>IMFSample (mfobjects.h).</summary>
public unsafe class IMFSample(nint nativePointer) : IMFAttributes(nativePointer)
{
    /// <summary>
    /// Setter only here: Media Foundation's IMFSample also has GetSampleTime at slot 35 and
    /// GetSampleDuration at slot 37, which this stub does not expose.
    /// </summary>
    public long SampleTime
    {
        set => ((Result)((delegate* unmanaged<nint, long, int>)this[36])(NativePointer, value)).CheckError();
    }

    public long SampleDuration
    {
        set => ((Result)((delegate* unmanaged<nint, long, int>)this[38])(NativePointer, value)).CheckError();
    }

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        nint buffer;
        ((Result)((delegate* unmanaged<nint, nint*, int>)this[41])(NativePointer, &buffer)).CheckError();
        return new IMFMediaBuffer(buffer);
    }

    public void AddBuffer(IMFMediaBuffer buffer)
        => ((Result)((delegate* unmanaged<nint, nint, int>)this[42])(NativePointer, buffer.NativePointer)).CheckError();
}

/// <summary>IMFMediaBuffer (mfobjects.h).</summary>
public unsafe class IMFMediaBuffer(nint nativePointer) : ComObject(nativePointer)
{
    /// <summary>
    /// Only Lock and Unlock are exposed; IMFMediaBuffer also has GetCurrentLength, SetCurrentLength
    /// and GetMaxLength at slots 5 to 7, so a buffer's data length can't be set through this stub.
    /// </summary>
    public void Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        nint data;
        int max, current;
        ((Result)((delegate* unmanaged<nint, nint*, int*, int*, int>)this[3])(NativePointer, &data, &max, &current)).CheckError();
        (buffer, maxLength, currentLength) = (data, max, current);
    }

    public void Unlock() => ((Result)((delegate* unmanaged<nint, int>)this[4])(NativePointer)).CheckError();
}

/// <summary>IMFActivate (mfobjects.h).</summary>
public unsafe class IMFActivate(nint nativePointer) : IMFAttributes(nativePointer)
{
    public T ActivateObject<T>() where T : ComObject
    {
        var iid = typeof(T).GUID;
        nint instance;
        ((Result)((delegate* unmanaged<nint, Guid*, nint*, int>)this[33])(NativePointer, &iid, &instance)).CheckError();
        return MarshallingHelpers.FromPointer<T>(instance)!;
    }
}

/// <summary>IMFTransform (mftransform.h).</summary>
[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public unsafe class IMFTransform(nint nativePointer) : ComObject(nativePointer)
{
    public IMFAttributes Attributes
    {
        get
        {
            nint attributes;
            ((Result)((delegate* unmanaged<nint, nint*, int>)this[8])(NativePointer, &attributes)).CheckError();
            return new IMFAttributes(attributes);
        }
    }

    public OutputStreamInfo GetOutputStreamInfo(uint streamId)
    {
        OutputStreamInfo info;
        ((Result)((delegate* unmanaged<nint, uint, OutputStreamInfo*, int>)this[7])(NativePointer, streamId, &info)).CheckError();
        return info;
    }

    public IMFMediaType GetOutputAvailableType(uint streamId, uint typeIndex)
    {
        nint type;
        ((Result)((delegate* unmanaged<nint, uint, uint, nint*, int>)this[14])(NativePointer, streamId, typeIndex, &type)).CheckError();
        return new IMFMediaType(type);
    }

    public void SetInputType(uint streamId, IMFMediaType type, uint flags)
        => ((Result)((delegate* unmanaged<nint, uint, nint, uint, int>)this[15])(NativePointer, streamId, type.NativePointer, flags)).CheckError();

    public void SetOutputType(uint streamId, IMFMediaType type, uint flags)
        => ((Result)((delegate* unmanaged<nint, uint, nint, uint, int>)this[16])(NativePointer, streamId, type.NativePointer, flags)).CheckError();

    public IMFMediaType GetOutputCurrentType(uint streamId)
    {
        nint type;
        ((Result)((delegate* unmanaged<nint, uint, nint*, int>)this[18])(NativePointer, streamId, &type)).CheckError();
        return new IMFMediaType(type);
    }

    public void ProcessMessage(TMessageType message, nuint param)
        => ((Result)((delegate* unmanaged<nint, TMessageType, nuint, int>)this[23])(NativePointer, message, param)).CheckError();

    public void ProcessInput(uint streamId, IMFSample sample, uint flags)
        => ((Result)((delegate* unmanaged<nint, uint, nint, uint, int>)this[24])(NativePointer, streamId, sample.NativePointer, flags)).CheckError();

    /// <summary>Con un solo buffer de salida. Si el MFT pone su propia muestra, queda en <c>buffer.Sample</c>.</summary>
    public Result ProcessOutput(ProcessOutputFlags flags, uint bufferCount, ref OutputDataBuffer buffer, out uint status)
    {
        var given = buffer.Sample?.NativePointer ?? 0;
        var native = new NativeOutputDataBuffer { StreamID = buffer.StreamID, Sample = given };
        uint processStatus;
        Result result = ((delegate* unmanaged<nint, ProcessOutputFlags, uint, NativeOutputDataBuffer*, uint*, int>)this[25])(
            NativePointer, flags, bufferCount, &native, &processStatus);
        if (native.Sample != given)
        {
            buffer.Sample = new IMFSample(native.Sample);
        }
        buffer.Status = native.Status;
        // MFT_OUTPUT_DATA_BUFFER holds its events as an IMFCollection; this stub wraps them only
        // as a plain ComObject.
        buffer.Events = native.Events != 0 ? new ComObject(native.Events) : null;
        status = processStatus;
        return result;
    }

    /// <summary>MFT_OUTPUT_DATA_BUFFER tal como lo lee el MFT.</summary>
    private struct NativeOutputDataBuffer
    {
        public uint StreamID;
        public nint Sample;
        public uint Status;
        public nint Events;
    }
}

/// <summary>IMFDXGIDeviceManager (mfobjects.h); guarda el token de MFCreateDXGIDeviceManager.</summary>
public unsafe class IMFDXGIDeviceManager(nint nativePointer) : ComObject(nativePointer)
{
    public uint ResetToken { get; internal init; }

    public Result ResetDevice(ComObject device)
        => ((delegate* unmanaged<nint, nint, uint, int>)this[7])(NativePointer, device.NativePointer, ResetToken);
}

/// <summary>IMFMediaEventGenerator (mfobjects.h).</summary>
[Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
public unsafe class IMFMediaEventGenerator(nint nativePointer) : ComObject(nativePointer)
{
    /// <summary>Con <paramref name="flags"/> a 0 espera hasta que haya un evento.</summary>
    public IMFMediaEvent GetEvent(uint flags)
    {
        nint mediaEvent;
        ((Result)((delegate* unmanaged<nint, uint, nint*, int>)this[3])(NativePointer, flags, &mediaEvent)).CheckError();
        return new IMFMediaEvent(mediaEvent);
    }
}

/// <summary>IMFMediaEvent (mfobjects.h).</summary>
public unsafe class IMFMediaEvent(nint nativePointer) : IMFAttributes(nativePointer)
{
    public MediaEventTypes EventType
    {
        get
        {
            MediaEventTypes type;
            ((Result)((delegate* unmanaged<nint, MediaEventTypes*, int>)this[33])(NativePointer, &type)).CheckError();
            return type;
        }
    }

    public Result Status
    {
        get
        {
            int status;
            ((Result)((delegate* unmanaged<nint, int*, int>)this[35])(NativePointer, &status)).CheckError();
            return status;
        }
    }
}

/// <summary>IMFShutdown (mfidl.h).</summary>
[Guid("97ec2ea4-0e42-4937-97ac-9d6d328824e1")]
public unsafe class IMFShutdown(nint nativePointer) : ComObject(nativePointer)
{
    public void Shutdown() => ((Result)((delegate* unmanaged<nint, int>)this[3])(NativePointer)).CheckError();
}
