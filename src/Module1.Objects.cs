/*
 * Provides the module's start and exit hooks and the native records that wrap managed objects.
 * Loading the class runs its static constructor, which puts a context handle in a LanguageSupport
 * block, runs the guarded entry and then hands the context to FreeContextHandle, even when the
 * entry throws. RegisterExitHandler resets the shared exit and progress fields, records which
 * startups it performed, and subscribes OnAppDomainExit before it raises appExitPending. Each
 * Construct method puts a managed target in the first slot of a block that the caller allocated
 * and returns that same pointer, and each Destruct method passes the block to the matching Free
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using CrtSupport;

internal partial class Module1
{
    internal static int appExitPending;

    internal static int exitGuard;

    internal static int activeDomainCount;

    internal static bool finalizeFlag;

    internal static bool primaryStartupDone;

    internal static bool secondaryStartupDone;

    internal static bool nativeStartupOwned;

    internal static Progress.State primaryProgress;

    internal static Progress.State secondaryProgress;

    internal static Progress.State tertiaryProgress;

    internal static Progress.State quaternaryProgress;

    // The module's start, as a mixed module starts when it is loaded.
    static unsafe Module1()
    {
        // The block is 8 bytes, and the next line fills it with a GCHandle's value, so the block
        // is the handle's slot that RunGuardedEntry and FreeContextHandle receive.
        LanguageSupport languageSupport;
        *(long*)&languageSupport = ((IntPtr)GCHandle.Alloc(null)).ToInt64();
        // The try/finally sends the context to FreeContextHandle whether RunGuardedEntry returns
        // or throws, so a failed start still releases the context.
        try
        {
            RunGuardedEntry(&languageSupport);
        }
        finally
        {
            FreeContextHandle(&languageSupport);
        }
    }

    internal static unsafe void RegisterExitHandler(LanguageSupport* support)
    {
        // Every exit and progress field goes back to its start value before the startup checks, so
        // a second registration begins from the same state as the first.
        ClearAppExitPending();
        ClearExitGuard();
        ResetFinalizeFlag();
        ResetPrimaryProgress();
        ResetSecondaryProgress();
        ResetTertiaryProgress();
        ResetQuaternaryProgress();
        // The startup that RunExitCleanup undoes.
        if (IsUnknownDllReason() && NeedsStartupCleanup())
        {
            primaryStartupDone = HasPrimaryStartup();
            // The native state is claimed only while it is still uninitialized; nativeStartupOwned
            // then records that this module moved it to initialized, not that it found it already
            // set.
            if (HasSecondaryStartup() && __native_startup_state == __enative_startup_state.__uninitialized)
            {
                __native_startup_state = __enative_startup_state.__initialized;
                nativeStartupOwned = true;
                secondaryStartupDone = true;
            }
        }
        // One handler serves both process exit and domain unload. A handler added later, as in
        // Host.Main, runs after this one.
        AppDomain.CurrentDomain.ProcessExit += OnAppDomainExit;
        AppDomain.CurrentDomain.DomainUnload += OnAppDomainExit;
        // appExitPending is raised only after both handlers are subscribed.
        appExitPending = 1;
    }

    internal static unsafe void ReleaseDestructorSemaphore()
    {
        RunExitCleanup(null);
    }

    internal static void ReportStartupFailure(string message, Exception innerException)
    {
        // Always throws, and it keeps the original failure as the inner exception.
        throw new Exception(message, innerException);
    }

    internal static void ReportNestedException(Exception innerException, Exception nestedException)
    {
        // The new exception takes the nested exception's message, or a null message when
        // nestedException is null, and keeps innerException as its cause.
        throw new Exception(nestedException?.Message, innerException);
    }

    internal static unsafe CDotNetLoader* ConstructDotNetLoader(CDotNetLoader* loader)
    {
        // The loader's own slot holds an assembly handle. The returned pointer is the argument
        // itself, so the call can wrap an @new allocation directly.
        AllocAssemblyHandle((AssemblyHandle*)loader);
        return loader;
    }

    internal static unsafe CDotNetFinder* ConstructDotNetFinder(CDotNetFinder* finder)
    {
        // The finder's target is a fresh empty list of directory paths. AddDirectory and Host.Main
        // later read it back by casting the target.
        SetInstanceTarget(AllocInstanceHandle((InstanceHandle*)finder), new List<string>());
        return finder;
    }

    internal static unsafe CDotNetType* ConstructDotNetType(CDotNetType* dotNetType, Type pType)
    {
        AllocTypeHandle((TypeHandle*)dotNetType, pType);
        return dotNetType;
    }

    internal static unsafe CDotNetMethod* ConstructDotNetMethod(CDotNetMethod* method, MethodInfo pMethodInfo)
    {
        SetMethodTarget(AllocMethodHandle((MethodHandle*)method), pMethodInfo);
        return method;
    }

    internal static unsafe Type FindPublicType(CDotNetAssembly* assembly, sbyte* pszTypeName)
    {
        // Assembly.GetType returns null for a name that it does not find, and the visibility check
        // that follows drops non-public types, so the caller gets null in both cases.
        Type type = GetAssemblyTarget((AssemblyHandle*)assembly).GetType(ReadAnsiString(pszTypeName));
        if (type == null || !type.IsVisible)
        {
            return null;
        }
        return type;
    }

    internal static unsafe MethodInfo[] GetMethodCache(CDotNetType* dotNetType)
    {
        // Type.GetMethods returns the public instance and static methods, inherited ones included,
        // in no guaranteed order, so an index into this array is only stable within one returned
        // array.
        return GetTypeTarget((TypeHandle*)dotNetType).GetMethods();
    }

    internal static unsafe int CompareDotNetInstances(IDotNetInstance* piObj1, IDotNetInstance* piObj2)
    {
        // object.Equals counts two null targets as equal and otherwise calls the first target's
        // Equals. With Greeter's Equals, two separate Greeter("Ada", 36) objects give 1, and Ada
        // against Bob gives 0.
        if (object.Equals(GetInstanceTarget((InstanceHandle*)piObj1), GetInstanceTarget((InstanceHandle*)piObj2)))
        {
            return 1;
        }
        return 0;
    }

    internal static unsafe void AddDirectory(CDotNetFinder* finder, string path, bool bSubDirectories, bool bAtEnd)
    {
        List<string> directories = (List<string>)GetInstanceTarget((InstanceHandle*)finder);
        List<string> added = new List<string>();
        // A relative path resolves against the current directory, so stored entries are absolute.
        // Duplicates are not filtered.
        added.Add(Path.GetFullPath(path));
        if (bSubDirectories)
        {
            // Directory.GetDirectories walks every level below the path and throws if the path
            // does not exist, but only when subdirectories are wanted.
            added.AddRange(Directory.GetDirectories(added[0], "*", SearchOption.AllDirectories));
        }
        // The whole block goes in at one position, so the order is kept. For example, adding p
        // with subdirectory p/a at the front of [x] gives [p, p/a, x].
        directories.InsertRange(bAtEnd ? directories.Count : 0, added);
    }

    internal static unsafe void DestructAssembly(CDotNetAssembly* assembly)
    {
        FreeAssemblyHandle((AssemblyHandle*)assembly);
    }

    internal static unsafe void DestructAssemblyInfo(CDotNetFinder.CAssemblyInfo* info)
    {
        // An assembly-info record is released through the assembly handle type, like a
        // CDotNetAssembly.
        FreeAssemblyHandle((AssemblyHandle*)info);
    }

    internal static unsafe void DestructConstructor(CDotNetConstructor* constructor)
    {
        FreeConstructorHandle((ConstructorHandle*)constructor);
    }

    internal static unsafe void DestructField(CDotNetField* field)
    {
        FreeFieldHandle((FieldHandle*)field);
    }

    internal static unsafe void DestructInstance(CDotNetInstance* instance)
    {
        FreeInstanceHandle((InstanceHandle*)instance);
    }

    internal static unsafe void DestructMethod(CDotNetMethod* method)
    {
        FreeMethodHandle((MethodHandle*)method);
    }

    internal static unsafe void DestructModule(CDotNetModule* module)
    {
        FreeModuleHandle((ModuleHandle*)module);
    }

    internal static unsafe void DestructParameter(CDotNetParameter* parameter)
    {
        FreeParameterHandle((ParameterHandle*)parameter);
    }

    internal static unsafe void DestructProperty(CDotNetProperty* property)
    {
        FreePropertyHandle((PropertyHandle*)property);
    }
}
