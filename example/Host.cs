// The host's part: what the host's virtual machine does with the module, one step per task, on
// values that it makes. Every native object comes from the module's own calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static CRuntime;

public class Greeter
{
    public static int[] Scores = { 10, 20, 30 };

    public string Name;

    public int Age;

    public Greeter(string name, int age)
    {
        Name = name;
        Age = age;
    }

    public string Describe(int times)
    {
        return Name + " x" + times;
    }

    public string Describe(string suffix)
    {
        return Name + suffix;
    }

    public override bool Equals(object obj)
    {
        return obj is Greeter other && other.Name == Name && other.Age == Age;
    }

    public override int GetHashCode()
    {
        return Name.GetHashCode() ^ Age;
    }

    public override string ToString()
    {
        return Name + " (" + Age + ")";
    }
}

internal static unsafe class Host
{
    private static sbyte* Ansi(string s)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(s);
    }

    private static void Main()
    {
        // Reading a Module1 field first runs the module's static constructor, so these values show
        // the state after the module's start.
        Console.WriteLine("start: appExitPending=" + Module1.appExitPending + " activeDomainCount=" + Module1.activeDomainCount + " native=" + __native_startup_state);
        // Registered after the module's start, so this runs after the module's own exit handler.
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => Console.WriteLine("exit: appExitPending=" + Module1.appExitPending + " exitGuard=" + Module1.exitGuard + " activeDomainCount=" + Module1.activeDomainCount + " native=" + __native_startup_state + " primaryStartupDone=" + Module1.primaryStartupDone + " secondaryStartupDone=" + Module1.secondaryStartupDone);

        // The block comes from @new, and the constructor only places a handle in its first slot
        // and returns the same pointer.
        CDotNetLoader* loader = Module1.ConstructDotNetLoader((CDotNetLoader*)@new((ulong)sizeof(CDotNetLoader)));
        // The assembly is loaded from this program's own file. The Missing.dll attempt on the next
        // line shows that a file that cannot be loaded gives null, not an exception.
        CDotNetAssembly* assembly = (CDotNetAssembly*)Module1.LoadAssemblyByFileName(loader, Ansi(typeof(Host).Assembly.Location));
        Console.WriteLine("load Example.dll: " + Module1.GetAssemblyTarget((AssemblyHandle*)assembly).GetName().Name + "; load Missing.dll: " + (Module1.LoadAssemblyByFileName(loader, Ansi("Missing.dll")) == null ? "null" : "loaded"));

        CDotNetType* type = Module1.CreateDotNetType(assembly, Ansi("Greeter"));
        Console.WriteLine("type Greeter: " + Module1.GetTypeTarget((TypeHandle*)type) + "; HasTypeName(Nobody): " + Module1.HasTypeName(assembly, Ansi("Nobody")));

        List<string> names = new List<string>();
        // The count is read again on every pass, and each method record is released as soon as its
        // name has been taken.
        for (int i = 0; i < Module1.GetTypeMethodCount(type); i++)
        {
            CDotNetMethod* method = (CDotNetMethod*)Module1.GetMethodAt(type, i);
            names.Add(Module1.GetMethodTarget((MethodHandle*)method).ToString());
            Module1.ReleaseMethod(method);
        }
        Console.WriteLine("methods: " + string.Join(", ", names));

        IVMExterne vm;
        CXError error;
        // Both pointers refer to Main's locals, so operation is only usable while Main runs.
        STOperationDotNet operation = new STOperationDotNet { m_piVM = &vm, m_pclError = &error };
        CSLevel* pile = stackalloc CSLevel[2];
        // A string level carries the address of an ANSI copy. Together with the int level, the
        // pair matches Greeter(string, int).
        pile[0] = new CSLevel { m_eType = 16, m_nValue = (long)Ansi("Ada") };
        pile[1] = new CSLevel { m_eType = 8, m_nValue = 36 };
        object ada = Module1.CreateInstanceFromStack(type, pile, 2, &operation);
        // pile + 1 is the int level alone. Greeter has no constructor that takes one int, so the
        // second call prints null.
        Console.WriteLine("new Greeter(\"Ada\", 36): " + ada + "; new Greeter(36): " + (Module1.CreateInstanceFromStack(type, pile + 1, 1, &operation) ?? "null"));

        // The one stacked argument decides which Describe overload is picked. It is the int level
        // first, then the string level after m_pclPile moves back to pile.
        STMethodeDotNet call = new STMethodeDotNet { m_pszNom = Ansi("Describe"), m_pclPile = pile + 1, m_nNbParamPile = 1 };
        Console.Write("Describe(36) picks " + Module1.FindMethodForCall(type, ada, &call, &operation));
        call.m_pclPile = pile;
        Console.WriteLine("; Describe(\"Ada\") picks " + Module1.FindMethodForCall(type, ada, &call, &operation));

        int index = 1;
        CSLevel level;
        // Scores is static, so the type record alone reaches it; index 1 holds 20.
        Module1.ResolveArrayIndex(type, Ansi("Scores"), &level, 1, &index, &operation);
        Console.Write("Scores[1]: code " + level.m_eType + " value " + level.m_nValue);
        // The level keeps the code it was read with, and only the value changes, so the write
        // below puts 99 at index 1, giving 10,99,30.
        level.m_nValue = 99;
        Module1.ResolveArrayField(type, Ansi("Scores"), &level, 1, &index, &operation);
        Console.WriteLine("; after writing 99: " + string.Join(",", Greeter.Scores) + "; Nothing[1]: " + Module1.ResolveArrayIndex(type, Ansi("Nothing"), &level, 1, &index, &operation));

        long value;
        int bSpecial;
        // Every value below is written through pointers to these locals, and each type code is
        // printed beside its decoded value.
        ushort eType = Module1.ConvertObjectToVariant("hello", &vm, &error, &value, &bSpecial);
        Console.WriteLine("string: code " + eType + " \"" + Module1.ReadAnsiString((sbyte*)value) + "\"");
        eType = Module1.ConvertObjectToVariant(12.34m, &vm, &error, &value, &bSpecial);
        // A decimal comes back as the address of a block holding it, not as the value itself.
        Console.WriteLine("decimal: code " + eType + " " + *(decimal*)value);
        eType = Module1.ConvertObjectToVariant(new DateTime(2026, 12, 13, 15, 30, 45, 250), &vm, &error, &value, &bSpecial);
        Console.WriteLine("date: code " + eType + " " + ((DateTime)Module1.ReadDateTime((CDateTime*)value)).ToString("yyyy-MM-dd HH:mm:ss.fff"));
        eType = Module1.ConvertObjectToVariant(ada, &vm, &error, &value, &bSpecial);
        CDotNetInstance* first = (CDotNetInstance*)value;
        Console.WriteLine("object: code " + eType + " special " + bSpecial + " " + Module1.GetInstanceTarget((InstanceHandle*)first));

        // This is a separate object with the same name and age, and Greeter.Equals compares only
        // those two fields, so the comparison with first reports a match.
        Module1.ConvertObjectToVariant(new Greeter("Ada", 36), &vm, &error, &value, &bSpecial);
        CDotNetInstance* same = (CDotNetInstance*)value;
        Module1.ConvertObjectToVariant(new Greeter("Bob", 40), &vm, &error, &value, &bSpecial);
        CDotNetInstance* other = (CDotNetInstance*)value;
        Console.WriteLine("compare Ada/Ada: " + Module1.CompareInstances(null, (IDotNetInstance*)first, (IDotNetInstance*)same) + "; Ada/Bob: " + Module1.CompareInstances(null, (IDotNetInstance*)first, (IDotNetInstance*)other));

        CDotNetFinder* finder = Module1.ConstructDotNetFinder((CDotNetFinder*)@new((ulong)sizeof(CDotNetFinder)));
        Module1.AddSearchDirectory(finder, Ansi("plugins"));
        // The finder's target is the list that AddDirectory fills, holding the directory's full
        // path.
        Console.WriteLine("search directories: " + string.Join(", ", (List<string>)Module1.GetInstanceTarget((InstanceHandle*)finder)));

        // Here DestroyInstance gets 0u and the block is freed by delete on the next line. The two
        // calls below pass 1u and have no delete after them.
        Module1.DestroyInstance(first, 0u);
        Console.WriteLine("released: instance slot " + *(long*)first + " after DestroyInstance without delete");
        delete(first);
        Module1.DestroyInstance(same, 1u);
        Module1.DestroyInstance(other, 1u);
        Module1.ReleaseAssembly(assembly);
    }
}
