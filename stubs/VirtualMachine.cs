// Stand-in for the host virtual machine's own types: its stack level, its string, its date and
// time, its decimal values, and the opaque VM and error objects that it hands to the module.
global using static VirtualMachine;
using System;
using System.Runtime.InteropServices;

internal struct CSLevel
{
    internal ushort m_eType;
    internal long m_nValue;
}

internal unsafe struct CTString
{
    internal sbyte* m_pszValue;
}

internal struct CDateTimeBase
{
    internal int m_nYear;
    internal int m_nMonth;
    internal int m_nDay;
    internal int m_nHour;
    internal int m_nMinute;
    internal int m_nSecond;
    internal int m_nMillisecond;
}

internal struct CDateTime
{
    internal CDateTimeBase m_clDateTime;
}

internal struct IVMExterne
{
}

internal struct CXError
{
}

internal static unsafe class VirtualMachine
{
    // The string keeps its own copy: the old one is freed, and a null pointer leaves null.
    internal static void AssignCTString(CTString* pclString, sbyte* pszValue)
    {
        Marshal.FreeHGlobal(new IntPtr(pclString->m_pszValue));
        pclString->m_pszValue = (sbyte*)Marshal.StringToHGlobalAnsi(Marshal.PtrToStringAnsi(new IntPtr(pszValue))).ToPointer();
    }

    // The address of a new 16-byte block that holds the value.
    internal static long CreateDecimalValue(decimal stDecimal, IVMExterne* piVM)
    {
        decimal* pstDecimal = (decimal*)Marshal.AllocHGlobal(sizeof(decimal)).ToPointer();
        *pstDecimal = stDecimal;
        return (long)pstDecimal;
    }

    internal static void ClearDateTime(CDateTimeBase* pcl)
    {
        *pcl = default(CDateTimeBase);
    }

    internal static void SetYear(CDateTimeBase* pcl, int n)
    {
        pcl->m_nYear = n;
    }

    internal static void SetMonth(CDateTimeBase* pcl, int n)
    {
        pcl->m_nMonth = n;
    }

    internal static void SetDay(CDateTimeBase* pcl, int n)
    {
        pcl->m_nDay = n;
    }

    internal static void SetHour(CDateTimeBase* pcl, int n)
    {
        pcl->m_nHour = n;
    }

    internal static void SetMinute(CDateTimeBase* pcl, int n)
    {
        pcl->m_nMinute = n;
    }

    internal static void SetSecond(CDateTimeBase* pcl, int n)
    {
        pcl->m_nSecond = n;
    }

    internal static void SetMillisecond(CDateTimeBase* pcl, int n)
    {
        pcl->m_nMillisecond = n;
    }

    internal static int GetYear(CDateTimeBase* pcl)
    {
        return pcl->m_nYear;
    }

    internal static int GetMonth(CDateTimeBase* pcl)
    {
        return pcl->m_nMonth;
    }

    internal static int GetDay(CDateTimeBase* pcl)
    {
        return pcl->m_nDay;
    }

    internal static int GetHour(CDateTimeBase* pcl)
    {
        return pcl->m_nHour;
    }

    internal static int GetMinute(CDateTimeBase* pcl)
    {
        return pcl->m_nMinute;
    }

    internal static int GetSecond(CDateTimeBase* pcl)
    {
        return pcl->m_nSecond;
    }

    internal static int GetMillisecond(CDateTimeBase* pcl)
    {
        return pcl->m_nMillisecond;
    }
}
