using ZenvaTec.Engine.Inputs;

namespace ZenvaTec.Tests;

public class InputKindBuiltInTests
{
    // The automation (playlist) input and the aux are the built-in ones, which VLC does not open itself.
    [Fact]
    public void AutomationAndAuxAreTheBuiltInKinds() =>
        Assert.Equal(new[] { InputKind.Automation, InputKind.Aux }, Enum.GetValues<InputKind>().Where(k => k.IsBuiltIn()));
}
