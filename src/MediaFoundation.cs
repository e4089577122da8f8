using System.Runtime.InteropServices;

namespace WeldeRix;

/// <summary>
/// How video is fitted into its frame: automatic, fill, or fit.
/// </summary>
enum Framing { Automatic, Fill, Fit }

/// <summary>
/// COM interop declarations for Media Foundation, where member order must follow the native vtable.
/// </summary>
[ComImport]
[Guid("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMF2DBuffer
{
  /// <summary>
  /// Lock2D and Unlock2D must be paired; the pitch can be negative for bottom-up images.
  /// </summary>
  void Lock2D(out nint scanline0, out int pitch);
  void Unlock2D();
  void GetScanline0AndPitch(out nint scanline0, out int pitch);
  void IsContiguousFormat([MarshalAs(UnmanagedType.Bool)] out bool contiguous);
  void GetContiguousLength(out int length);
  unsafe void ContiguousCopyTo(byte* destination, int length);
  unsafe void ContiguousCopyFrom(byte* source, int length);
}

[ComImport]
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFAttributes
{
  /// <summary>
  /// Unused members are declared without parameters only to hold their vtable slots and must not be
  /// called.
  /// </summary>
  void GetItem();
  void GetItemType();
  void CompareItem();
  void Compare();
  /// <summary>
  /// PreserveSig getters return the HRESULT, so a missing key is a failure code the caller checks
  /// rather than an exception.
  /// </summary>
  [PreserveSig] int GetUINT32(ref Guid key, out int value);
  [PreserveSig] int GetUINT64(ref Guid key, out long value);
  void GetDouble();
  [PreserveSig] int GetGUID(ref Guid key, out Guid value);
  void GetStringLength();
  void GetString();
  /// <summary>
  /// The string is allocated natively and the marshaller converts it into a managed string.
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
  /// <summary>
  /// Without PreserveSig, a failed HRESULT is thrown as an exception.
  /// </summary>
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
  [PreserveSig] int SetCurrentMediaType(int streamIndex, nint reserved, IMFMediaType mediaType);
  [PreserveSig] int SetCurrentPosition(ref Guid timeFormat, nint position);
  /// <summary>
  /// The sample can be null even on success, for example at the end of the stream or on a gap, so
  /// streamFlags must be checked.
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
  /// Both arrays are sized by their count arguments; a not-implemented result means the stream IDs
  /// are consecutive from zero.
  /// </summary>
  [PreserveSig] int GetStreamIDs(int inputCount, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] inputIds, int outputCount, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] int[] outputIds);
  void GetInputStreamInfo();
  void GetOutputStreamInfo(int stream, out MftOutputStreamInfo info);
  [PreserveSig] int GetAttributes(out IMFAttributes attributes);
  void GetInputStreamAttributes();
  void GetOutputStreamAttributes();
  void DeleteInputStream();
  void AddInputStreams();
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
  void ProcessMessage(int message, nint parameter);
  [PreserveSig] int ProcessInput(int stream, IMFSample sample, int flags);
  /// <summary>
  /// The buffers array is marshalled in both directions, so the transform's Sample and Events
  /// pointers come back to the caller.
  /// </summary>
  [PreserveSig] int ProcessOutput(int flags, int count, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] MftOutputDataBuffer[] buffers, out int status);
}

/// <summary>
/// This layout mirrors the native output buffer struct field for field; Sample and Events are raw
/// COM pointers that the caller must release.
/// </summary>
struct MftOutputDataBuffer
{
  public int StreamId;
  public nint Sample;
  public int Status;
  public nint Events;
}

/// <summary>
/// Flags tell whether the transform allocates its own output samples; Size and Alignment apply when
/// the caller allocates them.
/// </summary>
struct MftOutputStreamInfo
{
  public int Flags;
  public int Size;
  public int Alignment;
}
