/*
 * Holds a mod pack's name, version and author.
 */
using System;

[Serializable]
public class ModPackInfo
{
    public string Name;
    public int Version;
    public string Author;

    [NonSerialized]
    public string packerVersion;
}
