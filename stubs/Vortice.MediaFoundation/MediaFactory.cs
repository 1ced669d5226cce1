// Sustituto propio del binding Vortice.MediaFoundation (el paquete no se sirve): solo lo que llama
// SyriNia.Host.Encoding.H264Encoder. En Windows hace el trabajo real: llama a mfplat.dll y a los métodos
// COM por su posición en la vtable, en el orden de mfobjects.h, mftransform.h y mfidl.h.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>Las funciones MF* de mfplat.dll.</summary>
public static unsafe class MediaFactory
{
    private const string MfPlat = "mfplat.dll";

    static MediaFactory()
    {
        // MF_VERSION, MFSTARTUP_FULL: la plataforma arranca antes de la primera llamada.
        ((Result)MFStartup(0x20070, 0)).CheckError();
    }

    public static ActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo inputType, RegisterTypeInfo outputType)
    {
        nint* activates;
        uint count;
        ((Result)MFTEnumEx(category, flags, &inputType, &outputType, &activates, &count)).CheckError();
        try
        {
            var items = new IMFActivate[count];
            for (var i = 0; i < count; i++)
            {
                items[i] = new IMFActivate(activates[i]);
            }
            return new ActivateCollection(items);
        }
        finally
        {
            Marshal.FreeCoTaskMem((nint)activates);
        }
    }

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager()
    {
        uint resetToken;
        nint manager;
        ((Result)MFCreateDXGIDeviceManager(&resetToken, &manager)).CheckError();
        return new IMFDXGIDeviceManager(manager) { ResetToken = resetToken };
    }

    public static IMFMediaType MFCreateMediaType()
    {
        nint type;
        ((Result)MFCreateMediaType(&type)).CheckError();
        return new IMFMediaType(type);
    }

    public static IMFSample MFCreateSample()
    {
        nint sample;
        ((Result)MFCreateSample(&sample)).CheckError();
        return new IMFSample(sample);
    }

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength)
    {
        nint buffer;
        ((Result)MFCreateMemoryBuffer((uint)maxLength, &buffer)).CheckError();
        return new IMFMediaBuffer(buffer);
    }

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, uint subresourceIndex, bool bottomUpWhenLinear)
    {
        nint buffer;
        ((Result)MFCreateDXGISurfaceBuffer(&riid, surface.NativePointer, subresourceIndex, bottomUpWhenLinear ? 1 : 0, &buffer)).CheckError();
        return new IMFMediaBuffer(buffer);
    }

    /// <summary>El valor UINT32 de la clave, o <paramref name="defaultValue"/> si no está (como el de mfapi.h).</summary>
    public static uint MFGetAttributeUInt32(IMFAttributes attributes, Guid key, uint defaultValue)
        => attributes.GetUInt32(key, out var value).Success ? value : defaultValue;

    [DllImport(MfPlat)]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport(MfPlat)]
    private static extern int MFTEnumEx(Guid category, uint flags, RegisterTypeInfo* inputType, RegisterTypeInfo* outputType, nint** activates, uint* count);

    [DllImport(MfPlat)]
    private static extern int MFCreateDXGIDeviceManager(uint* resetToken, nint* manager);

    [DllImport(MfPlat)]
    private static extern int MFCreateMediaType(nint* type);

    [DllImport(MfPlat)]
    private static extern int MFCreateSample(nint* sample);

    [DllImport(MfPlat)]
    private static extern int MFCreateMemoryBuffer(uint maxLength, nint* buffer);

    [DllImport(MfPlat)]
    private static extern int MFCreateDXGISurfaceBuffer(Guid* riid, nint surface, uint subresourceIndex, int bottomUpWhenLinear, nint* buffer);
}

/// <summary>Los IMFActivate que devuelve MFTEnumEx; Dispose los libera todos.</summary>
public sealed class ActivateCollection(IMFActivate[] items) : IDisposable
{
    public IEnumerator<IMFActivate> GetEnumerator() => ((IEnumerable<IMFActivate>)items).GetEnumerator();

    public void Dispose()
    {
        foreach (var item in items)
        {
            item.Dispose();
        }
    }
}
