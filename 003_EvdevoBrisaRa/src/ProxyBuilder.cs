using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Builds at run time a class that implements an interface of native functions: each method
    /// loads its arguments and lets the subclass emit the call to the function of the same name.
    /// </summary>
    public abstract class ProxyBuilder
    {
        static readonly ModuleBuilder moduleBuilder = AppDomain.CurrentDomain
            .DefineDynamicAssembly(new AssemblyName("NativeProxies"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("NativeProxies");

        public object BuildProxy(Type interfaceType)
        {
            lock (moduleBuilder)
            {
                var typeBuilder = moduleBuilder.DefineType(interfaceType.Name + "Proxy" + Guid.NewGuid().ToString("N"), TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Class);
                typeBuilder.AddInterfaceImplementation(interfaceType);

                foreach (var methodInfo in interfaceType.GetMethods())
                {
                    var parameterTypes = Array.ConvertAll(methodInfo.GetParameters(), p => p.ParameterType);
                    var methodBuilder = typeBuilder.DefineMethod(methodInfo.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.Final | MethodAttributes.NewSlot, methodInfo.ReturnType, parameterTypes);
                    var ilGenerator = methodBuilder.GetILGenerator();

                    for (int i = 0; i < parameterTypes.Length; i++)
                        ilGenerator.Emit(OpCodes.Ldarg, (short)(i + 1));

                    this.EmitCallInstructions(typeBuilder, ilGenerator, methodInfo, parameterTypes);
                    ilGenerator.Emit(OpCodes.Ret);
                    typeBuilder.DefineMethodOverride(methodBuilder, methodInfo);
                }

                return Activator.CreateInstance(typeBuilder.CreateType());
            }
        }

        /// <summary>
        /// The arguments are on the stack; the emitted code leaves the function's result there.
        /// </summary>
        protected abstract void EmitCallInstructions(TypeBuilder typeBuilder, ILGenerator methodILGenerator, MethodInfo methodInfo, Type[] parameterTypes);
    }
}
