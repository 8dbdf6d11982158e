/*
 * Serializes an invite or application record to a ZPackage and back. Read must consume the eight
 * long, string and bool values in exactly the order Write emits them.
 */
using UnityEngine;

namespace Guilds
{
    /// <summary>Invitation from a guild to a player, or an application from a player to a guild.</summary>
    public class Invite
    {
        public long Id;
        public long GuildId;
        public long TargetPid;
        public string TargetName = "";
        public long ActorPid;
        public string ActorName = "";
        public long Ticks;
        public bool IsApplication;

        public void Write(ZPackage pkg)
        {
            pkg.Write(Id);
            pkg.Write(GuildId);
            pkg.Write(TargetPid);
            // Names fall back to empty strings, so a null never reaches the package and the
            // reading side always gets a string.
            pkg.Write(TargetName ?? "");
            pkg.Write(ActorPid);
            pkg.Write(ActorName ?? "");
            pkg.Write(Ticks);
            pkg.Write(IsApplication);
        }

        public static Invite Read(ZPackage pkg)
        {
            return new Invite
            {
                Id = pkg.ReadLong(),
                GuildId = pkg.ReadLong(),
                TargetPid = pkg.ReadLong(),
                TargetName = pkg.ReadString(),
                ActorPid = pkg.ReadLong(),
                ActorName = pkg.ReadString(),
                Ticks = pkg.ReadLong(),
                IsApplication = pkg.ReadBool()
            };
        }
    }
}
