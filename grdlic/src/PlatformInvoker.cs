/*
 * Binds a native function chosen at run time: the constructor emits a fresh dynamic assembly
 * holding one static P/Invoke method for the given entry point, library path, signature, calling
 * convention and character set, and Invoke calls it by reflection, turning a missing library, a
 * missing entry point or any other exception into a Status value instead of throwing.
 */
namespace grdlic
{
	public sealed class PlatformInvoker
	{
		System.Reflection.MethodInfo m_method;
		public PlatformInvoker(string entryPoint, string dllName, System.Type returnType, System.Type[] paramTypes, System.Runtime.InteropServices.CallingConvention callingConvention, System.Runtime.InteropServices.CharSet charSet)
		{
			System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName("PlatformInvoker_" + entryPoint);
			System.Reflection.Emit.AssemblyBuilder assemblyBuilder = System.AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, System.Reflection.Emit.AssemblyBuilderAccess.Run);
			System.Reflection.Emit.ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule(assemblyName.Name);
			System.Reflection.Emit.TypeBuilder typeBuilder = moduleBuilder.DefineType("NativeMethods", System.Reflection.TypeAttributes.Public | System.Reflection.TypeAttributes.Abstract | System.Reflection.TypeAttributes.Sealed);
			System.Reflection.Emit.MethodBuilder methodBuilder = typeBuilder.DefinePInvokeMethod(entryPoint, dllName, System.Reflection.MethodAttributes.Public | System.Reflection.MethodAttributes.Static | System.Reflection.MethodAttributes.PinvokeImpl, System.Reflection.CallingConventions.Standard, returnType, paramTypes, callingConvention, charSet);
			// PreserveSig keeps the native return value as the method's result instead of mapping
			// it to an exception.
			methodBuilder.SetImplementationFlags(methodBuilder.GetMethodImplementationFlags() | System.Reflection.MethodImplAttributes.PreserveSig);
			m_method = typeBuilder.CreateType().GetMethod(entryPoint);
		}

		public object Invoke(object[] args)
		{
			try
			{
				// P/Invoke loads the library and resolves the entry point on first call, so a
				// wrong path surfaces here rather than in the constructor; callers must allow for
				// a Status result whatever returnType is.
				return m_method.Invoke(null, args);
			}
			catch (System.Reflection.TargetInvocationException e)
			{
				if (e.InnerException is System.DllNotFoundException)
				{
					return Status.DLL_NOT_FOUND;
				}

				if (e.InnerException is System.EntryPointNotFoundException)
				{
					return Status.FUNCTION_NOT_FOUND;
				}

				return Status.MANAGE_ERROR;
			}
			catch (System.Exception)
			{
				return Status.MANAGE_ERROR;
			}
		}
	}
}
