using UnityEngine;

public static class CustomVehicleBuilder
{
    /// <summary>
    /// Built vehicles wait under this inactive object, so they never run themselves; the cars
    /// instantiated from them have no parent and run.
    /// </summary>
    private static Transform builtVehicles;

    /// <summary>
    /// Makes the vehicle prefab of a custom vehicle sheet from the template and the loaded
    /// models, then adds the sheet to the library's vehicles.
    /// </summary>
    public static void Build(VehicleSheet sheet) {
        CustomVehicleDefinition definition = sheet.CustomVehicleDefinition;

        if (builtVehicles == null) {
            builtVehicles = new GameObject("CUSTOM_VEHICLES").transform;
            builtVehicles.gameObject.SetActive(false);
            builtVehicles.parent = Game.i.transform;
        }

        VehicleBuilderReferences references = Object.Instantiate(Game.i.library.customVehicleTemplate, builtVehicles);
        references.gameObject.name = definition.Id;
        // A template kept inactive in the scene still gives cars that run once instantiated.
        references.gameObject.SetActive(true);

        GameObject body = AddModel(definition.ModelPath, references.body);
        Vehicle vehicle = references.GetComponent<Vehicle>();
        vehicle.sheet = sheet;
        // The body takes the car colours; it is inactive under builtVehicles, hence includeInactive.
        vehicle.renderers = body.GetComponentsInChildren<Renderer>(true);

        PlaceTires(references.frontTires, definition.FrontTiresModelPath, definition.FrontTiresPosition, definition);
        PlaceTires(references.rearTires, definition.BackTiresModelPath, definition.RearTiresPosition, definition);
        PlacePair(references.frontHoverPoints, definition.FrontHoverPointsPosition, definition.HoverPointsHeight, definition.HoverPointsSpacing);
        PlacePair(references.rearHoverPoints, definition.RearHoverPointsPosition, definition.HoverPointsHeight, definition.HoverPointsSpacing);

        Vector3 headlightsPosition = references.headlights.localPosition;
        references.headlights.localPosition = new Vector3(headlightsPosition.x, definition.HeadlightsHeight, headlightsPosition.z);

        sheet.vehiclePrefab = references.gameObject;
        Game.i.library.sheets.Add(sheet);
        LowDebug.Log("Built vehicle " + definition.Id);
    }

    private static GameObject AddModel(string path, Transform parent) {
        // Vehicle models are loaded without material, hence the empty part after the colon.
        GameObject model = Object.Instantiate(Game.i.library.customModels[path + ":"], parent);
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;
        return model;
    }

    /// <summary>
    /// The left tire is turned around so that both show their outer side.
    /// </summary>
    private static void PlaceTires(Transform[] tires, string modelPath, float position, CustomVehicleDefinition definition) {
        PlacePair(tires, position, definition.TiresHeight, definition.TiresSpacing);
        tires[0].localEulerAngles = Vector3.up * 180;
        AddModel(modelPath, tires[0]);
        AddModel(modelPath, tires[1]);
    }

    /// <summary>
    /// Places a left and a right point at the given distance along the car, spacing apart.
    /// </summary>
    private static void PlacePair(Transform[] pair, float position, float height, float spacing) {
        pair[0].localPosition = new Vector3(-spacing / 2, height, position);
        pair[1].localPosition = new Vector3(spacing / 2, height, position);
    }
}
