using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  [SuppressUnmanagedCodeSecurity]
  public partial class DirectXNative
  {

    /// <summary>
    /// With PreserveSig false, a failing HRESULT becomes an exception and the riid argument selects
    /// which factory interface comes back.
    /// </summary>
    [DllImport("dxgi", PreserveSig = false)]
    public static extern IDXGIFactory1 CreateDXGIFactory1([MarshalAs(UnmanagedType.LPStruct)] Guid riid);

    /// <summary>
    /// With PreserveSig false, the native final out parameter (the immediate context) becomes the
    /// return value and a failing HRESULT throws. ppDevice and pFeatureLevel must stay in the
    /// native order before it.
    /// </summary>
    [DllImport("d3d11", PreserveSig = false)]
    public static extern ID3D11DeviceContext D3D11CreateDevice(IDXGIAdapter1 pAdapter, int DriverType, IntPtr Software, D3D11_CREATE_DEVICE_FLAG Flags, IntPtr pFeatureLevels, int FeatureLevels, int SDKVersion, out ID3D11Device ppDevice, out int pFeatureLevel);

    /// <summary>
    /// COM interop dispatches by vtable slot, not by name. Every placeholder method reserves one
    /// slot, so none may be removed or reordered, or calls land on the wrong native method.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("29038f61-3839-4626-91fd-086879011a05")]
    public interface IDXGIAdapter1
    {
      /// <summary>
      /// The four placeholders stand in for the inherited IDXGIObject slots that precede the
      /// adapter's own methods.
      /// </summary>
      void IDXGIObject_01();
      void IDXGIObject_02();
      void IDXGIObject_03();
      void IDXGIObject_04();
      /// <summary>
      /// PreserveSig keeps the HRESULT so the caller can detect the end of the output list by its
      /// return code instead of catching an exception.
      /// </summary>
      [PreserveSig]
      int EnumOutputs(int Output, out IDXGIOutput ppOutput);
      void GetDesc();
      void CheckInterfaceSupport();
      void GetDesc1();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("770aae78-f26f-4dba-a829-253c83d1b387")]
    public interface IDXGIFactory1
    {
      void IDXGIObject_01();
      void IDXGIObject_02();
      void IDXGIObject_03();
      void IDXGIObject_04();
      void IDXGIFactory_01();
      void IDXGIFactory_02();
      void IDXGIFactory_03();
      void IDXGIFactory_04();
      void IDXGIFactory_05();
      /// <summary>
      /// Returns the HRESULT so that running past the last adapter is a checked code rather than an
      /// exception.
      /// </summary>
      [PreserveSig]
      int EnumAdapters1(int Adapter, out IDXGIAdapter1 ppAdapter);
    }

    /// <summary>
    /// Values mirror the native enumeration and must not be renumbered.
    /// </summary>
    public enum DXGI_MODE_ROTATION
    {
      DXGI_MODE_ROTATION_UNSPECIFIED = 0,
      DXGI_MODE_ROTATION_IDENTITY = 1,
      DXGI_MODE_ROTATION_ROTATE90 = 2,
      DXGI_MODE_ROTATION_ROTATE180 = 3,
      DXGI_MODE_ROTATION_ROTATE270 = 4,
    }

    /// <summary>
    /// Field order and sizes must match the native struct. DeviceName is a fixed 32-character
    /// inline buffer, and bool marshals as a 4-byte BOOL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DXGI_OUTPUT_DESC
    {
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
      public string DeviceName;
      public WindowsNative.RECT DesktopCoordinates;
      public bool AttachedToDesktop;
      public DirectXNative.DXGI_MODE_ROTATION Rotation;
      public IntPtr Monitor;
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa")]
    public interface IDXGIOutput
    {
      void IDXGIObject_01();
      void IDXGIObject_02();
      void IDXGIObject_03();
      void IDXGIObject_04();
      /// <summary>
      /// The struct comes back as the return value because the interface is not declared with
      /// PreserveSig.
      /// </summary>
      DXGI_OUTPUT_DESC GetDesc();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00cddea8-939b-4b83-a340-a685226666cc")]
    public interface IDXGIOutput1
    {
      void IDXGIObject_01();
      void IDXGIObject_02();
      void IDXGIObject_03();
      void IDXGIObject_04();
      void IDXGIOutput_01();
      void IDXGIOutput_02();
      void IDXGIOutput_03();
      void IDXGIOutput_04();
      void IDXGIOutput_05();
      void IDXGIOutput_06();
      void IDXGIOutput_07();
      void IDXGIOutput_08();
      void IDXGIOutput_09();
      void IDXGIOutput_10();
      void IDXGIOutput_11();
      void IDXGIOutput_12();
      void GetDisplayModeList1();
      void FindClosestMatchingMode1();
      void GetDisplaySurfaceData1();
      /// <summary>
      /// The device is passed as plain IUnknown so any device interface object can be handed in. A
      /// failure here throws rather than returning null.
      /// </summary>
      IDXGIOutputDuplication DuplicateOutput([MarshalAs(UnmanagedType.IUnknown)] object pDevice);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("191cfac3-a341-470d-b26e-a864f428319c")]
    public interface IDXGIOutputDuplication
    {
      void IDXGIObject_01();
      void IDXGIObject_02();
      void IDXGIObject_03();
      void IDXGIObject_04();
      void GetDesc();
      /// <summary>
      /// Keeps the raw HRESULT, declared as uint, so a timeout with no new frame can be told apart
      /// from real errors without an exception.
      /// </summary>
      [PreserveSig]
      uint AcquireNextFrame(int TimeoutInMilliseconds, out DXGI_OUTDUPL_FRAME_INFO pFrameInfo, out IDXGIResource ppDesktopResource);
      /// <summary>
      /// Without PreserveSig the int return value stands for the native out parameter holding the
      /// required or written byte count.
      /// </summary>
      int GetFrameDirtyRects(int DirtyRectsBufferSize, IntPtr pDirtyRectsBuffer);
      int GetFrameMoveRects(int MoveRectsBufferSize, IntPtr pMoveRectBuffer);
      void GetFramePointerShape();
      void MapDesktopSurface();
      void UnMapDesktopSurface();
      /// <summary>
      /// Even unused slots up to ReleaseFrame must remain so that ReleaseFrame lands on the correct
      /// vtable entry.
      /// </summary>
      void ReleaseFrame();
    }

    /// <summary>
    /// The layout must match the native frame info exactly. The private PointerPosition field is
    /// never read but still reserves its bytes, so the fields after it line up.
    /// </summary>
    public struct DXGI_OUTDUPL_FRAME_INFO
    {
      public long LastPresentTime;
      public long LastMouseUpdateTime;
      public int AccumulatedFrames;
      /// <summary>
      /// bool fields marshal as 4-byte BOOL values, matching the native size.
      /// </summary>
      public bool RectsCoalesced;
      public bool ProtectedContentMaskedOut;
      DXGI_OUTDUPL_POINTER_POSITION PointerPosition;
      public int TotalMetadataBufferSize;
      public int PointerShapeBufferSize;
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("035f3ab4-482e-4e50-b41f-8a7f8bd8960b")]
    public interface IDXGIResource
    {
      void IDXGIObject_01();
      void IDXGIObject_02();
      void IDXGIObject_03();
      void IDXGIObject_04();
      void IDXGIDeviceSubObject_01();
    }

    public struct DXGI_OUTDUPL_POINTER_POSITION
    {
      /// <summary>
      /// Point has two int fields, the same layout as a native POINT.
      /// </summary>
      public Point Position;
      public bool Visible;
    }

    public struct DXGI_OUTDUPL_MOVE_RECT
    {
      public WindowsNative.POINT SourcePoint;
      public WindowsNative.RECT DestinationRect;
    }


    /// <summary>
    /// Passed as SDKVersion to D3D11CreateDevice.
    /// </summary>
    public const int D3D11_SDK_VERSION = 7;

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("c0bfa96c-e089-44fb-8eaf-26f8796190da")]
    public interface ID3D11DeviceContext
    {
      void ID3D11DeviceChild_01();
      void ID3D11DeviceChild_02();
      void ID3D11DeviceChild_03();
      void ID3D11DeviceChild_04();
      void VSSetConstantBuffers();
      /// <summary>
      /// These context methods return void natively. PreserveSig stops the runtime from treating a
      /// nonexistent HRESULT as a failure.
      /// </summary>
      [PreserveSig]
      void PSSetShaderResources(int StartSlot, int NumViews, [MarshalAs(UnmanagedType.LPArray)] ID3D11ShaderResourceView[] ppShaderResourceViews);
      [PreserveSig]
      void PSSetShader(ID3D11PixelShader pPixelShader, IntPtr ppClassInstances, int NumClassInstances);
      [PreserveSig]
      void PSSetSamplers(int StartSlot, int NumSamplers, [MarshalAs(UnmanagedType.LPArray)] ID3D11SamplerState[] ppSamplers);
      [PreserveSig]
      void VSSetShader(ID3D11VertexShader pVertexShader, IntPtr ppClassInstances, int NumClassInstances);
      void DrawIndexed();
      [PreserveSig]
      void Draw(int VertexCount, int StartVertexLocation);
      /// <summary>
      /// Not PreserveSig: the mapped-subresource out parameter becomes the return value, and a
      /// failed map throws.
      /// </summary>
      D3D11_MAPPED_SUBRESOURCE Map(ID3D11Resource pResource, int Subresource, DirectXNative.D3D11_MAP MapType, int MapFlags);
      [PreserveSig]
      void Unmap(ID3D11Resource pResource, int Subresource);
      void PSSetConstantBuffers();
      [PreserveSig]
      void IASetInputLayout(ID3D11InputLayout pInputLayout);
      [PreserveSig]
      void IASetVertexBuffers(int StartSlot, int NumBuffers, [MarshalAs(UnmanagedType.LPArray)] ID3D11Buffer[] ppVertexBuffers, ref int pStrides, ref int pOffsets);
      void IASetIndexBuffer();
      void DrawIndexedInstanced();
      void DrawInstanced();
      void GSSetConstantBuffers();
      void GSSetShader();
      [PreserveSig]
      void IASetPrimitiveTopology(int Topology);
      void VSSetShaderResources();
      void VSSetSamplers();
      void Begin();
      void End();
      void GetData();
      void SetPredication();
      void GSSetShaderResources();
      void GSSetSamplers();
      [PreserveSig]
      void OMSetRenderTargets(int NumViews, [MarshalAs(UnmanagedType.LPArray)] ID3D11RenderTargetView[] ppRenderTargetViews, IntPtr pDepthStencilView);
      void OMSetRenderTargetsAndUnorderedAccessViews();
      void OMSetBlendState();
      void OMSetDepthStencilState();
      void SOSetTargets();
      void DrawAuto();
      void DrawIndexedInstancedIndirect();
      void DrawInstancedIndirect();
      void Dispatch();
      void DispatchIndirect();
      void RSSetState();
      [PreserveSig]
      void RSSetViewports(int NumViewports, [MarshalAs(UnmanagedType.LPArray)] D3D11_VIEWPORT[] pViewports);
      void RSSetScissorRects();
      [PreserveSig]
      void CopySubresourceRegion(ID3D11Resource pDstResource, int DstSubresource, int DstX, int DstY, int DstZ, ID3D11Resource pSrcResource, int SrcSubresource, [In] ref D3D11_BOX pSrcBox);
      [PreserveSig]
      void CopyResource(ID3D11Resource pDstResource, ID3D11Resource pSrcResource);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("dc8e63f3-d12b-4952-b47b-5e45026a862d")]
    public interface ID3D11Resource
    {
      void ID3D11DeviceChild_01();
      void ID3D11DeviceChild_02();
      void ID3D11DeviceChild_03();
      void ID3D11DeviceChild_04();
      /// <summary>
      /// Named GetType only to fill the slot. It hides object.GetType on the interface, not the
      /// method on the runtime object.
      /// </summary>
      void GetType();
      void SetEvictionPriority();
      void GetEvictionPriority();
    }

    /// <summary>
    /// Flag values are the native bit values and may be combined.
    /// </summary>
    public enum D3D11_CPU_ACCESS_FLAG
    {
      D3D11_CPU_ACCESS_WRITE = 65536,
      D3D11_CPU_ACCESS_READ = 131072,
    }

    public enum D3D11_MAP
    {
      D3D11_MAP_READ = 1,
    }

    public struct D3D11_MAPPED_SUBRESOURCE
    {
      public IntPtr pData;
      public int RowPitch;
      public int DepthPitch;
    }

    public enum D3D11_SRV_DIMENSION
    {
      D3D11_SRV_DIMENSION_TEXTURE2D = 4,
    }

    public enum D3D11_RTV_DIMENSION
    {
      D3D11_RTV_DIMENSION_TEXTURE2D = 4,
    }

    public struct D3D11_RENDER_TARGET_VIEW_DESC
    {
      public DirectXNative.DXGI_FORMAT Format;
      public DirectXNative.D3D11_RTV_DIMENSION ViewDimension;
      public int MipSlice;
    }

    /// <summary>
    /// A COM interop interface does not bring its base interface's slots into its own vtable. The
    /// base slots are declared again here with new names so that GetDesc sits at the correct
    /// position.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c")]
    public interface ID3D11Texture2D : ID3D11Resource
    {
      void ID3D11DeviceChild_01_();
      void ID3D11DeviceChild_02_();
      void ID3D11DeviceChild_03_();
      void ID3D11DeviceChild_04_();
      void ID3D11Resource_01();
      void ID3D11Resource_02();
      void ID3D11Resource_03();
      D3D11_TEXTURE2D_DESC GetDesc();
    }

    /// <summary>
    /// Same redeclaration of the base slots as for the texture, so that GetDesc keeps its position.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("48570b85-d1ee-4fcd-a250-eb350722b037")]
    public interface ID3D11Buffer : ID3D11Resource
    {
      void ID3D11DeviceChild_01_();
      void ID3D11DeviceChild_02_();
      void ID3D11DeviceChild_03_();
      void ID3D11DeviceChild_04_();
      void ID3D11Resource_01();
      void ID3D11Resource_02();
      void ID3D11Resource_03();
      D3D11_BUFFER_DESC GetDesc();
    }

    public enum D3D11_BIND_FLAG
    {
      D3D11_BIND_SHADER_RESOURCE = 8,
      D3D11_BIND_RENDER_TARGET = 32,
    }

    public struct D3D11_BUFFER_DESC
    {
      public int ByteWidth;
      public DirectXNative.D3D11_USAGE Usage;
      /// <summary>
      /// Held as int so the D3D11_BIND_FLAG values can be combined here.
      /// </summary>
      public int BindFlags;
      public int CPUAccessFlags;
      public int MiscFlags;
      public int StructureByteStride;
    }

    public enum D3D11_USAGE
    {
      D3D11_USAGE_DEFAULT = 0,
      D3D11_USAGE_STAGING = 3,
    }

    /// <summary>
    /// Only the formats in use are listed. Values are the native numbers and must not change.
    /// </summary>
    public enum DXGI_FORMAT
    {
      DXGI_FORMAT_R32G32B32_FLOAT = 6,
      DXGI_FORMAT_R32G32_FLOAT = 16,
      DXGI_FORMAT_B8G8R8A8_UNORM = 87,
      DXGI_FORMAT_B8G8R8X8_UNORM = 88,
    }

    /// <summary>
    /// Bit flags that may be OR-ed together for device creation.
    /// </summary>
    public enum D3D11_CREATE_DEVICE_FLAG
    {
      D3D11_CREATE_DEVICE_SINGLETHREADED = 1,
      D3D11_CREATE_DEVICE_BGRA_SUPPORT = 32,
    }
    public enum D3D11_INPUT_CLASSIFICATION
    {
      D3D11_INPUT_PER_VERTEX_DATA = 0,
    }

    public struct D3D11_INPUT_ELEMENT_DESC
    {
      /// <summary>
      /// SemanticName marshals as an ANSI string because the native field is a char pointer.
      /// </summary>
      [MarshalAs(UnmanagedType.LPStr)]
      public string SemanticName;
      public int SemanticIndex;
      public DirectXNative.DXGI_FORMAT Format;
      public int InputSlot;
      public int AlignedByteOffset;
      public D3D11_INPUT_CLASSIFICATION InputSlotClass;
      public int InstanceDataStepRate;
    }

    /// <summary>
    /// The layout must match the native texture description. Enum-typed fields are 4 bytes like the
    /// native ints.
    /// </summary>
    public struct D3D11_TEXTURE2D_DESC
    {
      public int Width;
      public int Height;
      public int MipLevels;
      public int ArraySize;
      public DirectXNative.DXGI_FORMAT Format;
      public DirectXNative.DXGI_SAMPLE_DESC SampleDesc;
      public DirectXNative.D3D11_USAGE Usage;
      public DirectXNative.D3D11_BIND_FLAG BindFlags;
      public DirectXNative.D3D11_CPU_ACCESS_FLAG CPUAccessFlags;
      public int MiscFlags;
    }

    public struct DXGI_SAMPLE_DESC
    {
      public int Count;
      public int Quality;
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("db6f6ddb-ac77-4e88-8253-819df9bbf140")]
    public interface ID3D11Device
    {
      ID3D11Buffer CreateBuffer([In] ref D3D11_BUFFER_DESC pDesc, [In] ref D3D11_SUBRESOURCE_DATA pInitialData);
      void CreateTexture1D();
      /// <summary>
      /// An IntPtr for the initial data lets IntPtr.Zero create the texture without contents.
      /// </summary>
      ID3D11Texture2D CreateTexture2D([In] ref D3D11_TEXTURE2D_DESC pDesc, IntPtr pInitialData);
      void CreateTexture3D();
      ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Resource pResource, [In] ref D3D11_SHADER_RESOURCE_VIEW_DESC pDesc);
      void CreateUnorderedAccessView();
      /// <summary>
      /// Passing IntPtr.Zero as pDesc creates a view that covers the whole resource with its own
      /// format.
      /// </summary>
      ID3D11RenderTargetView CreateRenderTargetView(ID3D11Resource pResource, IntPtr pDesc);
      void CreateDepthStencilView();
      /// <summary>
      /// BytecodeLength is IntPtr because the native parameter is pointer-sized.
      /// </summary>
      ID3D11InputLayout CreateInputLayout([MarshalAs(UnmanagedType.LPArray)] D3D11_INPUT_ELEMENT_DESC[] pInputElementDescs, int NumElements, [MarshalAs(UnmanagedType.LPArray)] byte[] pShaderBytecodeWithInputSignature, IntPtr BytecodeLength);
      ID3D11VertexShader CreateVertexShader([MarshalAs(UnmanagedType.LPArray)] byte[] pShaderBytecode, IntPtr BytecodeLength, IntPtr pClassLinkage);
      void CreateGeometryShader();
      void CreateGeometryShaderWithStreamOutput();
      ID3D11PixelShader CreatePixelShader([MarshalAs(UnmanagedType.LPArray)] byte[] pShaderBytecode, IntPtr BytecodeLength, IntPtr pClassLinkage);
      void CreateHullShader();
      void CreateDomainShader();
      void CreateComputeShader();
      void CreateClassLinkage();
      void CreateBlendState();
      void CreateDepthStencilState();
      void CreateRasterizerState();
      ID3D11SamplerState CreateSamplerState([In] ref D3D11_SAMPLER_DESC pSamplerDesc);
      void CreateQuery();
      void CreatePredicate();
      void CreateCounter();
      void CreateDeferredContext();
      void OpenSharedResource();
      void CheckFormatSupport();
      void CheckMultisampleQualityLevels();
      void CheckCounterInfo();
      void CheckCounter();
      void CheckFeatureSupport();
      void GetPrivateData();
      void SetPrivateData();
      void SetPrivateDataInterface();
      void GetFeatureLevel();
      void GetCreationFlags();
      /// <summary>
      /// Keeps the raw HRESULT so the reason code can be read without it being thrown.
      /// </summary>
      [MethodImpl(MethodImplOptions.PreserveSig)]
      uint GetDeviceRemovedReason();
      ID3D11DeviceContext GetImmediateContext();
      void SetExceptionMode();
      void GetExceptionMode();
    }

    public struct D3D11_BOX
    {
      public int left;
      public int top;
      public int front;
      public int right;
      public int bottom;
      public int back;
    }

    public struct D3D11_VIEWPORT
    {
      public float TopLeftX;
      public float TopLeftY;
      public float Width;
      public float Height;
      public float MinDepth;
      public float MaxDepth;
    }

    public struct D3D11_SHADER_RESOURCE_VIEW_DESC
    {
      public DirectXNative.DXGI_FORMAT Format;
      public DirectXNative.D3D11_SRV_DIMENSION ViewDimension;
      public int MostDetailedMip;
      public int MipLevels;
    }

    public struct D3D11_SUBRESOURCE_DATA
    {
      public IntPtr pSysMem;
      public int SysMemPitch;
      public int SysMemSlicePitch;
    }
    /// <summary>
    /// The four border color floats stand for the native float[4] array, laid out inline in the
    /// same order.
    /// </summary>
    public struct D3D11_SAMPLER_DESC
    {
      public int Filter;
      public int AddressU;
      public int AddressV;
      public int AddressW;
      public float MipLODBias;
      public int MaxAnisotropy;
      public int ComparisonFunc;
      public float BorderColor1;
      public float BorderColor2;
      public float BorderColor3;
      public float BorderColor4;
      public float MinLOD;
      public float MaxLOD;
    }
  }

  /// <summary>
  /// A modal dialog with one button per text. After closing, ClickedButtonIndex tells which button
  /// was pressed.
  /// </summary>
  public class MessageBoxForm : BaseForm
  {
    /// <summary>
    /// Stays -1 when the dialog closes without a button click, such as through the title-bar close.
    /// </summary>
    public int ClickedButtonIndex { get; private set; }

    public MessageBoxForm(Icon[] icons, string title, string message, IEnumerable<string> buttonTexts)
    {
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MinimizeBox = false;
      MaximizeBox = false;

      Icons = icons;
      Text = title;
      // The minimum size keeps a short message or a single button from shrinking the dialog too
      // small, while AutoSize lets it grow for longer text.
      MinimumSize = new Size(390, 140);
      StartPosition = FormStartPosition.CenterParent;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      ClickedButtonIndex = -1;

      Controls.AddRange
      (
        new Control[]
        {
          new Panel { Dock = DockStyle.Fill, BackColor = SystemColors.Window, Padding = new Padding(15), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink }.WithChildren
          (
            new Label { Dock = DockStyle.Fill, Text = message, AutoSize = true }
          ),
          new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = SystemColors.ControlLight },
          new Panel { Dock = DockStyle.Bottom, Height = 42, BackColor = SystemColors.Control }.WithChildren
          (
            buttonTexts.Select<string, Control>
            (
              a => new Panel { Dock = DockStyle.Right, Padding = new Padding(0, 6, 6, 6), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink }.WithChildren
              (
                new Button { Dock = DockStyle.Right, Text = a, MinimumSize = new Size(80, 0), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink }
              )
            )
          )
        }
      );

      // Buttons are collected after all controls are added. The index reported later is a position
      // in this array, so it depends on the enumeration order of GetAllControls.
      var allButtons = this.GetAllControls().OfType<Button>().ToArray();

      // With no button texts, both Accept and Cancel stay null, and Enter and Esc do nothing.
      AcceptButton = allButtons.FirstOrDefault();
      // Esc acts like the last button, so the last text should be the cancelling choice.
      CancelButton = allButtons.LastOrDefault();

      EventHandler clickHandler = delegate(object sender, EventArgs e)
      {
        // The index is looked up from the sender so that one shared handler serves every button.
        ClickedButtonIndex = Array.IndexOf(allButtons, sender);

        Close();
      };

      allButtons.ForEach(a => a.Click += clickHandler);
    }
  }
}
