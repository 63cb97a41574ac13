/*
 * Keeps one process-wide table of key to value and hash that is replaced whole by stamped batches,
 * tells callers which keys changed, and hands out frozen copies that can later check chosen keys
 * for change. ApplyBatch builds the new table, then under SyncLock rejects stamps no greater than
 * the last accepted one, diffs against the live table, swaps it in and bumps currentVersion.
 * CreateSnapshot copies the table with that version, and Snapshot.HasChanged compares against the
 * live table under the same lock. Reset empties the table and bumps the version.
 */
using System;
using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections.PWServer
{
    internal static class ValueCache
    {
        /// <summary>
        /// Hash may be null; a non-null hash stands for the value, so equal non-null hashes count
        /// as unchanged even if Value differs.
        /// </summary>
        internal readonly struct Entry
        {
            public readonly string Value;
            public readonly string Hash;

            public Entry(string value, string hash)
            {
                Value = value;
                Hash = hash;
            }
        }

        internal sealed class Snapshot
        {
            /// <summary>
            /// A copy taken in CreateSnapshot, so later batches never alter it.
            /// </summary>
            private readonly Dictionary<string, Entry> entries;
            private readonly long snapshotVersion;

            internal Snapshot(Dictionary<string, Entry> entries, long snapshotVersion)
            {
                this.entries = entries;
                this.snapshotVersion = snapshotVersion;
            }

            /// <summary>
            /// Returns a new dictionary on each call, with hashes dropped.
            /// </summary>
            public Dictionary<string, string> GetValues()
            {
                Dictionary<string, string> values = new Dictionary<string, string>(entries.Count);
                foreach (KeyValuePair<string, Entry> kv in entries)
                {
                    values[kv.Key] = kv.Value.Value;
                }
                return values;
            }

            public bool TryGetHash(string key, out string hash)
            {
                if (entries.TryGetValue(key, out Entry entry))
                {
                    hash = entry.Hash;
                    return true;
                }
                hash = null;
                return false;
            }

            /// <summary>
            /// True at the first key whose presence, hash, or value under a null hash differs from
            /// the live table; a null key list gives false.
            /// </summary>
            public bool HasChanged(IEnumerable<string> keys)
            {
                if (keys == null)
                {
                    return false;
                }

                lock (SyncLock)
                {
                    // Equal versions mean no batch or Reset has run since the snapshot, so no key
                    // can differ.
                    if (snapshotVersion == currentVersion)
                    {
                        return false;
                    }

                    foreach (string key in keys)
                    {
                        bool inSnapshot = entries.TryGetValue(key, out Entry old);
                        bool inCurrent = current.TryGetValue(key, out Entry cur);
                        if (inSnapshot != inCurrent)
                        {
                            return true;
                        }

                        if (inSnapshot)
                        {
                            // A null hash on one side and a non-null hash on the other also counts
                            // as a change.
                            if (old.Hash != cur.Hash)
                            {
                                return true;
                            }

                            // Reached only with equal hashes, so a null hash on both sides leaves
                            // the value to decide.
                            if (old.Hash == null && old.Value != cur.Value)
                            {
                                return true;
                            }
                        }
                    }

                    return false;
                }
            }
        }

        private static readonly object SyncLock = new object();

        private static Dictionary<string, Entry> current = new Dictionary<string, Entry>();
        public static readonly object SyncRoot = new object();

        /// <summary>
        /// Highest accepted stamp; Reset does not lower it, so stamps at or below it stay rejected
        /// after a Reset.
        /// </summary>
        private static long lastStamp;

        /// <summary>当前这一份快照的版本号.</summary>
        private static long currentVersion;

        /// <summary>
        /// Items with a null or empty key or a null value are skipped, and for a repeated key the
        /// last item wins. With lastStamp at 5, stamp 5 sets stale and returns an empty set with
        /// the table untouched, while stamp 6 is applied.
        /// </summary>
        public static HashSet<string> ApplyBatch(IEnumerable<(string, string, string)> items, long stamp, out bool stale)
        {
            // Built before taking the lock, since it reads only items.
            Dictionary<string, Entry> next = new Dictionary<string, Entry>();
            foreach ((string key, string value, string hash) in items)
            {
                if (string.IsNullOrEmpty(key) || value == null)
                {
                    continue;
                }
                next[key] = new Entry(value, hash);
            }

            lock (SyncLock)
            {
                if (stamp <= lastStamp)
                {
                    stale = true;
                    return new HashSet<string>();
                }
                lastStamp = stamp;
                stale = false;

                HashSet<string> changed = new HashSet<string>();
                foreach (KeyValuePair<string, Entry> kv in next)
                {
                    if (!current.TryGetValue(kv.Key, out Entry old))
                    {
                        changed.Add(kv.Key);          // 新快照新增的
                        continue;
                    }

                    if (old.Hash != kv.Value.Hash)
                    {
                        changed.Add(kv.Key);
                        continue;
                    }

                    if (old.Hash == null && old.Value != kv.Value.Value)
                    {
                        changed.Add(kv.Key);
                    }
                }

                // Keys dropped by the new batch are reported as changed too.
                foreach (string key in current.Keys)
                {
                    if (!next.ContainsKey(key))
                    {
                        changed.Add(key);           // 旧快照里有、新快照里没有
                    }
                }

                current = next;
                // Bumped even when changed is empty, so HasChanged on older snapshots skips its
                // fast path and compares key by key.
                currentVersion++;
                return changed;
            }
        }

        /// <summary>
        /// Reads the live table under the lock; a missing key gives null for both outputs and
        /// false.
        /// </summary>
        public static bool TryGetEntry(string key, out string value, out string hash)
        {
            lock (SyncLock)
            {
                if (current.TryGetValue(key, out Entry entry))
                {
                    value = entry.Value;
                    hash = entry.Hash;
                    return true;
                }
            }
            value = null;
            hash = null;
            return false;
        }

        public static Snapshot CreateSnapshot()
        {
            lock (SyncLock)
            {
                return new Snapshot(new Dictionary<string, Entry>(current), currentVersion);
            }
        }

        public static void Reset()
        {
            lock (SyncLock)
            {
                current = new Dictionary<string, Entry>();
                // The version bump makes every earlier snapshot report its present keys as
                // changed.
                currentVersion++;
            }
        }
    }
}
