using System;
using System.Runtime.InteropServices;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// The Direct3D 11 objects that are only created and handed back to the device context, so
  /// none of their own methods are declared.
  /// </summary>
  public partial class DirectXNative
  {
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("e4819ddc-4cf0-4025-bd26-5de82a3e07b7")]
    public interface ID3D11InputLayout
    {
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("ea82e40d-51dc-4f33-93d4-db7c9125ae8c")]
    public interface ID3D11PixelShader
    {
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("dfdba067-0b8d-4865-875b-d7b4516cc164")]
    public interface ID3D11RenderTargetView
    {
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("da6fea51-564c-4487-9810-f0d0f9b4e3a5")]
    public interface ID3D11SamplerState
    {
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("b0e06fe0-8192-4e1a-b1ca-36d7414710b2")]
    public interface ID3D11ShaderResourceView
    {
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("3b301d64-d678-4289-8897-22f8928b72f3")]
    public interface ID3D11VertexShader
    {
    }
  }
}
