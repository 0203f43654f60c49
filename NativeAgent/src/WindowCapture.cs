/*
 * Grabs a single frame of a window's contents as a Bitmap through Windows Graphics Capture.
 * CaptureItem obtains the capture item for a window handle through the WinRT interop factory.
 * TryCapture creates a Direct3D 11 device, wraps it for WinRT and starts a one-buffer
 * free-threaded frame pool. It then polls for about 600 ms and copies the first frame into a
 * 32-bit bitmap. Failures return null and leave a code in `outcome`; only out-of-memory
 * propagates.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

internal static class WindowCapture
{
    [DllImport("d3d11.dll")]
    static extern int D3D11CreateDevice(IntPtr adapter, int driver, IntPtr software,
        uint flags, IntPtr levels, int count, uint version, out IntPtr device,
        IntPtr selected, IntPtr context);
    [DllImport("d3d11.dll")]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgi, out IntPtr value);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    static extern int WindowsCreateString(string value, int length, out IntPtr handle);
    [DllImport("combase.dll")]
    static extern int WindowsDeleteString(IntPtr handle);
    [DllImport("combase.dll")]
    static extern int RoGetActivationFactory(IntPtr name, ref Guid iid, out IntPtr factory);

    /// <summary>
    /// CreateForWindow returns a raw interface pointer for the requested iid, which CaptureItem
    /// wraps and releases.
    /// </summary>
    [ComImport, Guid("3628e81b-3cac-4c60-b7f4-23ce0e0c3356"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface CaptureInterop
    {
        IntPtr CreateForWindow(IntPtr window, ref Guid iid);
    }

    /// <summary>
    /// Creates an HSTRING class name, fetches the activation factory as this interop interface,
    /// asks it for the item and wraps the pointer. GetObjectForIUnknown takes its own reference, so
    /// releasing the raw pointers and the string in finally leaves the returned object valid.
    /// </summary>
    static GraphicsCaptureItem CaptureItem(IntPtr window)
    {
        IntPtr text;
        IntPtr factory = IntPtr.Zero;
        IntPtr item = IntPtr.Zero;
        Marshal.ThrowExceptionForHR(WindowsCreateString(
            "Windows.Graphics.Capture.GraphicsCaptureItem", "Windows.Graphics.Capture.GraphicsCaptureItem".Length, out text));
        try
        {
            var interop = typeof(CaptureInterop).GUID;
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(text, ref interop, out factory));
            var iid = new Guid("79c3f95b-31f7-4ec2-a464-632ef5d30760");
            item = ((CaptureInterop)Marshal.GetObjectForIUnknown(factory)).CreateForWindow(window, ref iid);
            return (GraphicsCaptureItem)Marshal.GetObjectForIUnknown(item);
        }
        finally
        {
            if (item != IntPtr.Zero) Marshal.Release(item);
            if (factory != IntPtr.Zero) Marshal.Release(factory);
            WindowsDeleteString(text);
        }
    }

    /// <summary>
    /// `outcome` is UNSUPPORTED, FRAME, an exception's type name and HRESULT in eight hex digits,
    /// or otherwise NO_FRAME. NO_FRAME also covers sizes of zero or larger than 3840x2160, and
    /// copies that time out.
    /// </summary>
    internal static Bitmap TryCapture(IntPtr window, out string outcome)
    {
        IntPtr unmanaged = IntPtr.Zero;
        IntPtr dxgi = IntPtr.Zero;
        IntPtr device = IntPtr.Zero;
        outcome = "NO_FRAME";
        try
        {
            if (!GraphicsCaptureSession.IsSupported())
            {
                outcome = "UNSUPPORTED";
                return null;
            }
            var item = CaptureItem(window);
            var size = item.Size;
            if (size.Width <= 0 || size.Height <= 0 || size.Width > 3840 || size.Height > 2160)
                return null;
            // A negative HRESULT from the first driver type triggers one retry with another, and
            // only the last result is thrown.
            int hresult = D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, 0x20U,
                IntPtr.Zero, 0, 7U, out unmanaged, IntPtr.Zero, IntPtr.Zero);
            if (hresult < 0)
                hresult = D3D11CreateDevice(IntPtr.Zero, 5, IntPtr.Zero, 0x20U,
                    IntPtr.Zero, 0, 7U, out unmanaged, IntPtr.Zero, IntPtr.Zero);
            Marshal.ThrowExceptionForHR(hresult);
            var iid = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
            // The device pointer queried for this iid is the input
            // CreateDirect3D11DeviceFromDXGIDevice needs to build the WinRT device.
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unmanaged, ref iid, out dxgi));
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out device));
            // The pool holds one buffer sized to the item when capture starts.
            using (var direct = (IDirect3DDevice)Marshal.GetObjectForIUnknown(device))
            using (var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                direct, DirectXPixelFormat.B8G8R8A8UIntNormalized, 1, size))
            using (var session = pool.CreateCaptureSession(item))
            {
                session.IsCursorCaptureEnabled = false;
                session.StartCapture();
                var start = Stopwatch.StartNew();
                // Checks every 25 ms for up to 600 ms; a frame that arrives adds up to 700 ms more
                // for its copy.
                while (start.ElapsedMilliseconds < 600)
                {
                    using (var frame = pool.TryGetNextFrame())
                    {
                        if (frame != null)
                        {
                            // The async copy is polled rather than awaited. If it has not
                            // completed after 700 ms, it is cancelled and null is returned with
                            // outcome still NO_FRAME.
                            var operation = SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface);
                            var wait = Stopwatch.StartNew();
                            while (operation.Status == AsyncStatus.Started
                                && wait.ElapsedMilliseconds < 700) Thread.Sleep(15);
                            if (operation.Status != AsyncStatus.Completed)
                            {
                                operation.Cancel();
                                return null;
                            }
                            using (var software = operation.GetResults())
                            {
                                // Width times height times 4 bytes holds one B8G8R8A8 frame.
                                // 32-bit bitmap rows need no padding, so one contiguous copy into
                                // Scan0 fills the bitmap, and the Rgb format ignores alpha.
                                var buffer = new Windows.Storage.Streams.Buffer((uint)(
                                    software.PixelWidth * software.PixelHeight * 4));
                                software.CopyToBuffer(buffer);
                                var bytes = new byte[buffer.Length];
                                using (var reader = DataReader.FromBuffer(buffer)) reader.ReadBytes(bytes);
                                var result = new Bitmap(software.PixelWidth, software.PixelHeight, PixelFormat.Format32bppRgb);
                                var locked = result.LockBits(new Rectangle(0, 0, result.Width, result.Height),
                                    ImageLockMode.WriteOnly, result.PixelFormat);
                                try { Marshal.Copy(bytes, 0, locked.Scan0, bytes.Length); }
                                finally { result.UnlockBits(locked); }
                                outcome = "FRAME";
                                return result;
                            }
                        }
                    }
                    Thread.Sleep(25);
                }
            }
        }
        catch (Exception exception)
        {
            // Other exceptions become codes, so callers get null instead of a throw.
            if (exception is OutOfMemoryException) throw;
            outcome = exception.GetType().Name + ":" + exception.HResult.ToString("X8");
        }
        finally
        {
            // Raw pointers are released in reverse order of creation; the wrapped objects disposed
            // by the using blocks hold their own references.
            if (device != IntPtr.Zero) Marshal.Release(device);
            if (dxgi != IntPtr.Zero) Marshal.Release(dxgi);
            if (unmanaged != IntPtr.Zero) Marshal.Release(unmanaged);
        }
        return null;
    }
}
