/*
 * Round-trips a vehicle definition through YAML, saved and opened with the editor's settings. The
 * PascalCase naming must match on both sides, so the values set in Vehicle come back equal after
 * deserialization.
 */
using Xunit;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Editor = ObvoTia.VehicleEditor;

public class VehicleFileTests
{
    // The editor's save and open settings (mainwindow.xaml.cs, SaveButton_Click and BrowseCarFileButton_Click).
    static readonly ISerializer EditorSave = new SerializerBuilder().WithNamingConvention(PascalCaseNamingConvention.Instance).Build();
    /// <summary>
    /// Unknown keys in a file are skipped instead of failing the open.
    /// </summary>
    static readonly IDeserializer EditorOpen = new DeserializerBuilder().WithNamingConvention(PascalCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build();

    static Editor.CustomVehicleDefinition Vehicle()
    {
        var vehicle = new Editor.CustomVehicleDefinition { Id = "MyCar_7", ModelPath = "mycar.obj", Weight = 7.5f, EngineType = Editor.EEngine.HEAVY, MaxSpeed = 31 };
        // Only the green channel is changed, which tests a nested field left partly at its
        // defaults.
        vehicle.HeadlightsColor.g = 0.5f;
        return vehicle;
    }

    [Fact]
    public void VehicleSavedByTheEditorOpensInTheEditorWithItsValues()
    {
        var read = EditorOpen.Deserialize<Editor.CustomVehicleDefinition>(EditorSave.Serialize(Vehicle()));

        Assert.Equal(("MyCar_7", "mycar.obj", 7.5f, Editor.EEngine.HEAVY, 31f), (read.Id, read.ModelPath, read.Weight, read.EngineType, read.MaxSpeed));
        // The untouched channels read back as 1, their default values, and green as 0.5.
        Assert.Equal((1f, 0.5f, 1f, 1f), (read.HeadlightsColor.r, read.HeadlightsColor.g, read.HeadlightsColor.b, read.HeadlightsColor.a));
    }
}
