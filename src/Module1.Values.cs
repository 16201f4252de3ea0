/*
 * Converts between the host's stacked values, each a type code plus 8 bytes, and managed objects,
 * and uses the stacked values' types to choose constructors and methods by reflection.
 * GetStackParameterTypes turns the levels into a Type array for FindConstructorForStack and
 * FindMethodByObject. ConvertStackParameters and SetItemValue turn levels into objects through
 * ConvertVariantToObject, and GetItemValue goes the other way through ConvertObjectToVariant.
 * GetArrayMember reaches array items by looking for a public field, then a public property.
 * Strings, dates and objects handed back are written as pointers to newly allocated unmanaged
 * memory.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

internal partial class Module1
{
    internal static unsafe Type[] GetStackParameterTypes(CDotNetType* dotNetType, CSLevel* pclPile, int nNbParamPile, STOperationDotNet* pstOperation)
    {
        // The result has exactly one entry per stacked level, in stack order, and that is the
        // order reflection matches against parameters.
        Type[] parameterTypes = new Type[nNbParamPile];
        for (int i = 0; i < nNbParamPile; i++)
        {
            // An instance gives the type of the object it holds, so that overloads are chosen by
            // the arguments' real types.
            if (pclPile[i].m_eType == 20)
            {
                parameterTypes[i] = GetInstanceTarget((InstanceHandle*)pclPile[i].m_nValue).GetType();
            }
            else
            {
                parameterTypes[i] = MapNativeTypeToSystem(pclPile[i].m_eType);
            }
        }
        return parameterTypes;
    }

    internal static unsafe ConstructorInfo FindConstructorForStack(CDotNetType* dotNetType, CSLevel* pclPile, int nNbParamPile, STOperationDotNet* pstOperation)
    {
        // GetConstructor considers only public instance constructors and returns null when no
        // constructor fits, as with a single int level against Greeter(string, int). The default
        // binder also accepts a base-class parameter for a subclass argument.
        return GetTypeTarget((TypeHandle*)dotNetType).GetConstructor(GetStackParameterTypes(dotNetType, pclPile, nNbParamPile, pstOperation));
    }

    internal static unsafe object[] ConvertStackParameters(CSLevel* pclPile, int nNbParamPile, ParameterInfo[] parameters, STOperationDotNet* pstOperation)
    {
        // The levels are read in order, and parameters must have at least nNbParamPile entries.
        object[] values = new object[nNbParamPile];
        for (int i = 0; i < nNbParamPile; i++)
        {
            try
            {
                values[i] = ConvertVariantToObject(pclPile + i, parameters[i].ParameterType);
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
            {
                // The first value that cannot become its parameter's type makes the whole argument
                // set null. Exceptions other than these three still propagate.
                return null;
            }
        }
        return values;
    }

    // The mirror of ConvertObjectToVariant: the value on a stack level, as the wanted type.
    internal static unsafe object ConvertVariantToObject(CSLevel* pclLevel, Type type)
    {
        // Codes 0, 1, 5, 10 to 15, 17, 20 and 24 to 27 are decoded here. Every other code is read
        // through the type that MapNativeTypeToSystem gives for it.
        long nValue = pclLevel->m_nValue;
        object value;
        switch (pclLevel->m_eType)
        {
            case 0:
                return null;
            case 1:
                // Any nonzero value is true, so 2 and -1 both become true.
                value = nValue != 0;
                break;
            case 5:
            case 14:
                // The 64 bits are kept as they are, so -1 becomes 18446744073709551615. This
                // matches the way ConvertObjectToVariant stores a UInt64.
                value = (ulong)nValue;
                break;
            case 10:
            case 13:
                value = *(decimal*)nValue;
                break;
            case 11:
                // Only the low 32 bits carry the float's bit pattern; any sign-extension in the
                // upper half is dropped by the cast.
                value = BitConverter.Int32BitsToSingle((int)nValue);
                break;
            case 12:
                value = BitConverter.Int64BitsToDouble(nValue);
                break;
            case 15:
                value = new IntPtr(nValue);
                break;
            case 17:
                // Only the low 16 bits become the character.
                value = (char)nValue;
                break;
            case 20:
                value = GetInstanceTarget((InstanceHandle*)nValue);
                break;
            case 24:
            case 25:
            case 26:
                value = ReadDateTime((CDateTime*)nValue);
                break;
            case 27:
                value = new TimeSpan(nValue);
                break;
            default:
                Type nativeType = MapNativeTypeToSystem(pclLevel->m_eType);
                if (nativeType == typeof(string))
                {
                    value = ReadAnsiString((sbyte*)nValue);
                }
                else
                {
                    // The stored long is converted to the native type first, and then to the
                    // wanted type below if the two differ.
                    value = Convert.ChangeType(nValue, nativeType);
                }
                break;
        }
        // A value that already has the wanted type, or null, returns without conversion. Only a
        // mismatch reaches Convert.ChangeType.
        if (value == null || type.IsInstanceOfType(value))
        {
            return value;
        }
        // Conversion errors surface here. A string level "many" wanted as int throws
        // FormatException, and a double level 2.5 wanted as int becomes 2, because Convert rounds
        // halves to even.
        return Convert.ChangeType(value, type);
    }

    internal static unsafe MethodInfo FindMethodOnStack(CDotNetType* dotNetType, STMethodeDotNet* pstMethode, STOperationDotNet* pstOperation)
    {
        return FindMethodOnStack(dotNetType, pstMethode->m_pszNom, pstMethode->m_pclPile, pstMethode->m_nNbParamPile, pstOperation);
    }

    internal static unsafe MethodInfo FindMethodOnStack(CDotNetType* dotNetType, sbyte* pszNomMethode, Type[] parameterTypes, int nNbParamPile, STOperationDotNet* pstOperation)
    {
        // GetMethod looks only at public methods. It returns null when no overload takes these
        // types, and nNbParamPile plays no part because the array's length gives the count.
        return GetTypeTarget((TypeHandle*)dotNetType).GetMethod(ReadAnsiString(pszNomMethode), parameterTypes);
    }

    internal static unsafe MethodInfo FindMethodByObject(CDotNetType* dotNetType, object gcrObj, STMethodeDotNet* pstMethode, STOperationDotNet* pstOperation)
    {
        if (gcrObj == null)
        {
            return null;
        }
        Type[] parameterTypes = GetStackParameterTypes(dotNetType, pstMethode->m_pclPile, pstMethode->m_nNbParamPile, pstOperation);
        // The lookup uses the object's runtime type, not the type record, so a subclass's own
        // method is found. For a SampleChild, the result's DeclaringType is SampleChild.
        return gcrObj.GetType().GetMethod(ReadAnsiString(pstMethode->m_pszNom), parameterTypes);
    }

    // The public field or property named pszNom, static where gcrObj is null, as an array; null
    // where there is no such member or it is not an array.
    internal static unsafe Array GetArrayMember(CDotNetType* dotNetType, object gcrObj, sbyte* pszNom)
    {
        Type type = GetTypeTarget((TypeHandle*)dotNetType);
        string name = ReadAnsiString(pszNom);
        // A null object selects static members only, and an object selects instance members only,
        // so a static array cannot be reached through an instance.
        BindingFlags flags = BindingFlags.Public | (gcrObj == null ? BindingFlags.Static : BindingFlags.Instance);
        FieldInfo field = type.GetField(name, flags);
        if (field != null)
        {
            return AsArray(field.GetValue(gcrObj));
        }
        PropertyInfo property = type.GetProperty(name, flags);
        if (property != null)
        {
            return AsArray(property.GetValue(gcrObj));
        }
        return null;
    }

    internal static unsafe int GetItemValue(CDotNetType* dotNetType, object gcrObj, sbyte* pszNom, CSLevel* pclPile, int nDimension, int* pnTabDimension, STOperationDotNet* pstOperation)
    {
        Array array = GetArrayMember(dotNetType, gcrObj, pszNom);
        if (array == null)
        {
            return 0;
        }
        // The nDimension ints at pnTabDimension are copied into one index per dimension.
        // Array.GetValue throws when their count differs from the array's rank or when one is out
        // of range.
        object value = array.GetValue(new ReadOnlySpan<int>(pnTabDimension, nDimension).ToArray());
        int bSpecial;
        // Both the code and the 8-byte value land in the caller's level. The special flag is not
        // passed on. For Scores = {10, 20, 30} and index 2, the level receives code 8 and value
        // 30.
        pclPile->m_eType = ConvertObjectToVariant(value, pstOperation->m_piVM, pstOperation->m_pclError, &pclPile->m_nValue, &bSpecial);
        return 1;
    }

    internal static unsafe int SetItemValue(CDotNetType* dotNetType, object gcrObj, sbyte* pszNom, CSLevel* pclPile, int nDimension, int* pnTabDimension, STOperationDotNet* pstOperation)
    {
        Array array = GetArrayMember(dotNetType, gcrObj, pszNom);
        if (array == null)
        {
            return 0;
        }
        // The level is converted to the array's element type before it is stored, and conversion
        // errors are not caught here. Code 9 with value 99 at index 2 sets Scores[2] to 99.
        array.SetValue(ConvertVariantToObject(pclPile, array.GetType().GetElementType()), new ReadOnlySpan<int>(pnTabDimension, nDimension).ToArray());
        return 1;
    }

    // Writes the value into the 8 bytes at pVal and returns its type code; *pbSpecial is 1 where
    // the value is handed back as an instance.
    internal static unsafe ushort ConvertObjectToVariant(object pObject, Type type, IVMExterne* piVM, CXError* pclError, void* pVal, int* pbSpecial)
    {
        *pbSpecial = 0;
        if (pObject == null)
        {
            *(long*)pVal = 0L;
            // A null string still reports the string code, with a zero pointer, so the receiver
            // can tell it from a plain null, which has code 0.
            if (type == typeof(string))
            {
                return 16;
            }
            return 0;
        }
        ushort eType;
        // The switch uses the type passed in, not pObject's own type, so the unboxing casts below
        // need pObject to be boxed as exactly that type.
        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Boolean:
                eType = 1;
                break;
            case TypeCode.Byte:
                eType = 2;
                break;
            case TypeCode.UInt16:
                eType = 3;
                break;
            case TypeCode.UInt32:
                eType = 4;
                break;
            case TypeCode.UInt64:
                *(ulong*)pVal = (ulong)pObject;
                // Stored as a raw bit pattern because Convert.ToInt64 would overflow above
                // long.MaxValue. ulong.MaxValue is stored as -1.
                return 5;
            case TypeCode.SByte:
                eType = 6;
                break;
            case TypeCode.Int16:
                eType = 7;
                break;
            case TypeCode.Int32:
                eType = 8;
                break;
            case TypeCode.Int64:
                eType = 9;
                break;
            case TypeCode.Char:
                eType = 17;
                break;
            case TypeCode.Single:
                *(long*)pVal = BitConverter.SingleToInt32Bits((float)pObject);
                return 11;
            case TypeCode.Double:
                *(long*)pVal = BitConverter.DoubleToInt64Bits((double)pObject);
                return 12;
            case TypeCode.Decimal:
                return WriteDecimal(pVal, (decimal)pObject, piVM);
            case TypeCode.String:
                *(long*)pVal = Marshal.StringToHGlobalAnsi((string)pObject).ToInt64();
                return 16;
            case TypeCode.DateTime:
                // The date record is a new unmanaged block, and the level holds its address.
                CDateTime* pclDateTime = (CDateTime*)@new((ulong)sizeof(CDateTime));
                DateTime dateTime = (DateTime)pObject;
                WriteDateTime(pclDateTime, ref dateTime);
                *(long*)pVal = (long)pclDateTime;
                return 24;
            default:
                if (pObject is TimeSpan)
                {
                    *(long*)pVal = ((TimeSpan)pObject).Ticks;
                    return 27;
                }
                // Any other object is wrapped in a new instance record whose handle targets it,
                // and the flag tells the receiver that an instance came back.
                CDotNetInstance* instance = (CDotNetInstance*)@new((ulong)sizeof(CDotNetInstance));
                SetInstanceTarget(AllocInstanceHandle((InstanceHandle*)instance), pObject);
                *(long*)pVal = (long)instance;
                *pbSpecial = 1;
                return 20;
        }
        *(long*)pVal = Convert.ToInt64(pObject);
        return eType;
    }
}
