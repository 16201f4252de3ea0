/*
 * Tests how the module loads assemblies and how it finds types, methods, instances and search
 * directories, mostly through Host helpers. Yes-or-no results come back as ints checked against 1
 * or 0, and failed lookups come back as null pointers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public unsafe class ObjectTests
{
    [Fact]
    public void AnAssemblyLoadsByFileNameAndAMissingOrForeignFileDoesNot()
    {
        Assert.Equal(1, Module1.HasTypeName(Host.LoadTests(), Host.Ansi("Sample")));
        CDotNetLoader* loader = Module1.ConstructDotNetLoader((CDotNetLoader*)CRuntime.@new((ulong)sizeof(CDotNetLoader)));
        // A path that does not exist and an existing file that is not an assembly, the deps.json
        // beside the tests, must both fail.
        Assert.Equal(0, Module1.TryLoadFullPath(loader, Host.Ansi("missing.dll")));
        Assert.Equal(0, Module1.TryLoadFullPath(loader, Host.Ansi(Path.Combine(AppContext.BaseDirectory, "Tests.deps.json"))));
        // A missing file gives a null assembly rather than an exception.
        Assert.True(Module1.LoadAssemblyByFileName(loader, Host.Ansi("missing.dll")) == null);
    }

    [Fact]
    public void AMissingOrNonPublicTypeIsNotFound()
    {
        CDotNetAssembly* assembly = Host.LoadTests();
        // HiddenSample is internal, so it must be treated like a name that does not exist.
        foreach (string name in new[] { "Nobody", "HiddenSample" })
        {
            Assert.Equal(0, Module1.HasTypeName(assembly, Host.Ansi(name)));
            Assert.True(Module1.CreateDotNetType(assembly, Host.Ansi(name)) == null);
        }
    }

    [Fact]
    public void ATypeListsItsPublicMethods()
    {
        CDotNetType* type = Host.TypeOf("Sample");
        List<string> names = new List<string>();
        // Names and order must match Type.GetMethods exactly, including methods inherited from
        // object.
        for (int i = 0; i < Module1.GetTypeMethodCount(type); i++)
        {
            names.Add(Module1.GetMethodTarget((MethodHandle*)Module1.GetMethodAt(type, i)).Name);
        }
        Assert.Equal(typeof(Sample).GetMethods().Select(m => m.Name), names);
        // The three Describe overloads are listed separately, so methods are not merged by name.
        Assert.Equal(3, names.Count(n => n == "Describe"));
    }

    [Fact]
    public void InstancesCompareByTheirObjects()
    {
        // Two distinct objects with Name "a1" compare as 1, so the comparison goes by object
        // equality and not by reference; "a1" against "b1" gives 0.
        Assert.Equal(1, Module1.CompareInstances(null, Host.Instance(new Sample("a", 1)), Host.Instance(new Sample("a", 1))));
        Assert.Equal(0, Module1.CompareInstances(null, Host.Instance(new Sample("a", 1)), Host.Instance(new Sample("b", 1))));
    }

    [Fact]
    public void SearchDirectoriesGoLastOrFirstWithTheirSubdirectories()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        CDotNetFinder* finder = Module1.ConstructDotNetFinder((CDotNetFinder*)CRuntime.@new((ulong)sizeof(CDotNetFinder)));
        // Search directories are stored as full paths resolved from the current directory.
        Assert.Equal(1, Module1.AddSearchDirectory(finder, Host.Ansi("plugins")));
        // With these flags the root and its sub are placed before plugins, while later search
        // directories still go after it.
        Module1.AddDirectory(finder, root, true, false);
        Module1.AddSearchDirectory(finder, Host.Ansi("more"));
        // The finder's target is read as a List<string> so that the order can be checked directly.
        List<string> directories = (List<string>)Module1.GetInstanceTarget((InstanceHandle*)finder);
        Assert.Equal(new[] { root, Path.Combine(root, "sub"), Path.GetFullPath("plugins"), Path.GetFullPath("more") }, directories);
        Directory.Delete(root, true);
    }

    [Fact]
    public void DestroyWithoutDeleteClearsTheSlot()
    {
        CDotNetMethod* method = (CDotNetMethod*)Module1.GetMethodAt(Host.TypeOf("Sample"), 0);
        // With 0 as the second argument the method's first eight bytes are zeroed but its memory
        // is not released, so CRuntime.delete frees it afterwards.
        Module1.DestroyMethod(method, 0u);
        Assert.Equal(0L, *(long*)method);
        CRuntime.delete(method);
    }
}
