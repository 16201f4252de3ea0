/*
 * Bridges native code and .NET reflection objects for a module that mixes native and managed code.
 * Native structures reach managed objects through a GCHandle whose IntPtr is stored as a 64-bit
 * value in the structure's first eight bytes. An Alloc helper creates the handle, Set and Get
 * replace or read its target, and Free releases it and zeroes the slot, so a slot must be
 * allocated before it is set or read. Destroy helpers run a native destructor and free the block
 * when flag bit 0 is set, Release helpers do both for non-null pointers, and Create helpers
 * allocate and construct blocks, deleting them if construction throws. Shared static counters and
 * flags track module startup and application-domain exit, while conversion helpers carry strings,
 * dates, decimals and type codes between the two sides.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Diagnostics;
using CrtSupport;

internal partial class Module1
{
    /// <summary>
    /// Returns true when the recorded entry reason is unset (uint.MaxValue), when the other reason
    /// has been set, or when the entry reason is neither 0 nor 1. Example: entry reason 1 with the
    /// other reason still at uint.MaxValue gives false, and entry reason 2 gives true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsUnknownDllReason()
    {
        if (__native_dllmain_reason == uint.MaxValue)
        {
            return true;
        }
        if (__native_vcclrit_reason != uint.MaxValue)
        {
            return true;
        }
        return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
    }

    /// <summary>
    /// Returns 0 whatever the cookie holds; the only other work is a GC.KeepAlive call on a boxed
    /// constant.
    /// </summary>
    internal static unsafe int KeepObjectAlive(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// True while startup work is outstanding. Either the primary part exists and has not
    /// completed, or the secondary part exists, has not completed and the native startup state is
    /// still uninitialized. RunExitCleanup clears both done flags, so after it runs this can report
    /// true again.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsStartupCleanup()
    {
        return (HasPrimaryStartup() && !primaryStartupDone) || (HasSecondaryStartup() && !secondaryStartupDone && __native_startup_state == __enative_startup_state.__uninitialized);
    }

    /// <summary>
    /// With appExitPending at zero, OnAppDomainExit returns at once without touching the domain
    /// count or the guard.
    /// </summary>
    internal static void ClearAppExitPending()
    {
        appExitPending = 0;
    }

    /// <summary>
    /// exitGuard is the flag OnAppDomainExit takes with Interlocked.Exchange; once it is cleared
    /// here, the next exit event can run the callback again.
    /// </summary>
    internal static void ClearExitGuard()
    {
        exitGuard = 0;
    }

    internal static void ResetFinalizeFlag()
    {
        finalizeFlag = false;
    }

    /// <summary>
    /// Progress.State.NotStarted is the starting value for each of the four progress fields reset
    /// here and in the three helpers below.
    /// </summary>
    internal static void ResetPrimaryProgress()
    {
        primaryProgress = Progress.State.NotStarted;
    }

    internal static void ResetSecondaryProgress()
    {
        secondaryProgress = Progress.State.NotStarted;
    }

    internal static void ResetTertiaryProgress()
    {
        tertiaryProgress = Progress.State.NotStarted;
    }

    internal static void ResetQuaternaryProgress()
    {
        quaternaryProgress = Progress.State.NotStarted;
    }

    internal static void InvokeAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit callback, then marks both startup parts as not done. Native teardown through
    /// _cexit happens only when nativeStartupOwned is set. The startup state then returns to
    /// uninitialized and ownership is dropped, so a second call does not run _cexit again. Returns
    /// 0 whatever the cookie holds.
    /// </summary>
    internal static unsafe int RunExitCleanup(void* cookie)
    {
        _exit_callback();
        primaryStartupDone = false;
        if (nativeStartupOwned)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            nativeStartupOwned = false;
        }
        secondaryStartupDone = false;
        return 0;
    }

    /// <summary>
    /// Exit handler for an application domain. It does nothing unless an exit is pending, and
    /// Interlocked.Exchange lets only the first caller past exitGuard, so the callback runs at most
    /// once until ClearExitGuard. The count is decremented before the callback, so it is already
    /// lowered if the callback throws. The destructor semaphore is released after the callback, and
    /// only by the call that brought the count to zero. Example: with two active domains this takes
    /// the count to 1 and leaves the semaphore alone.
    /// </summary>
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void OnAppDomainExit(object source, EventArgs arguments)
    {
        if (appExitPending == 0 || Interlocked.Exchange(ref exitGuard, 1) != 0)
        {
            return;
        }
        bool bLastDomain = Interlocked.Decrement(ref activeDomainCount) == 0;
        _app_exit_callback();
        if (bLastDomain)
        {
            ReleaseDestructorSemaphore();
        }
    }

    /// <summary>
    /// Undoes the domain count raised in RunGuardedEntry: decrements, runs the exit callback and,
    /// if the count reached zero, releases the destructor semaphore. Anything the callback throws
    /// is caught and reported together with the original failure, so the method itself returns
    /// normally. innerException is null when the original failure was not an Exception.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void HandleExitFailure(LanguageSupport* support, Exception innerException)
    {
        try
        {
            bool bLastDomain = Interlocked.Decrement(ref activeDomainCount) == 0;
            InvokeAppExitCallback();
            if (bLastDomain)
            {
                ReleaseDestructorSemaphore();
            }
            return;
        }
        catch (Exception ex)
        {
            ReportNestedException(innerException, ex);
            return;
        }
        catch
        {
            ReportNestedException(innerException, null);
            return;
        }
    }

    /// <summary>
    /// Counts this domain as active and registers the exit handler. On any failure the count is
    /// undone through HandleExitFailure if it had been raised. The failure is then reported with
    /// the message stored in the support block's string handle.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void RunGuardedEntry(LanguageSupport* support)
    {
        bool bIncremented = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // The message is stored before any step that can throw, so both catch blocks can read
            // it back with GetHandleMessage. The support pointer is read as a StringHandle, so its
            // first eight bytes must already hold an allocated GCHandle.
            SetHandleMessage((StringHandle*)support, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                // The increment sits in the finally of an empty try inside a constrained region,
                // so a thread abort cannot land between the increment and setting bIncremented.
                // Without this the count could be raised with nothing to undo it.
                Interlocked.Increment(ref activeDomainCount);
                bIncremented = true;
            }
            // If registration throws, the handlers below use bIncremented to undo the increment
            // through HandleExitFailure before reporting the failure.
            RegisterExitHandler(support);
        }
        catch (Exception ex)
        {
            if (bIncremented)
            {
                HandleExitFailure(support, ex);
            }
            ReportStartupFailure(GetHandleMessage((StringHandle*)support), ex);
        }
        catch
        {
            if (bIncremented)
            {
                HandleExitFailure(support, null);
            }
            ReportStartupFailure(GetHandleMessage((StringHandle*)support), null);
        }
    }

    /// <summary>
    /// Frees the GCHandle held in the support block's first eight bytes and zeroes that slot, so
    /// the block no longer refers to the freed handle.
    /// </summary>
    internal static unsafe void FreeContextHandle(LanguageSupport* support)
    {
        IntPtr value = new IntPtr(*(long*)support);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(long*)support = 0L;
    }

    /// <summary>
    /// Replaces the target of an already allocated handle without reallocating it. The same pointer
    /// is returned so a call can be nested around an Alloc call, as LoadAssemblyByFileName does.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe StringHandle* SetHandleMessage(StringHandle* handle, string NETMessage)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = NETMessage;
        return handle;
    }

    /// <summary>
    /// Casts the handle's target to string; a handle whose target was never set gives null, because
    /// the Alloc helpers create it with a null target.
    /// </summary>
    internal static unsafe string GetHandleMessage(StringHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (string)gCHandle.Target;
    }

    internal static void ThrowOutOfMemory()
    {
        throw new OutOfMemoryException();
    }

    /// <summary>
    /// The native text is read as ANSI and becomes the message of a plain Exception. A null pointer
    /// gives a null string, and the exception then uses its default message.
    /// </summary>
    internal static unsafe void ThrowNativeError(sbyte* pszErrorMsg)
    {
        throw new Exception(ReadAnsiString(pszErrorMsg));
    }

    /// <summary>
    /// Copies Assembly.Location, the path the assembly was loaded from, into the native string
    /// through WriteManagedString.
    /// </summary>
    internal static unsafe void WriteAssemblyPath(Assembly pCallingAssembly, CTString* clstrPath)
    {
        WriteManagedString(clstrPath, pCallingAssembly.Location);
    }

    /// <summary>
    /// Uses Exception.ToString, so the native text carries the exception type, message, inner
    /// exceptions and stack trace, not only the message.
    /// </summary>
    internal static unsafe void WriteExceptionText(CTString* pclWLError, Exception pEx)
    {
        WriteManagedString(pclWLError, pEx.ToString());
    }

    /// <summary>
    /// Stores the result of CreateDecimalValue as a 64-bit value in pVal and returns type code 13,
    /// which MapNativeTypeToSystem maps back to decimal.
    /// </summary>
    internal static unsafe ushort WriteDecimal(void* pVal, decimal stDecimal, IVMExterne* piVM)
    {
        *(long*)pVal = CreateDecimalValue(stDecimal, piVM);
        return 13;
    }

    /// <summary>
    /// Clears the target, then copies the calendar and clock parts one by one. Anything finer than
    /// a millisecond is not carried over, and neither is DateTimeKind. Example: 10:15:30.1234567
    /// arrives as 10:15:30 with 123 milliseconds.
    /// </summary>
    internal static unsafe void WriteDateTime(CDateTime* pclWLDateTime, ref DateTime pNetDateTime)
    {
        ClearDateTime((CDateTimeBase*)pclWLDateTime);
        SetYear((CDateTimeBase*)pclWLDateTime, pNetDateTime.Year);
        SetMonth((CDateTimeBase*)pclWLDateTime, pNetDateTime.Month);
        SetDay((CDateTimeBase*)pclWLDateTime, pNetDateTime.Day);
        SetHour((CDateTimeBase*)pclWLDateTime, pNetDateTime.Hour);
        SetMinute((CDateTimeBase*)pclWLDateTime, pNetDateTime.Minute);
        SetSecond((CDateTimeBase*)pclWLDateTime, pNetDateTime.Second);
        SetMillisecond((CDateTimeBase*)pclWLDateTime, pNetDateTime.Millisecond);
    }

    /// <summary>
    /// Builds a DateTime from the seven native parts. The constructor throws
    /// ArgumentOutOfRangeException when any part is out of range, such as month 0 or day 31 in a
    /// 30-day month. The boxed result has DateTimeKind.Unspecified.
    /// </summary>
    internal static unsafe object ReadDateTime(CDateTime* pclWLDateTime)
    {
        return new DateTime(GetYear((CDateTimeBase*)pclWLDateTime), GetMonth((CDateTimeBase*)pclWLDateTime), GetDay((CDateTimeBase*)pclWLDateTime), GetHour((CDateTimeBase*)pclWLDateTime), GetMinute((CDateTimeBase*)pclWLDateTime), GetSecond((CDateTimeBase*)pclWLDateTime), GetMillisecond((CDateTimeBase*)pclWLDateTime));
    }

    /// <summary>
    /// Converts to ANSI in an unmanaged buffer, hands that buffer to AssignCTString and frees it
    /// straight after, so the pointer is valid only during that call. Characters outside the
    /// current ANSI code page do not come through unchanged.
    /// </summary>
    internal static unsafe void WriteManagedString(CTString* clOut, string clIn)
    {
        sbyte* ptr = (sbyte*)Marshal.StringToHGlobalAnsi(clIn).ToPointer();
        AssignCTString(clOut, ptr);
        Marshal.FreeHGlobal(new IntPtr(ptr));
    }

    /// <summary>
    /// A null pointer gives null, not an empty string.
    /// </summary>
    internal static unsafe string ReadAnsiString(sbyte* pszIn)
    {
        return Marshal.PtrToStringAnsi(new IntPtr(pszIn));
    }

    /// <summary>
    /// Maps a native type code to the .NET type used for it. Codes 16, 18, 19 and 21 to 23 leave
    /// the switch and give string. Code 20, codes above 27 and code 0 give object. Several codes
    /// share a type: 10 and 13 give decimal, 5 and 14 give ulong, and 24 to 26 give DateTime.
    /// Example: 17 gives char, 22 gives string.
    /// </summary>
    internal static Type MapNativeTypeToSystem(ushort eType)
    {
        switch (eType)
        {
            case 16:
            case 18:
            case 19:
            case 21:
            case 22:
            case 23:
                break;
            case 0:
                return typeof(object);
            case 1:
                return typeof(bool);
            case 2:
                return typeof(byte);
            case 3:
                return typeof(ushort);
            case 4:
                return typeof(uint);
            case 5:
                return typeof(ulong);
            case 6:
                return typeof(sbyte);
            case 7:
                return typeof(short);
            case 8:
                return typeof(int);
            case 9:
                return typeof(long);
            case 10:
                return typeof(decimal);
            case 11:
                return typeof(float);
            case 12:
                return typeof(double);
            case 13:
                return typeof(decimal);
            case 14:
                return typeof(ulong);
            case 15:
                return typeof(IntPtr);
            case 17:
                return typeof(char);
            case 24:
            case 25:
            case 26:
                return typeof(DateTime);
            case 27:
                return typeof(TimeSpan);
            default:
                return typeof(object);
        }
        return typeof(string);
    }

    /// <summary>
    /// Reads the runtime type only for a non-null object; a null object is forwarded together with
    /// a null Type.
    /// </summary>
    internal static unsafe ushort ConvertObjectToVariant(object pObject, IVMExterne* piVM, CXError* pclError, void* pVal, int* pbSpecial)
    {
        Type type = null;
        if (pObject != null)
        {
            type = pObject.GetType();
        }
        return ConvertObjectToVariant(pObject, type, piVM, pclError, pVal, pbSpecial);
    }

    /// <summary>
    /// Gives null, not an exception, when the object is not an array.
    /// </summary>
    internal static Array AsArray(object pNetObject)
    {
        return pNetObject as Array;
    }

    /// <summary>
    /// Returns whatever object the instance handle targets, which is null until SetInstanceTarget
    /// has stored one.
    /// </summary>
    internal static unsafe object GetInstanceTarget(InstanceHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return gCHandle.Target;
    }

    internal static unsafe void ReleaseStream(CDotNetStream* stream)
    {
    }

    internal static unsafe int GetStreamInvalidSize(CDotNetStream* stream)
    {
        return int.MinValue;
    }

    /// <summary>
    /// Maps 0, 1 and 2 to Begin, Current and End. Any other value, negative ones included, falls
    /// back to Begin. Example: 5 gives SeekOrigin.Begin.
    /// </summary>
    internal static SeekOrigin ToSeekOrigin(int eMethod)
    {
        switch (eMethod)
        {
            case 0:
                return SeekOrigin.Begin;
            case 1:
                return SeekOrigin.Current;
            case 2:
                return SeekOrigin.End;
            default:
                return SeekOrigin.Begin;
        }
    }

    /// <summary>
    /// Creates a GCHandle with no target and stores its IntPtr in the block's first eight bytes,
    /// overwriting that slot. SetStreamTarget fills the target later, and FreeStreamHandle has to
    /// release the handle, since the garbage collector does not free a GCHandle.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe StreamHandle* AllocStreamHandle(StreamHandle* handle)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = intPtr.ToInt64();
        return handle;
    }

    /// <summary>
    /// Frees the handle and writes zero into the slot. Once no other reference holds the former
    /// target, it becomes collectable.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void FreeStreamHandle(StreamHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe StreamHandle* SetStreamTarget(StreamHandle* handle, Stream pStream)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = pStream;
        return handle;
    }

    /// <summary>
    /// The cast throws InvalidCastException if the target is not a Stream; a null target gives
    /// null.
    /// </summary>
    internal static unsafe Stream GetStreamTarget(StreamHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (Stream)gCHandle.Target;
    }

    /// <summary>
    /// Deletes the native assembly wrapper and ignores a null pointer. The same Release and Destroy
    /// pair repeats below for constructors, fields, methods, modules, parameters and properties.
    /// </summary>
    internal static unsafe void ReleaseAssembly(CDotNetAssembly* assembly)
    {
        if (assembly != null)
        {
            DestroyAssembly(assembly, 1u);
        }
    }

    /// <summary>
    /// Runs the destructor, then frees the memory only when bit 0 of deleteFlags is set. Example:
    /// flags 1 destroy and free, while flags 0 only destroy, for storage the caller still owns. The
    /// same address is returned even when the block has been freed.
    /// </summary>
    internal static unsafe void* DestroyAssembly(CDotNetAssembly* assembly, uint deleteFlags)
    {
        DestructAssembly(assembly);
        if ((deleteFlags & 1) != 0)
        {
            delete(assembly);
        }
        return assembly;
    }

    /// <summary>
    /// Gives null both when no public type with that name is found and when the allocation gives
    /// null.
    /// </summary>
    internal static unsafe CDotNetType* CreateDotNetType(CDotNetAssembly* assembly, sbyte* pszTypeName)
    {
        Type type = FindPublicType(assembly, pszTypeName);
        if (type == null)
        {
            return null;
        }
        // bConstructed makes the finally delete the block only when the constructor throws, and
        // an allocation that returns null simply gives null.
        CDotNetType* ptr = (CDotNetType*)@new((ulong)sizeof(CDotNetType));
        bool bConstructed = false;
        try
        {
            CDotNetType* result;
            if (ptr != null)
            {
                result = ConstructDotNetType(ptr, type);
                bConstructed = true;
            }
            else
            {
                result = null;
                bConstructed = true;
            }
            return result;
        }
        finally
        {
            if (!bConstructed)
            {
                delete(ptr);
            }
        }
    }

    /// <summary>
    /// Gives 1 when FindPublicType finds the name and 0 otherwise.
    /// </summary>
    internal static unsafe int HasTypeName(CDotNetAssembly* assembly, sbyte* pszTypeName)
    {
        if (FindPublicType(assembly, pszTypeName) == null)
        {
            return 0;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static unsafe AssemblyHandle* AllocAssemblyHandle(AssemblyHandle* handle)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = intPtr.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeAssemblyHandle(AssemblyHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe AssemblyHandle* SetAssemblyTarget(AssemblyHandle* handle, Assembly pAssembly)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = pAssembly;
        return handle;
    }

    internal static unsafe Assembly GetAssemblyTarget(AssemblyHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (Assembly)gCHandle.Target;
    }

    /// <summary>
    /// Reads the same slot as GetAssemblyTarget. LoadAssemblyByFileName calls it on the loader,
    /// whose first eight bytes TryLoadFullPath has just filled.
    /// </summary>
    internal static unsafe Assembly GetLoadedAssembly(AssemblyHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (Assembly)gCHandle.Target;
    }

    /// <summary>
    /// Unlike most Alloc helpers, this one and AllocTypeHandle store the target when the handle is
    /// created, so no Set call is needed before reading.
    /// </summary>
    internal static unsafe ModulesHandle* AllocModulesHandle(ModulesHandle* handle, Module[] pModules)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(pModules);
        *(long*)handle = intPtr.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeModulesHandle(ModulesHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe ModulesHandle* SetModulesTarget(ModulesHandle* handle, Module[] pModules)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = pModules;
        return handle;
    }

    internal static unsafe Module[] GetModulesTarget(ModulesHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (Module[])gCHandle.Target;
    }

    /// <summary>
    /// Performs the same read as GetModulesTarget.
    /// </summary>
    internal static unsafe Module[] GetModulesArray(ModulesHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (Module[])gCHandle.Target;
    }

    internal static unsafe void ReleaseConstructor(CDotNetConstructor* constructor)
    {
        if (constructor != null)
        {
            DestroyConstructor(constructor, 1u);
        }
    }

    internal static unsafe void* DestroyConstructor(CDotNetConstructor* constructor, uint deleteFlags)
    {
        DestructConstructor(constructor);
        if ((deleteFlags & 1) != 0)
        {
            delete(constructor);
        }
        return constructor;
    }

    [DebuggerStepThrough]
    internal static unsafe ConstructorHandle* AllocConstructorHandle(ConstructorHandle* handle)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = intPtr.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeConstructorHandle(ConstructorHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe ConstructorHandle* SetConstructorTarget(ConstructorHandle* handle, ConstructorInfo pConstructorInfo)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = pConstructorInfo;
        return handle;
    }

    internal static unsafe ConstructorInfo GetConstructorTarget(ConstructorHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (ConstructorInfo)gCHandle.Target;
    }

    /// <summary>
    /// The three execution getters return fixed numbers and never read the execution pointer.
    /// </summary>
    internal static unsafe int GetExecutionMajorVersion(CDotNetExecution* execution)
    {
        return 3;
    }

    internal static unsafe int GetExecutionMinorVersion(CDotNetExecution* execution)
    {
        return 3;
    }

    internal static unsafe int GetExecutionOpCount(CDotNetExecution* execution)
    {
        return 20;
    }

    /// <summary>
    /// Forwards to CompareDotNetInstances; the execution pointer takes no part in the result.
    /// </summary>
    internal static unsafe int CompareInstances(CDotNetExecution* execution, IDotNetInstance* piObj1, IDotNetInstance* piObj2)
    {
        return CompareDotNetInstances(piObj1, piObj2);
    }

    internal static unsafe void ReleaseField(CDotNetField* field)
    {
        if (field != null)
        {
            DestroyField(field, 1u);
        }
    }

    internal static unsafe void* DestroyField(CDotNetField* field, uint deleteFlags)
    {
        DestructField(field);
        if ((deleteFlags & 1) != 0)
        {
            delete(field);
        }
        return field;
    }

    [DebuggerStepThrough]
    internal static unsafe FieldHandle* AllocFieldHandle(FieldHandle* handle)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = intPtr.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeFieldHandle(FieldHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe FieldHandle* SetFieldTarget(FieldHandle* handle, FieldInfo pFieldInfo)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = pFieldInfo;
        return handle;
    }

    internal static unsafe FieldInfo GetFieldTarget(FieldHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (FieldInfo)gCHandle.Target;
    }

    internal static unsafe void* DestroyAssemblyInfo(CDotNetFinder.CAssemblyInfo* info, uint deleteFlags)
    {
        DestructAssemblyInfo(info);
        if ((deleteFlags & 1) != 0)
        {
            delete(info);
        }
        return info;
    }

    /// <summary>
    /// Reads the directory as ANSI and adds it to the finder with the flags false and true. Every
    /// path that does not throw returns 1.
    /// </summary>
    internal static unsafe int AddSearchDirectory(CDotNetFinder* finder, sbyte* pszDir)
    {
        string path = ReadAnsiString(pszDir);
        AddDirectory(finder, path, false, true);
        return 1;
    }

    internal static unsafe void* DestroyInstance(CDotNetInstance* instance, uint deleteFlags)
    {
        DestructInstance(instance);
        if ((deleteFlags & 1) != 0)
        {
            delete(instance);
        }
        return instance;
    }

    [DebuggerStepThrough]
    internal static unsafe InstanceHandle* AllocInstanceHandle(InstanceHandle* handle)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = intPtr.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeInstanceHandle(InstanceHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe InstanceHandle* SetInstanceTarget(InstanceHandle* handle, object pObject)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = pObject;
        return handle;
    }

    /// <summary>
    /// Loads from the path and stores the assembly as the target of the loader's first eight bytes,
    /// which must already hold an allocated handle. IOException, which includes
    /// FileNotFoundException and FileLoadException, and BadImageFormatException become 0. Any other
    /// exception reaches the caller.
    /// </summary>
    internal static unsafe int TryLoadFullPath(CDotNetLoader* loader, sbyte* pszFullPath)
    {
        // A missing file or a file that is no assembly gives 0.
        try
        {
            SetAssemblyTarget((AssemblyHandle*)loader, Assembly.LoadFrom(ReadAnsiString(pszFullPath)));
            return 1;
        }
        catch (IOException)
        {
            return 0;
        }
        catch (BadImageFormatException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Loads in two steps. TryLoadFullPath leaves the assembly in the loader's handle, then the new
    /// wrapper gets its own handle to the same Assembly, so each must be freed separately. A failed
    /// load gives null before anything is allocated.
    /// </summary>
    internal static unsafe IDotNetAssembly* LoadAssemblyByFileName(CDotNetLoader* loader, sbyte* pszFileName)
    {
        if (TryLoadFullPath(loader, pszFileName) == 0)
        {
            return null;
        }
        CDotNetAssembly* ptr = (CDotNetAssembly*)@new((ulong)sizeof(CDotNetAssembly));
        SetAssemblyTarget(AllocAssemblyHandle((AssemblyHandle*)ptr), GetLoadedAssembly((AssemblyHandle*)loader));
        return (IDotNetAssembly*)ptr;
    }

    internal static unsafe TypeHandle* AllocTypeHandle(TypeHandle* handle, Type pType)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(pType);
        *(long*)handle = intPtr.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeTypeHandle(TypeHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(long*)handle = 0L;
    }

    internal static unsafe Type GetTypeTarget(TypeHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (Type)gCHandle.Target;
    }

    internal static unsafe void ReleaseMethod(CDotNetMethod* method)
    {
        if (method != null)
        {
            DestroyMethod(method, 1u);
        }
    }

    internal static unsafe void* DestroyMethod(CDotNetMethod* method, uint deleteFlags)
    {
        DestructMethod(method);
        if ((deleteFlags & 1) != 0)
        {
            delete(method);
        }
        return method;
    }

    [DebuggerStepThrough]
    internal static unsafe MethodHandle* AllocMethodHandle(MethodHandle* handle)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = intPtr.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeMethodHandle(MethodHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe MethodHandle* SetMethodTarget(MethodHandle* handle, MethodInfo pMethodInfo)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = pMethodInfo;
        return handle;
    }

    internal static unsafe MethodInfo GetMethodTarget(MethodHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (MethodInfo)gCHandle.Target;
    }

    internal static unsafe MethodInfo GetMethodInfoTarget(MethodHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (MethodInfo)gCHandle.Target;
    }

    internal static unsafe void ReleaseModule(CDotNetModule* module)
    {
        if (module != null)
        {
            DestroyModule(module, 1u);
        }
    }

    internal static unsafe void* DestroyModule(CDotNetModule* module, uint deleteFlags)
    {
        DestructModule(module);
        if ((deleteFlags & 1) != 0)
        {
            delete(module);
        }
        return module;
    }

    [DebuggerStepThrough]
    internal static unsafe ModuleHandle* AllocModuleHandle(ModuleHandle* handle)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = intPtr.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeModuleHandle(ModuleHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe ModuleHandle* SetModuleTarget(ModuleHandle* handle, Module pModule)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = pModule;
        return handle;
    }

    internal static unsafe Module GetModuleTarget(ModuleHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (Module)gCHandle.Target;
    }

    internal static unsafe void ReleaseParameter(CDotNetParameter* parameter)
    {
        if (parameter != null)
        {
            DestroyParameter(parameter, 1u);
        }
    }

    internal static unsafe void* DestroyParameter(CDotNetParameter* parameter, uint deleteFlags)
    {
        DestructParameter(parameter);
        if ((deleteFlags & 1) != 0)
        {
            delete(parameter);
        }
        return parameter;
    }

    [DebuggerStepThrough]
    internal static unsafe ParameterHandle* AllocParameterHandle(ParameterHandle* handle)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = intPtr.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeParameterHandle(ParameterHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe ParameterHandle* SetParameterTarget(ParameterHandle* handle, ParameterInfo pParameterInfo)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = pParameterInfo;
        return handle;
    }

    internal static unsafe ParameterInfo GetParameterTarget(ParameterHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (ParameterInfo)gCHandle.Target;
    }

    internal static unsafe void ReleaseProperty(CDotNetProperty* property)
    {
        if (property != null)
        {
            DestroyProperty(property, 1u);
        }
    }

    internal static unsafe void* DestroyProperty(CDotNetProperty* property, uint deleteFlags)
    {
        DestructProperty(property);
        if ((deleteFlags & 1) != 0)
        {
            delete(property);
        }
        return property;
    }

    [DebuggerStepThrough]
    internal static unsafe PropertyHandle* AllocPropertyHandle(PropertyHandle* handle)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = intPtr.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreePropertyHandle(PropertyHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe PropertyHandle* SetPropertyTarget(PropertyHandle* handle, PropertyInfo pPropertyInfo)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = pPropertyInfo;
        return handle;
    }

    internal static unsafe PropertyInfo GetPropertyTarget(PropertyHandle* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (PropertyInfo)gCHandle.Target;
    }

    /// <summary>
    /// Counts the same cache that GetMethodAt indexes, so valid indexes run from 0 to this count
    /// minus one.
    /// </summary>
    internal static unsafe int GetTypeMethodCount(CDotNetType* dotNetType)
    {
        return GetMethodCache(dotNetType).Length;
    }

    internal static unsafe IDotNetMethod* GetMethodAt(CDotNetType* dotNetType, int nIndex)
    {
        MethodInfo[] methodCache = GetMethodCache(dotNetType);
        // nIndex is not range checked. An index outside the cache throws IndexOutOfRangeException,
        // and the finally then frees the block.
        CDotNetMethod* ptr = (CDotNetMethod*)@new((ulong)sizeof(CDotNetMethod));
        bool bConstructed = false;
        try
        {
            CDotNetMethod* result;
            if (ptr != null)
            {
                result = ConstructDotNetMethod(ptr, methodCache[nIndex]);
                bConstructed = true;
            }
            else
            {
                result = null;
                bConstructed = true;
            }
            return (IDotNetMethod*)result;
        }
        finally
        {
            if (!bConstructed)
            {
                delete(ptr);
            }
        }
    }

    /// <summary>
    /// Tries the object-based lookup first and falls back to the stack-based lookup only when that
    /// gives null. Null from both means no method matched.
    /// </summary>
    internal static unsafe MethodInfo FindMethodForCall(CDotNetType* dotNetType, object gcrObj, STMethodeDotNet* pstMethode, STOperationDotNet* pstOperation)
    {
        MethodInfo methodInfo = FindMethodByObject(dotNetType, gcrObj, pstMethode, pstOperation);
        if (methodInfo != null)
        {
            return methodInfo;
        }
        return FindMethodOnStack(dotNetType, pstMethode, pstOperation);
    }

    /// <summary>
    /// Builds argument types from the nNbParamPile stack entries, then resolves the named method by
    /// those types.
    /// </summary>
    internal static unsafe MethodInfo FindMethodOnStack(CDotNetType* dotNetType, sbyte* pszNomMethode, CSLevel* pclPile, int nNbParamPile, STOperationDotNet* pstOperation)
    {
        Type[] parameterTypes = GetStackParameterTypes(dotNetType, pclPile, nNbParamPile, pstOperation);
        return FindMethodOnStack(dotNetType, pszNomMethode, parameterTypes, nNbParamPile, pstOperation);
    }

    /// <summary>
    /// A null argument array counts as failure only when stack arguments exist. With zero entries,
    /// null goes to Invoke, which fits a parameterless constructor. Exceptions thrown inside the
    /// constructor arrive wrapped in TargetInvocationException.
    /// </summary>
    internal static unsafe object InvokeConstructorInfo(CDotNetType* dotNetType, ConstructorInfo pclConstructorInfo, CSLevel* pclPile, int nNbParamPile, STOperationDotNet* pstOperation)
    {
        object[] arguments = ConvertStackParameters(pclPile, nNbParamPile, pclConstructorInfo.GetParameters(), pstOperation);
        if (nNbParamPile > 0 && arguments == null)
        {
            return null;
        }
        return pclConstructorInfo.Invoke(arguments);
    }

    /// <summary>
    /// Gives null when no constructor fits the stack arguments and also when their conversion
    /// fails, so a null result does not tell these two cases apart.
    /// </summary>
    internal static unsafe object CreateInstanceFromStack(CDotNetType* dotNetType, CSLevel* pclPile, int nNbParamPile, STOperationDotNet* pstOperation)
    {
        ConstructorInfo constructorInfo = FindConstructorForStack(dotNetType, pclPile, nNbParamPile, pstOperation);
        if (constructorInfo == null)
        {
            return null;
        }
        return InvokeConstructorInfo(dotNetType, constructorInfo, pclPile, nNbParamPile, pstOperation);
    }

    /// <summary>
    /// Forwards to GetItemValue with null as the object argument.
    /// </summary>
    internal static unsafe int ResolveArrayIndex(CDotNetType* dotNetType, sbyte* pszNom, CSLevel* pclPile, int nDimension, int* pnTabDimension, STOperationDotNet* pstOperation)
    {
        return GetItemValue(dotNetType, null, pszNom, pclPile, nDimension, pnTabDimension, pstOperation);
    }

    /// <summary>
    /// Forwards to SetItemValue, likewise with null as the object argument.
    /// </summary>
    internal static unsafe int ResolveArrayField(CDotNetType* dotNetType, sbyte* pszNom, CSLevel* pclPile, int nDimension, int* pnTabDimension, STOperationDotNet* pstOperation)
    {
        return SetItemValue(dotNetType, null, pszNom, pclPile, nDimension, pnTabDimension, pstOperation);
    }
}
