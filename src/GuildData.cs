/*
 * Turns stored items, guild ranks and members into ZPackage data and back, writing and reading
 * each field in the same fixed order. ItemRecord captures a game item through FromItem. ToItemData
 * rebuilds the item by cloning the prefab's item data from ObjectDB and overwriting the per-item
 * fields, and returns null when the prefab cannot be found. SameKind decides whether two records
 * may share a slot. Member reading takes a format version, so data without the contribution field
 * still loads.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Guilds
{
    /// <summary>
    /// One stored item, enough to give it back identical: prefab, stack, quality and whatever the
    /// item carries in itself. Cloned off the ObjectDB when withdrawn, so the result is the kind of
    /// item the game makes on its own.
    /// </summary>
    public class ItemRecord
    {
        /// <summary>
        /// Write puts this value first and Read reads it and throws it away, so for now it does not
        /// change how a record loads.
        /// </summary>
        private const int Version = 1;

        public string Prefab = "";
        public int Stack = 1;
        public int Quality = 1;
        public int Variant;
        public float Durability;
        public string CrafterName = "";
        public long CrafterID;
        public int WorldLevel;
        public Dictionary<string, string> CustomData = new Dictionary<string, string>();

        public void Write(ZPackage pkg)
        {
            // ZPackage carries no field names, so Read must take the fields in exactly this order,
            // with CrafterID before CrafterName.
            pkg.Write(Version);
            pkg.Write(Prefab);
            pkg.Write(Stack);
            pkg.Write(Quality);
            pkg.Write(Variant);
            pkg.Write(Durability);
            pkg.Write(CrafterID);
            pkg.Write(CrafterName ?? "");
            pkg.Write(WorldLevel);
            // The count comes first so Read knows how many pairs follow; two entries write 2 and
            // then four strings.
            pkg.Write(CustomData.Count);
            foreach (KeyValuePair<string, string> kv in CustomData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value ?? "");
            }
        }

        public static ItemRecord Read(ZPackage pkg)
        {
            ItemRecord r = new ItemRecord();
            // Skips the version value written first by Write.
            pkg.ReadInt();
            r.Prefab = pkg.ReadString();
            r.Stack = pkg.ReadInt();
            r.Quality = pkg.ReadInt();
            r.Variant = pkg.ReadInt();
            r.Durability = pkg.ReadSingle();
            r.CrafterID = pkg.ReadLong();
            r.CrafterName = pkg.ReadString();
            r.WorldLevel = pkg.ReadInt();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string key = pkg.ReadString();
                // The indexer is used instead of Add, so a repeated key keeps its last value
                // rather than throwing.
                r.CustomData[key] = pkg.ReadString();
            }
            return r;
        }

        public ItemRecord Clone(int stack)
        {
            // MemberwiseClone is shallow and would leave both records sharing one CustomData
            // dictionary, so the next line gives the copy its own.
            ItemRecord r = (ItemRecord)MemberwiseClone();
            r.CustomData = new Dictionary<string, string>(CustomData);
            r.Stack = stack;
            return r;
        }

        /// <summary>True for the same kind of item, so two slots of the same things can be one slot.</summary>
        public bool SameKind(ItemRecord o)
        {
            if (o == null) { return false; }
            if (o.Prefab != Prefab || o.Quality != Quality || o.Variant != Variant) { return false; }
            if (o.CrafterID != CrafterID || o.WorldLevel != WorldLevel) { return false; }
            // Durability is compared with a 0.01 tolerance: 99.995 and 100 match, while 99.98 and
            // 100 do not.
            if (Math.Abs(o.Durability - Durability) > 0.01f) { return false; }
            // A record with any custom data never merges, even with an identical record, because
            // the dictionaries are not compared.
            return CustomData.Count == 0 && o.CustomData.Count == 0;
        }

        public static ItemRecord FromItem(ItemDrop.ItemData item, int amount)
        {
            ItemRecord r = new ItemRecord();
            // An item without a drop prefab gets an empty name, and ToItemData later returns null
            // for it because PrefabDrop rejects empty names.
            r.Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            r.Stack = amount;
            r.Quality = item.m_quality;
            r.Variant = item.m_variant;
            r.Durability = item.m_durability;
            r.CrafterID = item.m_crafterID;
            r.CrafterName = item.m_crafterName ?? "";
            r.WorldLevel = item.m_worldLevel;
            if (item.m_customData != null) { r.CustomData = new Dictionary<string, string>(item.m_customData); }
            return r;
        }

        public static ItemDrop PrefabDrop(string prefab)
        {
            // Returns null before ObjectDB exists, so a withdrawal at that point yields no item.
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab)) { return null; }
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        public ItemDrop.ItemData ToItemData()
        {
            ItemDrop drop = PrefabDrop(Prefab);
            if (drop == null)
            {
                return null; // the prefab is no longer known
            }
            // Cloning keeps the prefab's shared item data unchanged while the fields below are
            // overwritten.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = drop.gameObject;
            data.m_stack = Stack;
            data.m_quality = Quality;
            data.m_variant = Variant;
            data.m_durability = Durability;
            data.m_crafterID = CrafterID;
            data.m_crafterName = CrafterName;
            data.m_worldLevel = WorldLevel;
            // The item gets its own copy of the dictionary, so later changes to the item do not
            // reach this record.
            data.m_customData = new Dictionary<string, string>(CustomData);
            data.m_equipped = false;
            return data;
        }
    }

    /// <summary>A guild rank: its permissions and how many coins a member may take out per day.</summary>
    public class Rank
    {
        public string Name = "";
        public Perm Perms;
        public int DailyCoinLimit;

        public Rank() { }

        public Rank(string name, Perm perms, int limit)
        {
            Name = name; Perms = perms; DailyCoinLimit = limit;
        }

        public void Write(ZPackage pkg)
        {
            pkg.Write(Name ?? "");
            // The Perm flags are stored as their int value, and Read casts them back.
            pkg.Write((int)Perms);
            pkg.Write(DailyCoinLimit);
        }

        public static Rank Read(ZPackage pkg)
        {
            // Object initializers run in the order written, which matches the order used by Write.
            return new Rank { Name = pkg.ReadString(), Perms = (Perm)pkg.ReadInt(), DailyCoinLimit = pkg.ReadInt() };
        }
    }

    public class Member
    {
        public long Pid;
        public string Name = "";
        public int Rank;
        public long JoinedTicks;
        public long LastSeenTicks;
        public long WithdrawnToday;
        public int WithdrawDay;
        public long Contribution;

        public void Write(ZPackage pkg)
        {
            pkg.Write(Pid);
            pkg.Write(Name ?? "");
            pkg.Write(Rank);
            pkg.Write(JoinedTicks);
            pkg.Write(LastSeenTicks);
            pkg.Write(WithdrawnToday);
            pkg.Write(WithdrawDay);
            pkg.Write(Contribution);
        }

        /// <summary>
        /// Contribution is read only when version is 2 or more; for older data it stays 0.
        /// </summary>
        public static Member Read(ZPackage pkg, int version)
        {
            Member m = new Member();
            m.Pid = pkg.ReadLong();
            m.Name = pkg.ReadString();
            m.Rank = pkg.ReadInt();
            m.JoinedTicks = pkg.ReadLong();
            m.LastSeenTicks = pkg.ReadLong();
            m.WithdrawnToday = pkg.ReadLong();
            m.WithdrawDay = pkg.ReadInt();
            if (version >= 2) { m.Contribution = pkg.ReadLong(); }
            return m;
        }
    }
}
