using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

using static Vortice.Direct3D11.DeviceCreationFlags;
using static Vortice.Direct3D.FeatureLevel;

namespace SyriNia.Host.Capture;

/// <summary>
/// Adaptador, dispositivo D3D11 y contexto compartidos por la captura, la
/// conversión y el encoder.
/// </summary>
internal sealed class Gpu : IDisposable
{
    public IDXGIAdapter1 Adapter { get; }

    public ID3D11Device Device { get; }

    public ID3D11DeviceContext Context { get; }

    private Gpu(IDXGIAdapter1 adapter, ID3D11Device device, ID3D11DeviceContext context)
    {
        Adapter = adapter;
        Device = device;
        Context = context;
    }

    public static Gpu ForAdapter(uint adapterIndex)
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // An index past the last adapter makes EnumAdapters1 fail, and CheckError throws.
        factory.EnumAdapters1(adapterIndex, out var adapter).CheckError();

        // With an explicit adapter, D3D11 requires DriverType.Unknown. Feature levels are tried in
        // order, 11_1 first, then 11_0.
        D3D11.D3D11CreateDevice(
            adapter,
            DriverType.Unknown,
            BgraSupport | VideoSupport,
            [Level_11_1, Level_11_0],
            out ID3D11Device device,
            out ID3D11DeviceContext context).CheckError();

        // Varios hilos usan el mismo contexto, entre ellos el de eventos del
        // encoder.
        using (var multithread = device.QueryInterface<ID3D11Multithread>())
        {
            multithread.SetMultithreadProtected(true);
        }

        // The Gpu now owns the adapter and releases it in Dispose.
        return new Gpu(adapter, device, context);
    }

    /// <summary>El output elegido, reutilizable tras reconstruir su duplicador.</summary>
    public IDXGIOutput1 OpenOutput(uint outputIndex)
    {
        Adapter.EnumOutputs(outputIndex, out var output).CheckError();
        using (output)
        {
            // QueryInterface takes its own reference, so the enumerated output can be released
            // here; the caller owns and disposes the returned one.
            return output.QueryInterface<IDXGIOutput1>();
        }
    }

    public void Dispose()
    {
        Context.Dispose();
        Device.Dispose();
        Adapter.Dispose();
    }
}
