/*
 * Turns a track part sheet into a hidden template GameObject with a grid-sized collider, model
 * instances under a VISUALS child, optional point lights under a LIGHTS child, and a TrackPart
 * component. Models and lights listed for specific biomes are registered as situations on an
 * AdaptableProp. The finished object is stored on the sheet, added to the game library's track
 * parts, and parked under the game object.
 */
using System;
using System.Linq;
using ObvoTia.Shared;
using UnityEngine;

public static class CustomTrackPartBuilder
{
    /// <summary>
    /// Local coordinate used on every axis for the parked template, giving (100000, 100000, 100000)
    /// under the game object.
    /// </summary>
    private const int OFFSET = 100000;
    /// <summary>
    /// Instantiates a new track part prefab from the given sheet.
    /// </summary>
    public static void Build(TrackPartSheet sheet) {

        var newTrackPart = new GameObject();
        // Keeps the template alive across scene loads until it is reparented at the end.
        GameObject.DontDestroyOnLoad(newTrackPart);
        newTrackPart.name = sheet.customTrackPartDefinition.Id;
        newTrackPart.layer = LayerMask.NameToLayer( "TrackPart" );
        BoxCollider collider = newTrackPart.AddComponent<BoxCollider>();
        // Footprint spans the sheet's grid size on x and z with a fixed height of 2; a 2×3 sheet
        // covers 2 and 3 ground units.
        collider.size = new Vector3(sheet.sizeX * TrackMaster.GRID_GROUND_UNIT, 2, sheet.sizeZ * TrackMaster.GRID_GROUND_UNIT);
        AdaptableProp adaptableProp = null;
        // An AdaptableProp is added whenever any model or light names a biome, so the loops below
        // always have one to register with.
        if (sheet.customTrackPartDefinition.Models.Where(o => o.BiomeSpecific.Length > 0).Count() > 0
            || sheet.customTrackPartDefinition.Lights.Any(o => o.BiomeSpecific.Length > 0)) {
            adaptableProp = newTrackPart.AddComponent<AdaptableProp>();
        }

        var visualsTransform = new GameObject("VISUALS").transform;
        visualsTransform.parent = newTrackPart.transform;

        foreach (var model in sheet.customTrackPartDefinition.Models) {
            string path = model.Path;
            var filename = System.IO.Path.GetFileNameWithoutExtension(path);
            // The library must already hold an entry under the model path joined to the material
            // path with a colon.
            var meshModel = GameObject.Instantiate(Game.i.library.customModels[path + ":" + model.MaterialPath], visualsTransform);
            meshModel.transform.localPosition = new Vector3(model.Position.x, model.Position.y, model.Position.z);
            meshModel.transform.localEulerAngles = new Vector3(model.Rotation.x, model.Rotation.y, model.Rotation.z);
            meshModel.SetLayerAndChildren(LayerMask.NameToLayer("ObstructingLevelElement"));

            // A collider is only built when the flag is set and the type is not None.
            if (model.HasCollisions && model.Collision != CustomTrackPartDefinition.ECollisionType.None) {

                if (model.Collision == CustomTrackPartDefinition.ECollisionType.Box) {
                    BoxCollider newCollider = meshModel.AddComponent<BoxCollider>();
                    // Box ignores the mesh and uses the part footprint, 20 high for very tall
                    // parts and 4 otherwise.
                    newCollider.size = new Vector3(sheet.sizeX * TrackMaster.GRID_GROUND_UNIT, sheet.customTrackPartDefinition.IsVeryTall ? 20 : 4, sheet.sizeZ * TrackMaster.GRID_GROUND_UNIT);
                    // Centering at half the height makes the box span from 0 up to 20 or 4 in the
                    // model's local space.
                    newCollider.center = Vector3.up * (sheet.customTrackPartDefinition.IsVeryTall ? 10 : 2);
                }
                else {
                    // Simple and Complex give every child mesh its own collider, sized from that
                    // mesh's local bounds or using the mesh itself.
                    MeshFilter[] colliderModel = meshModel.GetComponentsInChildren<MeshFilter>();
                    foreach (var m in colliderModel) {
                        if (model.Collision == CustomTrackPartDefinition.ECollisionType.Simple) {
                            BoxCollider newCollider = m.gameObject.AddComponent<BoxCollider>();
                            newCollider.size = m.sharedMesh.bounds.size;
                            newCollider.center = m.sharedMesh.bounds.center;
                        }
                        else if (model.Collision == CustomTrackPartDefinition.ECollisionType.Complex) {
                            MeshCollider newCollider = m.gameObject.AddComponent<MeshCollider>();
                            newCollider.sharedMesh = m.sharedMesh;
                        }
                    }
                }
            }

            if (model.BiomeSpecific.Length > 0) {
                foreach (var biome in model.BiomeSpecific) {
                    // Parsing is case-sensitive, so a name that does not match an environment
                    // value exactly is logged and skipped.
                    if (!Enum.TryParse(biome, out TrackInfo.EEnvironmentType parsedBiome)) {
                        LowDebug.LogWarning("Unknown biome " + biome + " will be ignored!");
                    }
                    else {
                        // Each valid biome adds a separate situation holding only this model, with
                        // holiday presence left indifferent.
                        adaptableProp.openSituations.Add(new AdaptableProp.SerializableSituation() { christmasPresence = AdaptableProp.EEventStatus.INDIFFERENT, halloweenPresence = AdaptableProp.EEventStatus.INDIFFERENT, environment = biome, lightSetting = string.Empty, props = new System.Collections.Generic.List<GameObject>() { meshModel } });
                    }
                }
            }
        }

        if (sheet.customTrackPartDefinition.Lights.Length > 0) {
            // The LIGHTS group is only created when lights exist and sits under VISUALS.
            var lightsTransform = new GameObject("LIGHTS").transform;
            lightsTransform.parent = visualsTransform;
            foreach (var design in sheet.customTrackPartDefinition.Lights) {
                var newLight = new GameObject($"Light {design.Color} x{design.Intensity}");
                newLight.transform.parent = lightsTransform;
                var light = newLight.AddComponent<Light>();
                light.bounceIntensity = 0;
                light.type = LightType.Point;
                // Design values are clamped, so an intensity of 50 becomes 20 and a size of 0
                // becomes a range of 0.1.
                light.intensity = Mathf.Clamp(design.Intensity, 0.1f, 20);
                light.range = Mathf.Clamp(design.Size, 0.1f, 10);
                newLight.transform.localPosition = design.Position;
                newLight.transform.localEulerAngles = design.Rotation;
                // Lights reach either cars or water, plus the two level layers.
                light.cullingMask = LayerMask.GetMask(new[] { design.AffectsCars ? "Car" : "Water", "BaseLevel", "ObstructingLevelElement" });
                if (design.BiomeSpecific.Length > 0) {
                    foreach (var biome in design.BiomeSpecific) {
                        if (!Enum.TryParse(biome, out TrackInfo.EEnvironmentType parsedBiome)) {
                            LowDebug.LogWarning("Unknown biome " + biome + " will be ignored!");
                        }
                        else {
                            adaptableProp.openSituations.Add(new AdaptableProp.SerializableSituation() { christmasPresence = AdaptableProp.EEventStatus.INDIFFERENT, halloweenPresence = AdaptableProp.EEventStatus.INDIFFERENT, environment = biome, lightSetting = string.Empty, props = new System.Collections.Generic.List<GameObject>() { newLight } });
                        }
                    }
                }
            }
        }

        TrackPart trackPart = newTrackPart.AddComponent<TrackPart>();
        trackPart.sheet = sheet;
        // An empty ambient sound leaves the component's default sound untouched.
        if (sheet.customTrackPartDefinition.AmbientSound.Length > 0) {
            trackPart.soundToPlay = sheet.customTrackPartDefinition.AmbientSound;
        }
        // The sheet points to its built template before being registered in the library.
        sheet.prefab = newTrackPart;
        Game.i.library.trackParts.Add(sheet);
        newTrackPart.transform.parent = Game.i.transform;
        newTrackPart.transform.localPosition = Vector3.one * OFFSET;
        LowDebug.Log("Built trackpart " + sheet.customTrackPartDefinition.Id);
    }
}
