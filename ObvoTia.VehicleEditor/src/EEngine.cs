namespace ObvoTia.VehicleEditor
{
    /// <summary>
    ///     Engine class of a vehicle. The YAML carries the name, so the names are the game's
    ///     VehicleSheet.EEngine ones.
    /// </summary>
    public enum EEngine
    {
        LIGHT,
        MEDIUM,
        HEAVY
    }
}
