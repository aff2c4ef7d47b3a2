/*
 * Checks the Entitlements rules. Fits treats a cap of 0 as unlimited and otherwise allows only
 * values below the cap. AtLeastFree raises a saved answer to at least the Free edition's rights.
 * FromJson falls back to Free for fields that are missing or have the wrong type.
 */
using System.Text.Json;
using ZenvaTec.Services.Licensing;

namespace ZenvaTec.Tests;

public class EntitlementsTests
{
    [Fact]
    public void ZeroMeansUnlimitedAndACapOnlySaysNo()
    {
        Assert.True(Entitlements.Fits(0, 1000));
        Assert.True(Entitlements.Fits(2, 1));
        // Fits(2, 1) is true and Fits(2, 2) false: the second value must stay below the cap.
        Assert.False(Entitlements.Fits(2, 2));
    }

    [Fact]
    public void ASavedAnswerIsClampedUpToFree()
    {
        var saved = new Entitlements { MaxStreamProfiles = 0, MaxInputs = 3, Layers = false, WitnessRecording = false };
        var floor = saved.AtLeastFree();
        Assert.Equal(0, floor.MaxStreamProfiles);   // unlimited stays unlimited
        Assert.Equal(0, floor.MaxInputs);           // Free's unlimited beats a cap of 3
        Assert.True(floor.Layers);
        Assert.True(floor.WitnessRecording);
        Assert.Equal(1, new Entitlements { MaxStreamProfiles = 1 }.AtLeastFree().MaxStreamProfiles);
    }

    [Fact]
    public void FromJsonTakesFreeForMissingOrMistypedFields()
    {
        var e = Entitlements.FromJson(JsonDocument.Parse(
            """{"max_stream_profiles": 5, "layers": false, "youtube": "false", "max_inputs": "9"}""").RootElement);
        Assert.Equal(5, e.MaxStreamProfiles);
        Assert.False(e.Layers);
        Assert.True(e.YouTube);                     // a string is not a boolean
        Assert.Equal(Entitlements.Free.MaxInputs, e.MaxInputs);
        Assert.Equal(Entitlements.Free.NdiOutput, e.NdiOutput);
        // A fractional number where an integer is expected throws, unlike the mistyped string
        // fields above, which fall back to Free.
        Assert.ThrowsAny<FormatException>(() => Entitlements.FromJson(JsonDocument.Parse("""{"max_inputs": 2.5}""").RootElement));
    }
}
