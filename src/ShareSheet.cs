using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace WeldeRix;

/// <summary>
/// Windows' own share dialog for a desktop window: DataTransferManager reached through its interop interface,
/// since a desktop app has no CoreWindow for GetForCurrentView.
/// </summary>
internal static class ShareSheet
{
    /// <summary>IID of Windows.ApplicationModel.DataTransfer.IDataTransferManager.</summary>
    private static readonly Guid DataTransferManagerId = new(0xa5caee9b, 0x8708, 0x49d1, 0x8d, 0x36, 0x67, 0xd2, 0x5a, 0x8d, 0xa0, 0x0c);

    /// <summary>Offers a link, with a title, to whatever the person shares it with.</summary>
    public static void Show(nint window, string title, Uri link)
    {
        var interop = DataTransferManager.As<IDataTransferManagerInterop>();
        var id = DataTransferManagerId;
        var pointer = interop.GetForWindow(window, ref id);
        DataTransferManager manager;
        // The projection takes its own reference, so the one GetForWindow returned is released.
        try { manager = WinRT.MarshalInterface<DataTransferManager>.FromAbi(pointer); }
        finally { Marshal.Release(pointer); }
        // The window keeps one manager: the handler answers this request only, so sharing again doesn't add a second.
        TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? handler = null;
        handler = (sender, args) =>
        {
            sender.DataRequested -= handler;
            args.Request.Data.Properties.Title = title;
            args.Request.Data.SetWebLink(link);
        };
        manager.DataRequested += handler;
        interop.ShowShareUIForWindow(window);
    }

    /// <summary>shobjidl_core.h; methods in vtable order after IUnknown.</summary>
    [ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataTransferManagerInterop
    {
        nint GetForWindow(nint appWindow, ref Guid riid);
        void ShowShareUIForWindow(nint appWindow);
    }
}
