/*
 * Serializes a shared map pin to and from a ZPackage. Write and Read handle the same six fields in
 * the same order, so changing one side without the other breaks decoding.
 */
using UnityEngine;

namespace Guilds
{
    /// <summary>A map pin shared within a guild.</summary>
    public class GuildPin
    {
        public long Id;
        public float X;
        public float Z;
        public int Type;
        public string Text = "";
        public string Author = "";

        public void Write(ZPackage pkg)
        {
            pkg.Write(Id);
            pkg.Write(X);
            pkg.Write(Z);
            pkg.Write(Type);
            // Null strings are sent as empty, so Read never yields null Text or Author.
            pkg.Write(Text ?? "");
            pkg.Write(Author ?? "");
        }

        public static GuildPin Read(ZPackage pkg)
        {
            return new GuildPin
            {
                Id = pkg.ReadLong(),
                X = pkg.ReadSingle(),
                Z = pkg.ReadSingle(),
                Type = pkg.ReadInt(),
                Text = pkg.ReadString(),
                Author = pkg.ReadString()
            };
        }
    }
}
