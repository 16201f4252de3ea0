/*
 * xUnit tests that drive Module1's call and conversion entry points against the Sample type and
 * its SampleChild subclass. Each test builds its stacked arguments with Level and its native
 * strings with Host.Ansi. They cover choosing a constructor and a method overload from the stacked
 * types, reading and writing an item of a static array, converting managed values into type codes
 * and 8-byte values, the millisecond precision of dates, and the text written for an exception.
 */
using System;
using Xunit;

public unsafe class CallTests
{
    /// <summary>
    /// Builds one stack level from a type code and its 8-byte value.
    /// </summary>
    private static CSLevel Level(ushort eType, long nValue)
    {
        return new CSLevel { m_eType = eType, m_nValue = nValue };
    }

    [Fact]
    public void AnInstanceIsCreatedFromStackedArguments()
    {
        CDotNetType* type = Host.TypeOf("Sample");
        CSLevel* pile = stackalloc CSLevel[] { Level(16, (long)Host.Ansi("Ada")), Level(8, 36) };
        // The string and int levels match Sample's two-parameter constructor. Starting at pile + 1
        // leaves a single int, which no constructor takes, so the result is null.
        Assert.Equal("Ada36", ((Sample)Module1.CreateInstanceFromStack(type, pile, 2, null)).Name);
        Assert.Null(Module1.CreateInstanceFromStack(type, pile + 1, 1, null));
        // A stacked value that cannot become its parameter's type gives no instance.
        pile[1] = Level(16, (long)Host.Ansi("many"));
        // The constructor is given directly here, so only the conversion of "many" to the int
        // parameter can fail, and that failure returns null.
        Assert.Null(Module1.InvokeConstructorInfo(type, typeof(Sample).GetConstructors()[0], pile, 2, null));
    }

    [Fact]
    public void TheMethodIsPickedByTheStackedTypesAndTheRuntimeObject()
    {
        CDotNetType* type = Host.TypeOf("Sample");
        CSLevel* pile = stackalloc CSLevel[] { Level(8, 1), Level(16, (long)Host.Ansi("x")) };
        STMethodeDotNet call = new STMethodeDotNet { m_pszNom = Host.Ansi("Describe"), m_pclPile = pile, m_nNbParamPile = 1 };
        // With no object, the int level picks the int overload on the type itself. With a
        // SampleChild object, the lookup runs on its runtime type, so the method is SampleChild's
        // own.
        Assert.Equal(typeof(int), Module1.FindMethodForCall(type, null, &call, null).GetParameters()[0].ParameterType);
        Assert.Equal(typeof(SampleChild), Module1.FindMethodForCall(type, new SampleChild(), &call, null).DeclaringType);
        call.m_pclPile = pile + 1;
        Assert.Equal(typeof(string), Module1.FindMethodForCall(type, null, &call, null).GetParameters()[0].ParameterType);
        // A stacked instance counts as the type of the object it holds.
        pile[0] = Level(20, (long)Host.Instance(new SampleChild()));
        call.m_pclPile = pile;
        // A SampleChild instance level picks the overload that takes Sample, because a subclass
        // argument fits a base-class parameter.
        Assert.Equal(typeof(Sample), Module1.FindMethodForCall(type, null, &call, null).GetParameters()[0].ParameterType);
    }

    [Fact]
    public void AnItemOfAStaticArrayIsReadAndWritten()
    {
        CDotNetType* type = Host.TypeOf("Sample");
        STOperationDotNet operation = new STOperationDotNet();
        int index = 2;
        CSLevel level;
        // Index 2 of Scores reads back as code 8 with value 30, and the call returns 1 for a
        // member that was found.
        Assert.Equal(1, Module1.ResolveArrayIndex(type, Host.Ansi("Scores"), &level, 1, &index, &operation));
        Assert.Equal(8, level.m_eType);
        Assert.Equal(30L, level.m_nValue);
        level = Level(9, 99);
        // A code 9 level is converted to the int element type before it is stored.
        Assert.Equal(1, Module1.ResolveArrayField(type, Host.Ansi("Scores"), &level, 1, &index, &operation));
        Assert.Equal(99, Sample.Scores[2]);
        Assert.Equal(0, Module1.ResolveArrayIndex(type, Host.Ansi("Nothing"), &level, 1, &index, &operation));
        // A missing member and a member that is not an array both return 0 without touching the
        // level.
        Assert.Equal(0, Module1.ResolveArrayField(type, Host.Ansi("Name"), &level, 1, &index, &operation));
    }

