/*
 * Sample and its subclass are the objects that the module inspects; Host gives tests ANSI strings,
 * the running test assembly, its types and its objects through the Module1 API. Each Describe
 * overload returns a tag naming itself, so a test can see which overload was chosen, and Sample
 * equality rests on Name alone. Each Host call builds a fresh loader, so calls share no loader
 * state.
 */
using System;
using System.Runtime.InteropServices;

public class Sample
{
    public static int[] Scores = { 10, 20, 30 };

    public string Name;

    public Sample(string name, int age)
    {
        // Name joins name and age, so Sample("a", 1) gets Name "a1"; Equals and GetHashCode both
        // use this value.
        Name = name + age;
    }

    public virtual string Describe(int n)
    {
        return "int";
    }

    public string Describe(string s)
    {
        return "string";
    }

    public string Describe(Sample other)
    {
        return "sample";
    }

    public override bool Equals(object obj)
    {
        return obj is Sample other && other.Name == Name;
    }

    public override int GetHashCode()
    {
        return Name.GetHashCode();
    }
}

public class SampleChild : Sample
{
    public SampleChild() : base("child", 0)
    {
    }

    public override string Describe(int n)
    {
        return "child";
    }
}

internal class HiddenSample
{
}

// What the host does to reach the module: ANSI names, the test assembly loaded by its file name,
// and a type of it.
internal static unsafe class Host
{
    /// <summary>
    /// Copies the string into HGlobal memory and returns it as a C-style char pointer for Module1
    /// calls.
    /// </summary>
    internal static sbyte* Ansi(string s)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(s);
    }

    internal static CDotNetAssembly* LoadTests()
    {
        // CRuntime.@new gives raw memory of the loader's size, and ConstructDotNetLoader
        // initializes it in place.
        CDotNetLoader* loader = Module1.ConstructDotNetLoader((CDotNetLoader*)CRuntime.@new((ulong)sizeof(CDotNetLoader)));
        // Location is the file path of the running test assembly, so the module loads the assembly
        // that defines Sample.
        return (CDotNetAssembly*)Module1.LoadAssemblyByFileName(loader, Ansi(typeof(Host).Assembly.Location));
    }

    internal static CDotNetType* TypeOf(string name)
    {
        return Module1.CreateDotNetType(LoadTests(), Ansi(name));
    }

    internal static IDotNetInstance* Instance(object value)
    {
        long nValue;
        int bSpecial;
        // The converter writes its result to nValue and a flag to bSpecial; only nValue is used,
        // read as an instance pointer.
        Module1.ConvertObjectToVariant(value, null, null, &nValue, &bSpecial);
        return (IDotNetInstance*)nValue;
    }
}
