/*
 * Runs the InputProbe program's adapter checks and requires exit code zero.
 */
extern alias probe;
using Xunit;

public class ProbeTests
{
    [Fact]
    public void InputProbe_PassesItsAdapterChecks()
    {
        Assert.Equal(0, probe::InputProbe.Main());
    }
}
