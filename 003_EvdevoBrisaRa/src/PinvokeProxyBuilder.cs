using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Evdevo.BrisaRa {
    ///<summary>
    /// P/Invoke proxy builder using a library name or path.
    /// </summary>
    public class PinvokeProxyBuilder : ProxyBuilder {
        //stores library name or path
        string libraryNameOrPath;

        ///<summary>
        /// Constructor of P/Invoke proxy builder.
        ///</summary>
        ///<param name="libraryNameOrPath">Library name or library path.</param>
        public PinvokeProxyBuilder(string libraryNameOrPath) {
            // The library is only named here; nothing loads it until a generated proxy method
            // first calls the native function, so a wrong name or path fails at that call, not at
            // construction.
            this.libraryNameOrPath = Extensions.AssertArgumentNonNull(libraryNameOrPath);
        }

        ///<summary>
        /// Overrides <b>EmitCallInstructions</b> of ProxyBuilder.
        /// Declares a P/Invoke method for the target function and emits a call to it.
        ///</summary>
        ///<param name="typeBuilder">The builder of the proxy type that receives the P/Invoke method.</param>
        ///<param name="methodILGenerator">The IL generator of the proxy method body.</param>
        ///<param name="methodInfo">The interface method; its <b><i>name</i></b> is used as the entry point of the native function.</param>
        ///<param name="parameterTypes">The parameter types of the native function.</param>
        protected override void EmitCallInstructions(TypeBuilder typeBuilder, ILGenerator methodILGenerator, MethodInfo methodInfo, Type[] parameterTypes) {           
            //name for the p/invoke method is {methodinfo.name} + "PInvoke"
            MethodBuilder pInvokeMethod =
                typeBuilder.DefinePInvokeMethod(name: methodInfo.Name + "PInvoke",
                //library name or library path set in PinvokeProxyBuilder constructor
                dllName: libraryNameOrPath,                                                                                
                //entrypoint - target function in library is defined as name in interface
                entryName: methodInfo.Name,                                         
                //p/invoke is private, static and must be PinvokeImpl                           
                attributes: MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.PinvokeImpl, 
                //conventions for p/invoke does not want implicit this so calling conventions is standard
                callingConvention: CallingConventions.Standard,                                                                        
                returnType: methodInfo.ReturnType,
                parameterTypes: parameterTypes,
                //native calling convention of the target function is winapi
                nativeCallConv: System.Runtime.InteropServices.CallingConvention.Winapi,                                               
                //character set chosen automatically by the platform
                nativeCharSet: System.Runtime.InteropServices.CharSet.Auto);                             

            //set this implementation flags as well...
            pInvokeMethod.SetImplementationFlags(pInvokeMethod.GetMethodImplementationFlags()|MethodImplAttributes.PreserveSig);

            //emit the p/invoke call instruction to the il methodbody for the specific interface created
            methodILGenerator.EmitCall(OpCodes.Call, pInvokeMethod, null);
        }
    }
}
