using System.IO;
using System.Linq;
using Xunit;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Editor = ObvoTia.VehicleEditor;

public class VehicleFileTests
{
    // The editor's save and open settings (mainwindow.xaml.cs, SaveButton_Click and BrowseCarFileButton_Click).
    static readonly ISerializer EditorSave = new SerializerBuilder().WithNamingConvention(PascalCaseNamingConvention.Instance).Build();
    static readonly IDeserializer EditorOpen = new DeserializerBuilder().WithNamingConvention(PascalCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build();

    static Editor.CustomVehicleDefinition Vehicle()
    {
        var vehicle = new Editor.CustomVehicleDefinition { Id = "MyCar_7", ModelPath = "mycar.obj", Weight = 7.5f, EngineType = Editor.EEngine.HEAVY, MaxSpeed = 31 };
        vehicle.HeadlightsColor.g = 0.5f;
        return vehicle;
    }

    [Fact]
    public void VehicleSavedByTheEditorLoadsInTheGameWithItsValues()
    {
        using (var game = new GameHarness())
        {
            string cars = Path.Combine(game.SoftData, "VEHICLES");
            File.WriteAllText(Path.Combine(cars, "MYCAR.YML"), EditorSave.Serialize(Vehicle()));
            File.WriteAllText(Path.Combine(cars, "MYCAR.OBJ"), "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
            game.Start(g => g.GetComponent<MonoNetwork>().forceOffline = true);

            Assert.Equal(("MyCar_7", 7.5f, VehicleSheet.EEngine.HEAVY, 31f, 1f, 0.5f, 1f, 1f), game.Get(() =>
            {
                VehicleSheet car = Game.i.library.sheets.Single(o => o.IsCustom);
                return (car.name, car.weight, car.engine, car.maxSpeed, car.headlightsColor.r, car.headlightsColor.g, car.headlightsColor.b, car.headlightsColor.a);
            }));
        }
    }

    [Fact]
    public void VehicleSavedByTheEditorOpensInTheEditorWithItsValues()
    {
        var read = EditorOpen.Deserialize<Editor.CustomVehicleDefinition>(EditorSave.Serialize(Vehicle()));

        Assert.Equal(("MyCar_7", "mycar.obj", 7.5f, Editor.EEngine.HEAVY, 31f), (read.Id, read.ModelPath, read.Weight, read.EngineType, read.MaxSpeed));
        Assert.Equal((1f, 0.5f, 1f, 1f), (read.HeadlightsColor.r, read.HeadlightsColor.g, read.HeadlightsColor.b, read.HeadlightsColor.a));
    }
}
