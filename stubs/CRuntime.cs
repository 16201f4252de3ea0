// Stand-in for the C runtime that a mixed C++ module links: its heap, its native startup state and
// its exit callbacks. There is no DllMain here, so no load reason is ever recorded.
global using static CRuntime;
using System;
using System.Runtime.InteropServices;

internal enum __enative_startup_state
{
    __uninitialized,
    __initializing,
    __initialized
}

internal static unsafe class CRuntime
{
    internal static __enative_startup_state __native_startup_state;

    internal static uint __native_dllmain_reason = uint.MaxValue;

    internal static uint __native_vcclrit_reason = uint.MaxValue;

    internal static void* @new(ulong size)
    {
        return Marshal.AllocHGlobal((IntPtr)(long)size).ToPointer();
    }

    internal static void delete(void* p)
    {
        Marshal.FreeHGlobal(new IntPtr(p));
    }

    // This runtime has both per-process and native startup.
    internal static bool HasPrimaryStartup()
    {
        return true;
    }

    internal static bool HasSecondaryStartup()
    {
        return true;
    }

    internal static void _app_exit_callback()
    {
        Console.Out.Flush();
    }

    internal static void _exit_callback()
    {
        Console.Out.Flush();
    }

    internal static void _cexit()
    {
        Console.Out.Flush();
        Console.Error.Flush();
    }
}
