// The native objects that the host's virtual machine holds, and the module's own call and
// conversion records. An object has no managed fields: its first 8 bytes are the slot of the
// GCHandle of its managed target, reached by casting its pointer to the handle type of that target.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct StringHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct StreamHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct InstanceHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AssemblyHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ConstructorHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct FieldHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct MethodHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ModuleHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ParameterHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct PropertyHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct TypeHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ModulesHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CDotNetAssembly
{
}

[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct CDotNetType
{
}

[StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct CDotNetMethod
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CDotNetConstructor
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CDotNetField
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CDotNetInstance
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CDotNetModule
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CDotNetParameter
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CDotNetProperty
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CDotNetStream
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CDotNetLoader
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CDotNetExecution
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IDotNetAssembly
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IDotNetMethod
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IDotNetInstance
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CDotNetFinder
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CAssemblyInfo
    {
    }
}

// A call: its method's name and its stacked arguments.
internal unsafe struct STMethodeDotNet
{
    internal sbyte* m_pszNom;
    internal CSLevel* m_pclPile;
    internal int m_nNbParamPile;
}

// What a conversion hands on.
internal unsafe struct STOperationDotNet
{
    internal IVMExterne* m_piVM;
    internal CXError* m_pclError;
}

namespace CrtSupport
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct LanguageSupport
    {
    }

    internal static class Progress
    {
        internal enum State
        {
            NotStarted,
            Started,
            Finished
        }
    }
}
