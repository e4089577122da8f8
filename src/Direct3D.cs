using System.Runtime.InteropServices;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace WeldeRix;

/// <summary>
/// The few Direct3D 11 calls the Studio makes, straight through the COM vtables on raw pointers,
/// and the monitor list and capture exclusion that screen sharing rests on. Every pointer handed
/// out carries its own reference, which the caller releases with Marshal.Release.
/// </summary>
internal static unsafe class Direct3D
{
    /// <summary>A monitor: its HMONITOR and its size in pixels.</summary>
    public readonly record struct Display(nint Handle, int Width, int Height);

    /// <summary>DXGI_FORMAT_NV12, what the video decoder writes.</summary>
    public const int FormatNv12 = 103;

    /// <summary>DXGI_FORMAT_B8G8R8A8_UNORM, what screen capture delivers.</summary>
    public const int FormatBgra = 87;

    private static readonly Guid DxgiDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    private static readonly Guid Multithread = new("9b7e4e00-342c-4106-a19f-4f2704f689f0");
    private static readonly Guid Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    private static readonly Guid DxgiInterfaceAccess = new("a9b3d012-3df2-4ee3-b8d1-8695f457d3c1");

    /// <summary>Every monitor, the primary one first.</summary>
    public static List<Display> Displays()
    {
        var found = new List<(Display Display, bool Primary)>();
        EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
        {
            var info = new MonitorInfo { Size = sizeof(MonitorInfo) };
            if (GetMonitorInfoW(monitor, ref info))
                found.Add((new Display(monitor, info.Right - info.Left, info.Bottom - info.Top), (info.Flags & 1) != 0));
            return true;
        }, 0);
        return found.OrderByDescending(entry => entry.Primary).Select(entry => entry.Display).ToList();
    }

    /// <summary>The monitor that holds most of the window (MONITOR_DEFAULTTONEAREST).</summary>
    public static nint DisplayOf(nint window) => MonitorFromWindow(window, 2);

    /// <summary>
    /// Keeps a window out of every screen capture, ours included (WDA_EXCLUDEFROMCAPTURE, Windows
    /// 10 2004 on), or lets it be captured again.
    /// </summary>
    public static void ExcludeFromCapture(nint window, bool exclude)
    {
        if (window != 0 && !SetWindowDisplayAffinity(window, exclude ? 0x11u : 0u))
            Log.Warn($"Couldn't {(exclude ? "hide a window from" : "show a window to")} screen capture (error {Marshal.GetLastWin32Error()})");
    }

    /// <summary>
    /// A hardware device that can decode video and share its textures with WinRT capture. It is
    /// made multithread-protected because Media Foundation uses it on its own threads while ours
    /// copy from it.
    /// </summary>
    public static nint CreateDevice()
    {
        const uint BgraSupport = 0x20, VideoSupport = 0x800;
        nint device, context;
        var status = D3D11CreateDevice(0, 1, 0, BgraSupport | VideoSupport, null, 0, 7, &device, null, &context);
        // A driver without video support still serves screen capture; the video decoder then
        // falls back to the CPU by itself.
        if (status < 0) status = D3D11CreateDevice(0, 1, 0, BgraSupport, null, 0, 7, &device, null, &context);
        Marshal.ThrowExceptionForHR(status);
        Marshal.Release(context);
        if (Marshal.QueryInterface(device, in Multithread, out var multithread) == 0)
        {
            // ID3D10Multithread::SetMultithreadProtected
            ((delegate* unmanaged[Stdcall]<nint, int, int>)Vtable(multithread)[5])(multithread, 1);
            Marshal.Release(multithread);
        }
        return device;
    }

    /// <summary>ID3D11Device::GetImmediateContext.</summary>
    public static nint ImmediateContext(nint device)
    {
        nint context;
        ((delegate* unmanaged[Stdcall]<nint, nint*, void>)Vtable(device)[40])(device, &context);
        return context;
    }

    /// <summary>ID3D11Texture2D::GetDesc: the texture's DXGI format and size.</summary>
    public static (int Format, int Width, int Height) Describe(nint texture)
    {
        TextureDescription description;
        ((delegate* unmanaged[Stdcall]<nint, TextureDescription*, void>)Vtable(texture)[10])(texture, &description);
        return ((int)description.Format, (int)description.Width, (int)description.Height);
    }

    public static nint CreateStagingNv12(nint device, int width, int height) => CreateStaging(device, width, height, FormatNv12);

    /// <summary>A texture the CPU can read (D3D11_USAGE_STAGING with CPU read access).</summary>
    public static nint CreateStaging(nint device, int width, int height, int format)
    {
        var description = new TextureDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1, Format = (uint)format,
            SampleCount = 1, Usage = 3, CpuAccessFlags = 0x20000,
        };
        nint texture;
        // ID3D11Device::CreateTexture2D
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, TextureDescription*, void*, nint*, int>)Vtable(device)[5])(device, &description, null, &texture));
        return texture;
    }

    /// <summary>
    /// Copies the top-left width×height of one subresource (a slice of the decoder's texture
    /// array) into the staging texture, on the GPU.
    /// </summary>
    public static void CopyToStaging(nint context, nint staging, nint texture, int slice, int width, int height)
    {
        var box = new Box { Right = (uint)width, Bottom = (uint)height, Back = 1 };
        // ID3D11DeviceContext::CopySubresourceRegion
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, uint, uint, uint, nint, uint, Box*, void>)Vtable(context)[46])(context, staging, 0, 0, 0, 0, texture, (uint)slice, &box);
    }

    /// <summary>The staging texture's NV12 picture as tightly packed bytes.</summary>
    public static byte[] MapNv12(nint context, nint staging, int width, int height)
    {
        var bytes = new byte[width * height * 3 / 2];
        var (address, pitch) = Map(context, staging);
        var data = (byte*)address;
        try
        {
            for (var row = 0; row < height; row++)
                new ReadOnlySpan<byte>(data + row * pitch, width).CopyTo(bytes.AsSpan(row * width));
            // The interleaved chroma rows follow the texture's luma rows, at the same pitch.
            var chroma = data + pitch * height;
            for (var row = 0; row < height / 2; row++)
                new ReadOnlySpan<byte>(chroma + row * pitch, width).CopyTo(bytes.AsSpan(width * height + row * width));
        }
        finally { Unmap(context, staging); }
        return bytes;
    }

    /// <summary>ID3D11DeviceContext::Map for reading; the pointer stays valid until Unmap.</summary>
    public static (nint Data, int Pitch) Map(nint context, nint staging)
    {
        Mapped mapped;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, uint, uint, uint, Mapped*, int>)Vtable(context)[14])(context, staging, 0, 1, 0, &mapped));
        return (mapped.Data, (int)mapped.RowPitch);
    }

    public static void Unmap(nint context, nint staging) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)Vtable(context)[15])(context, staging, 0);

    /// <summary>The same device as WinRT's IDirect3DDevice, which the capture frame pool takes.</summary>
    public static IDirect3DDevice ForWinRt(nint device)
    {
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(device, in DxgiDevice, out var dxgi));
        try
        {
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out var inspectable));
            try { return MarshalInterface<IDirect3DDevice>.FromAbi(inspectable); }
            finally { Marshal.Release(inspectable); }
        }
        finally { Marshal.Release(dxgi); }
    }

    /// <summary>The ID3D11Texture2D behind a WinRT surface (IDirect3DDxgiInterfaceAccess::GetInterface).</summary>
    public static nint TextureOf(IDirect3DSurface surface)
    {
        var native = ((IWinRTObject)surface).NativeObject.ThisPtr;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(native, in DxgiInterfaceAccess, out var access));
        try
        {
            nint texture;
            var iid = Texture2D;
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vtable(access)[3])(access, &iid, &texture));
            return texture;
        }
        finally
        {
            Marshal.Release(access);
            GC.KeepAlive(surface);
        }
    }

    private static void** Vtable(nint instance) => *(void***)instance;

    /// <summary>D3D11_TEXTURE2D_DESC.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TextureDescription
    {
        public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags, CpuAccessFlags, MiscFlags;
    }

    /// <summary>D3D11_BOX.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Box
    {
        public uint Left, Top, Front, Right, Bottom, Back;
    }

    /// <summary>D3D11_MAPPED_SUBRESOURCE.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Mapped
    {
        public nint Data;
        public uint RowPitch, DepthPitch;
    }

    /// <summary>MONITORINFO, with rcMonitor and rcWork spelled out.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public int Left, Top, Right, Bottom;
        public int WorkLeft, WorkTop, WorkRight, WorkBottom;
        public uint Flags;
    }

    private delegate bool MonitorCallback(nint monitor, nint dc, nint rect, nint data);

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, int* featureLevels, uint levels, uint sdkVersion, nint* device, int* level, nint* context);

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorCallback callback, nint data);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);
}
