using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Proxy builder that calls each function through its address in a loaded native library, with
    /// the calli instruction and the C calling convention. A function the library does not export
    /// throws EntryPointNotFoundException when called, as a P/Invoke method would.
    /// </summary>
    public class CalliProxyBuilder : ProxyBuilder
    {
        readonly INativeLibrary nativeLibrary;

        public CalliProxyBuilder(INativeLibrary nativeLibrary)
        {
            this.nativeLibrary = nativeLibrary.AssertArgumentNonNull();
        }

        protected override void EmitCallInstructions(TypeBuilder typeBuilder, ILGenerator methodILGenerator, MethodInfo methodInfo, Type[] parameterTypes)
        {
            var address = this.nativeLibrary.TryGetProcedureAddress(methodInfo.Name);

            if (address == IntPtr.Zero)
            {
                foreach (var parameterType in parameterTypes)
                    methodILGenerator.Emit(OpCodes.Pop);

                methodILGenerator.Emit(OpCodes.Ldstr, methodInfo.Name);
                methodILGenerator.EmitCall(OpCodes.Call, typeof(CalliProxyBuilder).GetMethod("ThrowEntryPointNotFound"), null);

                if (methodInfo.ReturnType != typeof(void))
                    methodILGenerator.Emit(OpCodes.Ldloc, methodILGenerator.DeclareLocal(methodInfo.ReturnType));

                return;
            }

            if (IntPtr.Size == 8)
                methodILGenerator.Emit(OpCodes.Ldc_I8, address.ToInt64());
            else
                methodILGenerator.Emit(OpCodes.Ldc_I4, address.ToInt32());

            methodILGenerator.Emit(OpCodes.Conv_I);
            methodILGenerator.EmitCalli(OpCodes.Calli, CallingConvention.Cdecl, methodInfo.ReturnType, parameterTypes);
        }

        public static void ThrowEntryPointNotFound(string procedureName)
        {
            throw new EntryPointNotFoundException("Unable to find entry point '" + procedureName + "' in native library.");
        }
    }
}
