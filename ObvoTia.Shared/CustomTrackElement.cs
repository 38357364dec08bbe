namespace ObvoTia.Shared
{
    /// <summary>
    /// A custom (mod) track part at its origin cell, named by its definition's Id; an empty id is
    /// an empty cell.
    /// </summary>
    public class CustomTrackElement
    {
        public string id;
        public byte rotation;
        public byte x, y, z;

        public CustomTrackElement(string id, byte rotation, int x, int y, int z)
        {
            this.id = id;
            this.rotation = rotation;
            this.x = (byte)x;
            this.y = (byte)y;
            this.z = (byte)z;
        }
    }
}
