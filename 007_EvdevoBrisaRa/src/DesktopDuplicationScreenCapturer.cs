/*
 * Captures screens through DXGI desktop duplication. Run lists each adapter/output pair with its
 * desktop rectangle, keeps only the pairs matching CaptureMonitorWithNativeBounds (or all of them
 * when that is empty), and passes them to RunDesktop, which runs one CaptureScreen per screen in
 * parallel. Each CaptureScreen builds its own factory, device and duplication objects, acquires
 * frames, and copies dirty regions into a system-memory texture, from which the requested viewport
 * is encoded. An exception from any capture stops the whole capturer, while a lost desktop only
 * makes that screen rebuild its objects after a short wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public class DesktopDuplicationScreenCapturer : ScreenCapturer
  {
    /// <summary>
    /// HRESULTs checked after AcquireNextFrame: a timeout means no new frame arrived within the
    /// wait, and access lost means the duplication objects must be recreated.
    /// </summary>
    private const uint DxgiErrorWaitTimeout = 0x887A0027;
    private const uint DxgiErrorAccessLost = 0x887A0026;

    /// <summary>
    /// Returns false outside OS versions 6.2 up to but not including 6.4; otherwise it runs the
    /// factory creation and immediate release under Try and returns that result.
    /// </summary>
    public static bool IsAvailable()
    {
      if (Singleton<Toolkit>.Instance.GetTrueOSVersion() < new System.Version(6, 2))
        return false;
      if (Singleton<Toolkit>.Instance.GetTrueOSVersion() >= new System.Version(6, 4))
        return false;
      return ((Proc)(() =>
      {
        DirectXNative.IDXGIFactory1 idxgiFactory1 = DirectXNative.CreateDXGIFactory1(typeof (DirectXNative.IDXGIFactory1).GUID);
        Marshal.ReleaseComObject((object)idxgiFactory1);
      })).Try();
    }

    /// <summary>
    /// Lazily yields (adapter index, output index, desktop rectangle) for each output; being an
    /// iterator, the factory, adapter and output wrappers are disposed only as enumeration
    /// advances, ends, or the enumerator is disposed.
    /// </summary>
    private static IEnumerable<Tuple<int, int, CoreRect>> GetScreenDefinitions()
    {
      using (ComDisposer<DirectXNative.IDXGIFactory1> factory = ComDisposer.Wrap<DirectXNative.IDXGIFactory1>(DirectXNative.CreateDXGIFactory1(typeof (DirectXNative.IDXGIFactory1).GUID)))
      {
        using (ComArrayDisposer<DirectXNative.IDXGIAdapter1> adapters = ComDisposer.Wrap<DirectXNative.IDXGIAdapter1>(DirectXExtensions.GetAdapters(factory.Object)))
        {
          for (int i = 0; i < adapters.Objects.Length; ++i)
          {
            using (ComArrayDisposer<DirectXNative.IDXGIOutput> outputs = ComDisposer.Wrap<DirectXNative.IDXGIOutput>(DirectXExtensions.GetOutputs(adapters.Objects[i])))
            {
              for (int outputIndex = 0; outputIndex < outputs.Objects.Length; ++outputIndex)
                yield return Tuple.Create<int, int, CoreRect>(i, outputIndex, outputs.Objects[outputIndex].GetDesc().DesktopCoordinates.ToCoreRect());
            }
          }
        }
      }
    }

    protected override void Run(Dictionary<ScreenCodecID, ScreenCodec> encoders, AutoResetEvent displaySettingsDirtyEvent)
    {
      while (!this.IsStopping)
      {
        // The indices are kept so that each capture thread can reopen its own adapter and output.
        // An empty CaptureMonitorWithNativeBounds keeps every output.
        Tuple<int, int, CoreRect>[] screenDefinitions = DesktopDuplicationScreenCapturer.GetScreenDefinitions().Where<Tuple<int, int, CoreRect>>(s =>
        {
          if (this.CaptureMonitorWithNativeBounds == new CoreRect())
            return true;
          return s.Item3 == this.CaptureMonitorWithNativeBounds;
        }).ToArray<Tuple<int, int, CoreRect>>();
        CoreRect[] monitorBounds = screenDefinitions.Select<Tuple<int, int, CoreRect>, CoreRect>(sd => sd.Item3).ToArray<CoreRect>();
        // Whenever RunDesktop returns, the outer loop enumerates the outputs again, so a changed
        // layout yields fresh definitions.
        this.RunDesktop(monitorBounds, (desktopSize, monitorVirtualBounds, nativeOffset) =>
        {
          Extensions.RunParallelSync(
            screenDefinitions.Select<Tuple<int, int, CoreRect>, Proc>(sd => (Proc)(() => this.CaptureScreen(encoders, sd, nativeOffset))),
            ex =>
            {
              // A non-null exception from any screen's capture stops all screens, not just the
              // failing one.
              if (ex != null)
                this.SignalStopping();
            });
        });
      }
    }

    /// <summary>
    /// Loops until stopping and rebuilds every COM object on each pass, because all of them are
    /// enlisted in deviceContextState, whose using block ends with the pass. Only
    /// WrongDesktopException is caught here; any other exception propagates to RunParallelSync in
    /// Run.
    /// </summary>
    private void CaptureScreen(Dictionary<ScreenCodecID, ScreenCodec> encoders, Tuple<int, int, CoreRect> screenDefinition, CorePoint nativeOffset)
    {
      while (!this.IsStopping)
      {
        try
        {
          WindowsExtensions.TryEnsureThreadInputDesktop();
          using (ComStateManager deviceContextState = new ComStateManager())
          {
            using (NativeMemoryMinder workingNativeMemory = new NativeMemoryMinder(true, 0))
            {
              DirectXNative.IDXGIFactory1 factory = deviceContextState.Enlist<DirectXNative.IDXGIFactory1>(DirectXNative.CreateDXGIFactory1(typeof (DirectXNative.IDXGIFactory1).GUID));
              DirectXNative.IDXGIAdapter1 adapter = deviceContextState.Enlist<DirectXNative.IDXGIAdapter1>(DirectXExtensions.DemandAdapter(factory, screenDefinition.Item1));
              DirectXNative.IDXGIOutput output = deviceContextState.Enlist<DirectXNative.IDXGIOutput>(DirectXExtensions.DemandOutput(adapter, screenDefinition.Item2));
              // The cast queries the same COM output for IDXGIOutput1, which supplies
              // DuplicateOutput.
              DirectXNative.IDXGIOutput1 output1 = deviceContextState.Enlist<DirectXNative.IDXGIOutput1>((DirectXNative.IDXGIOutput1) output);
              DirectXNative.ID3D11Device device = deviceContextState.Enlist<DirectXNative.ID3D11Device>(DirectXExtensions.CreateDevice(adapter));
              DirectXNative.ID3D11DeviceContext context = deviceContextState.Enlist<DirectXNative.ID3D11DeviceContext>(device.GetImmediateContext());
              DirectXNative.IDXGIOutputDuplication duplicator = deviceContextState.Enlist<DirectXNative.IDXGIOutputDuplication>(output1.DuplicateOutput(device));
              DirectXNative.DXGI_OUTPUT_DESC outputDesc = output.GetDesc();
              CoreRect outputNativeBounds = outputDesc.DesktopCoordinates.ToCoreRect();
              ScreenChangeManager screenChangeManager = new ScreenChangeManager(outputNativeBounds.Size, 32);
              bool hasCaptureData = false;
              // A rectangle that differs from the one enumerated in Run means the display layout
              // changed since enumeration.
              if (outputNativeBounds != screenDefinition.Item3)
                throw new ScreenCapturer.InvalidDisplaySettingsException();
              // The texture holds the whole output and accumulates dirty regions across frames, so
              // a codec or viewport change can be encoded from it without waiting for a new frame.
              DirectXNative.ID3D11Texture2D texture = deviceContextState.Enlist<DirectXNative.ID3D11Texture2D>(DirectXExtensions.CreateSystemMemoryTexture(device, outputNativeBounds.Width, outputNativeBounds.Height));
              this.RunCaptureLoop(outputNativeBounds - nativeOffset, (codecID, captureVirtualViewport, codecOrViewportChanged) =>
              {
                CoreRect dirtyBounds = new CoreRect();
                // Converts to output-relative coordinates, e.g. output at (1920,0), nativeOffset
                // (0,0), virtual viewport at (2000,100) gives (80,100).
                CoreRect captureNativeViewport = captureVirtualViewport - outputNativeBounds.Location + nativeOffset;
                bool encoded = false;
                long captureTime = 0L;
                // A new frame is skipped only when the codec or viewport just changed and the
                // texture already holds data; the stored image is then encoded as is.
                if (!codecOrViewportChanged || !hasCaptureData)
                {
                  DirectXNative.DXGI_OUTDUPL_FRAME_INFO frameInfo = new DirectXNative.DXGI_OUTDUPL_FRAME_INFO();
                  DirectXNative.IDXGIResource frameResource = null;
                  // Waits at most 250 ms; on timeout the callback returns without encoding
                  // anything.
                  uint result = duplicator.AcquireNextFrame(250, out frameInfo, out frameResource);
                  if (result == DxgiErrorWaitTimeout)
                    return;
                  if (result == DxgiErrorAccessLost)
                    throw new ScreenCapturer.WrongDesktopException();
                  if (result != 0U)
                    throw new COMException((string) null, (int) result);
                  try
                  {
                    dirtyBounds = DirectXExtensions.GetDirtyBounds(duplicator, frameInfo, workingNativeMemory);
                    // With no dirty region nothing is copied, and the finally block still releases
                    // the frame.
                    if (dirtyBounds != new CoreRect())
                    {
                      using (ComDisposer<DirectXNative.ID3D11Texture2D> frameTexture = ComDisposer.Wrap<DirectXNative.ID3D11Texture2D>((DirectXNative.ID3D11Texture2D) frameResource))
                      {
                        if (outputDesc.Rotation == DirectXNative.DXGI_MODE_ROTATION.DXGI_MODE_ROTATION_IDENTITY || outputDesc.Rotation == DirectXNative.DXGI_MODE_ROTATION.DXGI_MODE_ROTATION_UNSPECIFIED)
                        {
                          DirectXExtensions.CopyRect(context, frameTexture.Object, texture, dirtyBounds);
                        }
                        else
                        {
                          // dirtyBounds is passed by ref so it is rewritten into the rotated
                          // texture's coordinates before the copy.
                          DirectXNative.ID3D11Texture2D rotatedTexture = DirectXExtensions.RotateTexture(context, device, frameTexture.Object, ref dirtyBounds, outputDesc.Rotation, workingNativeMemory, deviceContextState);
                          DirectXExtensions.CopyRect(context, rotatedTexture, texture, dirtyBounds);
                        }
                      }
                      hasCaptureData = true;
                      captureTime = Singleton<Toolkit>.Instance.GetMillisecondCount();
                    }
                  }
                  finally
                  {
                    duplicator.ReleaseFrame();
                    Marshal.ReleaseComObject((object) frameResource);
                  }
                }
                // Normally only the changed part of the viewport is encoded; after a codec or
                // viewport change the whole viewport is.
                if (!codecOrViewportChanged)
                  captureNativeViewport = CoreRect.Intersect(dirtyBounds, captureNativeViewport);
                if (hasCaptureData && captureNativeViewport.Width > 0 && captureNativeViewport.Height > 0)
                {
                  using (BitmapBase bitmap = DirectXExtensions.Map(context, texture, outputNativeBounds.Width, outputNativeBounds.Height))
                    encoded = this.Encode(encoders, codecID, bitmap, captureNativeViewport, screenDefinition.Item3.X - nativeOffset.X, screenDefinition.Item3.Y - nativeOffset.Y, screenChangeManager);
                }
                // Only after encoding a freshly captured frame does it wait until 50 ms past the
                // capture time, capping each screen at about 20 such frames per second.
                if (captureTime != 0L && encoded)
                  this.WaitUnlessStoppingUntil(captureTime + 50L);
              });
            }
          }
        }
        catch (ScreenCapturer.WrongDesktopException)
        {
          // Waits 100 ms or until signaled, then the next pass recreates every object.
          this.WaitUnlessSignaled(100L);
        }
      }
    }
  }
}
