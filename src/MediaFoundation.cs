/*
 * Declares the Media Foundation and codec COM interfaces and native structs that code uses to read
 * media, run transforms, touch DXGI buffers and set codec properties. Each interface's methods map
 * to native vtable slots in order after IUnknown, so declarations with no parameters still have to
 * stay to keep later methods at the right index. Methods marked PreserveSig return the HRESULT for
 * the caller to test, and the rest throw COMException on failure. The structs mirror native
 * layouts passed through IMFTransform and calls that take a PROPVARIANT.
 */
using System.Runtime.InteropServices;

namespace WeldeRix;

enum Framing { Automatic, Fill, Fit }

[ComImport]
[Guid("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMF2DBuffer
{
  /// <summary>
  /// Returns the first row's address and the pitch, which is the byte step from one row to the
  /// next. Pitch is negative for bottom-up images, so row r starts at scanline0 + r * pitch. For
  /// 1920-pixel RGB32 rows the pitch is at least 7680. Every Lock2D needs a matching Unlock2D.
  /// </summary>
  void Lock2D(out nint scanline0, out int pitch);
  void Unlock2D();
  void GetScanline0AndPitch(out nint scanline0, out int pitch);
  void IsContiguousFormat([MarshalAs(UnmanagedType.Bool)] out bool contiguous);
  void GetContiguousLength(out int length);
  /// <summary>
  /// Copies the image as packed rows into destination, which must hold at least the length that
  /// GetContiguousLength reports.
  /// </summary>
  unsafe void ContiguousCopyTo(byte* destination, int length);
  unsafe void ContiguousCopyFrom(byte* source, int length);
}

[ComImport]
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFAttributes
{
  void GetItem();
  void GetItemType();
  void CompareItem();
  void Compare();
  /// <summary>
  /// Returns a failing HRESULT instead of throwing when the key is absent or holds another type, so
  /// optional attributes can be probed.
  /// </summary>
  [PreserveSig] int GetUINT32(ref Guid key, out int value);
  [PreserveSig] int GetUINT64(ref Guid key, out long value);
  void GetDouble();
  [PreserveSig] int GetGUID(ref Guid key, out Guid value);
  void GetStringLength();
  void GetString();
  /// <summary>
  /// The marshaler copies the native string into a managed one and frees the native allocation with
  /// CoTaskMemFree. The length counts characters without the terminator.
  /// </summary>
  [PreserveSig] int GetAllocatedString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out int length);
  void GetBlobSize();
  void GetBlob();
  void GetAllocatedBlob();
  void GetUnknown();
  void SetItem();
  void DeleteItem();
  void DeleteAllItems();
  void SetUINT32(ref Guid key, int value);
  void SetUINT64(ref Guid key, long value);
  void SetDouble();
  void SetGUID(ref Guid key, ref Guid value);
  void SetString();
  void SetBlob();
  void SetUnknown(ref Guid key, nint unknown);
  void LockStore();
  void UnlockStore();
  void GetCount();
  void GetItemByIndex();
  void CopyAllItems();
}

[ComImport]
[Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFMediaEventGenerator
{
  void GetEvent(int flags, out IMFMediaEvent mediaEvent);
  void BeginGetEvent();
  void EndGetEvent();
  void QueueEvent();
}

[ComImport]
[Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFSourceReader
{
  [PreserveSig] int GetStreamSelection(int streamIndex, [MarshalAs(UnmanagedType.Bool)] out bool selected);
  [PreserveSig] int SetStreamSelection(int streamIndex, [MarshalAs(UnmanagedType.Bool)] bool selected);
  [PreserveSig] int GetNativeMediaType(int streamIndex, int mediaTypeIndex, out IMFMediaType mediaType);
  [PreserveSig] int GetCurrentMediaType(int streamIndex, out IMFMediaType mediaType);
  /// <summary>
  /// The reserved argument must be zero. On success the reader may insert a decoder or converter to
  /// reach the requested type.
  /// </summary>
  [PreserveSig] int SetCurrentMediaType(int streamIndex, nint reserved, IMFMediaType mediaType);
  /// <summary>
  /// The position argument points to a PROPVARIANT, laid out like PropVariant below, that carries
  /// the time in 100 ns units.
  /// </summary>
  [PreserveSig] int SetCurrentPosition(ref Guid timeFormat, nint position);
  /// <summary>
  /// In synchronous mode this call blocks. A success HRESULT can still come with a null sample when
  /// streamFlags report end of stream or a gap, so check the flags first. The timestamp is in 100
  /// ns units.
  /// </summary>
  [PreserveSig] int ReadSample(int streamIndex, int controlFlags, out int actualStreamIndex, out int streamFlags, out long timestamp, out IMFSample sample);
  [PreserveSig] int Flush(int streamIndex);
  [PreserveSig] int GetServiceForStream(int streamIndex, ref Guid service, ref Guid riid, out nint result);
  [PreserveSig] int GetPresentationAttribute(int streamIndex, ref Guid attribute, nint value);
}

[ComImport]
[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFTransform
{
  void GetStreamLimits(out int inputMinimum, out int inputMaximum, out int outputMinimum, out int outputMaximum);
  void GetStreamCount(out int inputs, out int outputs);
  /// <summary>
  /// Many transforms return E_NOTIMPL when their stream IDs are simply 0 through count-1, so the
  /// HRESULT is returned rather than thrown.
  /// </summary>
  [PreserveSig] int GetStreamIDs(int inputCount, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] inputIds, int outputCount, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] int[] outputIds);
  void GetInputStreamInfo();
  /// <summary>
  /// When Flags say the transform does not allocate output samples, the caller must supply a sample
  /// whose buffer holds at least Size bytes.
  /// </summary>
  void GetOutputStreamInfo(int stream, out MftOutputStreamInfo info);
  [PreserveSig] int GetAttributes(out IMFAttributes attributes);
  void GetInputStreamAttributes();
  void GetOutputStreamAttributes();
  void DeleteInputStream();
  void AddInputStreams();
  /// <summary>
  /// Enumerate by raising the index from 0 until the HRESULT fails; the end of the list is reported
  /// as MF_E_NO_MORE_TYPES.
  /// </summary>
  [PreserveSig] int GetInputAvailableType(int stream, int index, out IMFMediaType type);
  [PreserveSig] int GetOutputAvailableType(int stream, int index, out IMFMediaType type);
  [PreserveSig] int SetInputType(int stream, IMFMediaType type, int flags);
  [PreserveSig] int SetOutputType(int stream, IMFMediaType type, int flags);
  void GetInputCurrentType();
  void GetOutputCurrentType();
  void GetInputStatus();
  void GetOutputStatus();
  void SetOutputBounds();
  [PreserveSig] int ProcessEvent(int stream, IMFMediaEvent mediaEvent);
  /// <summary>
  /// Carries commands such as flush, drain, start of streaming or handing over a device manager,
  /// whose pointer travels in parameter. A failure throws.
  /// </summary>
  void ProcessMessage(int message, nint parameter);
  /// <summary>
  /// MF_E_NOTACCEPTING means pending output must be drained with ProcessOutput before more input is
  /// accepted.
  /// </summary>
  [PreserveSig] int ProcessInput(int stream, IMFSample sample, int flags);
  /// <summary>
  /// The array is marshaled in and out so the transform's writes to Sample, Status and Events reach
  /// the caller. MF_E_TRANSFORM_NEED_MORE_INPUT means there is no output yet. The caller releases
  /// any non-zero Sample or Events pointer it gets back.
  /// </summary>
  [PreserveSig] int ProcessOutput(int flags, int count, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] MftOutputDataBuffer[] buffers, out int status);
}

[ComImport]
[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFMediaType
{
  /// <summary>
  /// The IMFAttributes slots come first, in the same order, because the interface derives from it.
  /// </summary>
  void GetItem();
  void GetItemType();
  void CompareItem();
  void Compare();
  [PreserveSig] int GetUINT32(ref Guid key, out int value);
  /// <summary>
  /// Packed pairs live in one UINT64 with the first value in the high 32 bits. For example, a
  /// 1920x1080 frame size reads back as (1920L &lt;&lt; 32) | 1080.
  /// </summary>
  [PreserveSig] int GetUINT64(ref Guid key, out long value);
  void GetDouble();
  void GetGUID();
  void GetStringLength();
  void GetString();
  void GetAllocatedString();
  void GetBlobSize();
  void GetBlob();
  void GetAllocatedBlob();
  void GetUnknown();
  void SetItem();
  void DeleteItem();
  void DeleteAllItems();
  void SetUINT32(ref Guid key, int value);
  void SetUINT64(ref Guid key, long value);
  void SetDouble();
  void SetGUID(ref Guid key, ref Guid value);
  void SetString();
  void SetBlob();
  void SetUnknown();
  void LockStore();
  void UnlockStore();
  void GetCount();
  void GetItemByIndex();
  void CopyAllItems();
  /// <summary>
  /// The slots specific to IMFMediaType begin here, after the thirty inherited attribute slots.
  /// </summary>
  void GetMajorType();
  void IsCompressedFormat();
  void IsEqual();
  void GetRepresentation();
  void FreeRepresentation();
}

[ComImport]
[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFSample
{
  void GetItem();
  void GetItemType();
  void CompareItem();
  void Compare();
  void GetUINT32();
  void GetUINT64();
  void GetDouble();
  void GetGUID();
  void GetStringLength();
  void GetString();
  void GetAllocatedString();
  void GetBlobSize();
  void GetBlob();
  void GetAllocatedBlob();
  void GetUnknown();
  void SetItem();
  void DeleteItem();
  void DeleteAllItems();
  void SetUINT32();
  void SetUINT64();
  void SetDouble();
  void SetGUID();
  void SetString();
  void SetBlob();
  void SetUnknown();
  void LockStore();
  void UnlockStore();
  void GetCount();
  void GetItemByIndex();
  void CopyAllItems();
  void GetSampleFlags();
  void SetSampleFlags();
  /// <summary>
  /// Times and durations are in 100 ns units.
  /// </summary>
  void GetSampleTime(out long time);
  void SetSampleTime(long time);
  void GetSampleDuration();
  /// <summary>
  /// At 30 frames per second, one frame lasts 10,000,000 / 30 = 333,333 units.
  /// </summary>
  void SetSampleDuration(long duration);
  void GetBufferCount();
  void GetBufferByIndex(int index, out IMFMediaBuffer buffer);
  /// <summary>
  /// Hands back the single buffer itself when the sample has only one, otherwise a copy of them all.
  /// </summary>
  void ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
  void AddBuffer(IMFMediaBuffer buffer);
  void RemoveBufferByIndex();
  void RemoveAllBuffers();
  void GetTotalLength();
  void CopyToBuffer();
}

[ComImport]
[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFMediaBuffer
{
  /// <summary>
  /// Lock and Unlock must be paired; the memory stays valid only in between.
  /// </summary>
  void Lock(out nint buffer, out int maxLength, out int currentLength);
  void Unlock();
  void GetCurrentLength(out int length);
  /// <summary>
  /// After writing into locked memory, set this to the number of valid bytes; it must not exceed
  /// the maximum length.
  /// </summary>
  void SetCurrentLength(int length);
  void GetMaxLength(out int length);
}

[ComImport]
[Guid("e7174cfa-1c9e-48b1-8866-626226bfc258")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFDXGIBuffer
{
  /// <summary>
  /// The resource comes back AddRef'd, so the caller releases it.
  /// </summary>
  [PreserveSig] int GetResource(ref Guid riid, out nint resource);
  /// <summary>
  /// A decoder can place many frames in one texture array, so this index picks the slice that
  /// belongs to this sample.
  /// </summary>
  void GetSubresourceIndex(out int index);
  void GetUnknown();
  void SetUnknown();
}

[ComImport]
[Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFDXGIDeviceManager
{
  void CloseDeviceHandle();
  void GetVideoService();
  void LockDevice();
  void OpenDeviceHandle();
  /// <summary>
  /// The resetToken must be the token returned when the manager was created, and device is a raw
  /// Direct3D device pointer.
  /// </summary>
  void ResetDevice(nint device, int resetToken);
  void TestDevice();
  void UnlockDevice();
}

[ComImport]
[Guid("97ec2ea4-0e42-4937-97ac-9d6d328824e1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFShutdown
{
  /// <summary>
  /// Asynchronous MFTs must be shut down before they are released; it also ends a blocked GetEvent.
  /// </summary>
  [PreserveSig] int Shutdown();
  void GetShutdownStatus();
}

[ComImport]
[Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface ICodecAPI
{
  /// <summary>
  /// Values travel as VARIANTs: a boxed uint marshals as VT_UI4, a bool as VT_BOOL.
  /// </summary>
  [PreserveSig] int IsSupported(ref Guid api);
  [PreserveSig] int IsModifiable(ref Guid api);
  void GetParameterRange();
  void GetParameterValues();
  void GetDefaultValue();
  [PreserveSig] int GetValue(ref Guid api, out object value);
  [PreserveSig] int SetValue(ref Guid api, ref object value);
  void RegisterForEvent();
  void UnregisterForEvent();
  void SetAllDefaults();
  void SetValueWithNotify();
  void SetAllDefaultsWithNotify();
  void GetAllSettings();
  void SetAllSettings();
  void SetAllSettingsWithNotify();
}

[ComImport]
[Guid("df598932-f10c-4e39-bba2-c308f101daa3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFMediaEvent
{
  void GetItem();
  void GetItemType();
  void CompareItem();
  void Compare();
  void GetUINT32();
  void GetUINT64();
  void GetDouble();
  void GetGUID();
  void GetStringLength();
  void GetString();
  void GetAllocatedString();
  void GetBlobSize();
  void GetBlob();
  void GetAllocatedBlob();
  void GetUnknown();
  void SetItem();
  void DeleteItem();
  void DeleteAllItems();
  void SetUINT32();
  void SetUINT64();
  void SetDouble();
  void SetGUID();
  void SetString();
  void SetBlob();
  void SetUnknown();
  void LockStore();
  void UnlockStore();
  void GetCount();
  void GetItemByIndex();
  void CopyAllItems();
  /// <summary>
  /// The event type, a MediaEventType value. It shares only its name with object.GetType; the slot
  /// is what counts.
  /// </summary>
  void GetType(out int type);
  void GetExtendedType();
  void GetStatus(out int status);
  void GetValue();
}

[ComImport]
[Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFActivate
{
  void GetItem();
  void GetItemType();
  void CompareItem();
  void Compare();
  void GetUINT32();
  void GetUINT64();
  void GetDouble();
  void GetGUID();
  void GetStringLength();
  void GetString();
  [PreserveSig] int GetAllocatedString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out int length);
  void GetBlobSize();
  void GetBlob();
  void GetAllocatedBlob();
  void GetUnknown();
  void SetItem();
  void DeleteItem();
  void DeleteAllItems();
  void SetUINT32();
  void SetUINT64();
  void SetDouble();
  void SetGUID();
  void SetString();
  void SetBlob();
  void SetUnknown();
  void LockStore();
  void UnlockStore();
  void GetCount();
  void GetItemByIndex();
  void CopyAllItems();
  /// <summary>
  /// Creates the object the activation describes, such as a transform, and returns it as the
  /// requested interface.
  /// </summary>
  [PreserveSig] int ActivateObject(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object created);
  /// <summary>
  /// Whoever called ActivateObject calls this when done with the object.
  /// </summary>
  [PreserveSig] int ShutdownObject();
  void DetachObject();
}

/// <summary>
/// Field order and sizes mirror MFT_OUTPUT_DATA_BUFFER. With the default sequential layout on
/// 64-bit, padding after StreamId puts Sample at offset 8, matching the native struct.
/// </summary>
struct MftOutputDataBuffer
{
  public int StreamId;
  /// <summary>
  /// A raw IMFSample pointer: either the caller's own sample or, for transforms that allocate, one
  /// written back that the caller must release.
  /// </summary>
  public nint Sample;
  public int Status;
  public nint Events;
}

struct MftOutputStreamInfo
{
  public int Flags;
  public int Size;
  public int Alignment;
}

/// <summary>
/// A major type and subtype, as MFTEnumEx filters transforms by them.
/// </summary>
struct MftRegisterTypeInfo
{
  public Guid MajorType;
  public Guid Subtype;
}

/// <summary>
/// Only the type tag and the 64-bit value of a PROPVARIANT are used; the size covers the whole
/// native union on 64-bit Windows, so the callee never writes past it.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
struct PropVariant
{
  /// <summary>
  /// A VT code such as VT_I8, which tells the callee how to read Value.
  /// </summary>
  [FieldOffset(0)] public short Type;
  /// <summary>
  /// Offset 8 skips the type tag and three reserved 16-bit fields that come before the native
  /// union. Seeking to 2 s stores 20,000,000 here.
  /// </summary>
  [FieldOffset(8)] public long Value;
}
