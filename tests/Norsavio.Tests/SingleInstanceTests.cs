using Norsavio.Core;
using Xunit;

namespace Norsavio.Tests;

public class SingleInstanceTests
{
    [Fact]
    public void ASecondStartHandsItsFilesToTheRunningInstance()
    {
        var name = "NorsavioTest" + Guid.NewGuid().ToString("N")[..8];
        Assert.Equal(SingleInstance.Outcome.Primary, SingleInstance.Start(name, Array.Empty<string>(), out var primary));
        using (primary)
        {
            // Files that arrive before the window registers its handler are kept and replayed.
            Assert.True(SingleInstance.Forward(name, new[] { "/tmp/a.pdf", "/tmp/b\nc.pdf" }, 5000));
            var got = new TaskCompletionSource<string[]>();
            primary!.SetHandler(f => got.TrySetResult(f));
            Assert.True(got.Task.Wait(5000));
            Assert.Equal(new[] { "/tmp/a.pdf", "/tmp/bc.pdf" }, got.Task.Result);
        }
        // With no running instance the hand-over fails and the caller starts on its own.
        Assert.False(SingleInstance.Forward(name + "x", new[] { "/tmp/a.pdf" }, 300));
    }
}
