using ObvoTia.VehicleEditor;
using Xunit;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

public class VehicleFileTests
{
    [Fact]
    public void SavedVehicleReadsBackWithTheValuesSet()
    {
        var vehicle = new CustomVehicleDefinition { Id = "MyCar_7", ModelPath = "mycar.obj", Weight = 7.5f, EngineType = EEngine.HEAVY, MaxSpeed = 31 };
        vehicle.HeadlightsColor.g = 0.5f;

        // The editor's save and open settings (mainwindow.xaml.cs, SaveButton_Click and BrowseCarFileButton_Click).
        string yaml = new SerializerBuilder().WithNamingConvention(PascalCaseNamingConvention.Instance).Build().Serialize(vehicle);
        var read = new DeserializerBuilder().WithNamingConvention(PascalCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build().Deserialize<CustomVehicleDefinition>(yaml);

        Assert.Contains("  G: 0.5", yaml);
        Assert.Equal(("MyCar_7", "mycar.obj", 7.5f, EEngine.HEAVY, 31f), (read.Id, read.ModelPath, read.Weight, read.EngineType, read.MaxSpeed));
        Assert.Equal((1f, 0.5f, 1f, 1f), (read.HeadlightsColor.r, read.HeadlightsColor.g, read.HeadlightsColor.b, read.HeadlightsColor.a));
    }
}
