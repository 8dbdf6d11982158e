/*
 * Serializes a guild log entry to a ZPackage and back. Write emits seven fields in a fixed order,
 * and Read mirrors that order exactly.
 */
using UnityEngine;

namespace Guilds
{
    public class LogEntry
    {
        public LogKind Kind;
        public long Ticks;
        public string Actor = "";
        public string Target = "";
        public string Prefab = "";
        public long Amount;
        public string Text = "";

        public void Write(ZPackage pkg)
        {
            // The kind travels as its int value and Read casts it back, so renumbering LogKind
            // members changes how already written entries decode.
            pkg.Write((int)Kind);
            pkg.Write(Ticks);
            pkg.Write(Actor ?? "");
            pkg.Write(Target ?? "");
            pkg.Write(Prefab ?? "");
            pkg.Write(Amount);
            pkg.Write(Text ?? "");
        }

        public static LogEntry Read(ZPackage pkg)
        {
            return new LogEntry
            {
                Kind = (LogKind)pkg.ReadInt(),
                Ticks = pkg.ReadLong(),
                Actor = pkg.ReadString(),
                Target = pkg.ReadString(),
                Prefab = pkg.ReadString(),
                Amount = pkg.ReadLong(),
                Text = pkg.ReadString()
            };
        }
    }
}