    [Fact]
    public void ValuesGoBackAsCodesAndValues()
    {
        long nValue;
        int bSpecial;
        Assert.Equal(8, Module1.ConvertObjectToVariant(-5, null, null, &nValue, &bSpecial));
        Assert.Equal(-5L, nValue);
        // A double is stored as its IEEE bit pattern, so it has to be decoded with
        // Int64BitsToDouble.
        Assert.Equal(12, Module1.ConvertObjectToVariant(2.5, null, null, &nValue, &bSpecial));
        Assert.Equal(2.5, BitConverter.Int64BitsToDouble(nValue));
        Assert.Equal(16, Module1.ConvertObjectToVariant("text", null, null, &nValue, &bSpecial));
        Assert.Equal("text", Module1.ReadAnsiString((sbyte*)nValue));
        // A null string keeps code 16 with a zero pointer instead of falling to code 0.
        Assert.Equal(16, Module1.ConvertObjectToVariant(null, typeof(string), null, null, &nValue, &bSpecial));
        Assert.Equal(0L, nValue);
        Assert.Equal(13, Module1.ConvertObjectToVariant(1.25m, null, null, &nValue, &bSpecial));
        Assert.Equal(1.25m, *(decimal*)nValue);
        DateTime date = new DateTime(2026, 12, 13, 8, 30, 0, 125);
        Assert.Equal(24, Module1.ConvertObjectToVariant(date, null, null, &nValue, &bSpecial));
        Assert.Equal(date, Module1.ReadDateTime((CDateTime*)nValue));
        // Only the instance case below sets the special flag, so after the date it is still 0.
        Assert.Equal(0, bSpecial);
        Sample sample = new Sample("a", 1);
        Assert.Equal(20, Module1.ConvertObjectToVariant(sample, null, null, &nValue, &bSpecial));
        Assert.Same(sample, Module1.GetInstanceTarget((InstanceHandle*)nValue));
        Assert.Equal(1, bSpecial);
    }

    [Fact]
    public void DatesKeepWholeMillisecondsAndMonthZeroThrows()
    {
        CDateTime* pclDateTime = stackalloc CDateTime[1];
        // The added 1234567 ticks are 123.4567 ms. Only 123 whole milliseconds survive the write
        // and read, and the 4567 ticks are lost.
        DateTime date = new DateTime(2026, 4, 30, 12, 0, 0).AddTicks(1234567);
        Module1.WriteDateTime(pclDateTime, ref date);
        Assert.Equal(new DateTime(2026, 4, 30, 12, 0, 0, 123), Module1.ReadDateTime(pclDateTime));
        VirtualMachine.SetMonth((CDateTimeBase*)pclDateTime, 0);
        // A month of 0 cannot form a DateTime, so reading the record throws instead of returning a
        // date.
        Assert.Throws<ArgumentOutOfRangeException>(() => Module1.ReadDateTime(pclDateTime));
    }

    [Fact]
    public void AnExceptionIsWrittenAsItsText()
    {
        CTString text = new CTString();
        Exception exception = new InvalidOperationException("broken call");
        Module1.WriteExceptionText(&text, exception);
        // The stored text is the exception's full ToString output, not just its message.
        Assert.Equal(exception.ToString(), Module1.ReadAnsiString(text.m_pszValue));
    }
}
