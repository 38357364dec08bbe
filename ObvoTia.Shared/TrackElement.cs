namespace ObvoTia.Shared
{
    /// <summary>
    /// A standard track part at its origin cell; id 0 is an empty cell.
    /// </summary>
    public class TrackElement
    {
        public byte id;
        public byte rotation;
        public byte x, y, z;

        public TrackElement(byte id, byte rotation, int x, int y, int z)
        {
            this.id = id;
            this.rotation = rotation;
            this.x = (byte)x;
            this.y = (byte)y;
            this.z = (byte)z;
        }
    }
}
