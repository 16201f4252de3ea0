/*
 * Checks the module's startup state, how its exit handler tears that state down, and how failures
 * are wrapped into exceptions.
 */
using System;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheStartRegistersTheExitAndTheExitRunsOnce()
    {
        // Startup has already run when tests execute, so an exit is pending and the native startup
        // state reads initialized.
        Assert.Equal(1, Module1.appExitPending);
        Assert.Equal(__enative_startup_state.__initialized, CRuntime.__native_startup_state);
        int nCount = Module1.activeDomainCount;
        // The first exit call lowers the domain count by one, resets native startup and clears
        // both startup flags.
        Module1.OnAppDomainExit(null, EventArgs.Empty);
        Assert.Equal(nCount - 1, Module1.activeDomainCount);
        Assert.Equal(__enative_startup_state.__uninitialized, CRuntime.__native_startup_state);
        Assert.False(Module1.primaryStartupDone);
        Assert.False(Module1.secondaryStartupDone);
        // A second call leaves the count unchanged, so the exit work runs only once.
        Module1.OnAppDomainExit(null, EventArgs.Empty);
        Assert.Equal(nCount - 1, Module1.activeDomainCount);
    }

    [Fact]
    public void FailuresAreReportedWithTheirCause()
    {
        Exception cause = new InvalidOperationException("cause");
        // The thrown Exception carries the given message and keeps the cause as its inner
        // exception.
        Exception startup = Assert.Throws<Exception>(() => Module1.ReportStartupFailure("failed to load", cause));
        Assert.Equal("failed to load", startup.Message);
        Assert.Same(cause, startup.InnerException);
        // The message comes from the second exception, while the first becomes the inner
        // exception.
        Exception nested = Assert.Throws<Exception>(() => Module1.ReportNestedException(cause, new ArgumentException("nested")));
        Assert.Equal("nested", nested.Message);
        Assert.Same(cause, nested.InnerException);
        // With null as the second exception, the message falls back to the default Exception
        // message.
        Assert.Equal(new Exception().Message, Assert.Throws<Exception>(() => Module1.ReportNestedException(cause, null)).Message);
    }
}
