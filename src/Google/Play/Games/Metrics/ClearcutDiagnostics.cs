/*
 * Counts, per event code, how many times an event was recorded and when it last was, in one map
 * shared by all threads. RecordEvent creates a code's entry on first use and then updates it, and
 * GetStats copies every entry into immutable snapshots. A snapshot reads Count and LastLoggedTime
 * one after the other, so the pair can come from two different Record calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Google.Play.Games.Metrics {

/// <summary>Diagnostics for the last time each event was logged.</summary>
public static class ClearcutDiagnostics {
    private static readonly ConcurrentDictionary<BattlestarEventCode, EventStats> _stats =
        new ConcurrentDictionary<BattlestarEventCode, EventStats>();

    public class EventStats {
        private long _count;
        private long _lastLoggedTimeTicks;

        public BattlestarEventCode EventCode { get; }

        /// <summary>
        /// Interlocked.Read keeps this 64-bit read whole on 32-bit platforms.
        /// </summary>
        public long Count => Interlocked.Read(ref _count);

        /// <summary>
        /// The time is kept as raw UTC ticks so it can be swapped atomically. Zero, seen before the
        /// first Record, reads as DateTime.MinValue.
        /// </summary>
        public DateTime LastLoggedTime => new DateTime(
            Interlocked.Read(ref _lastLoggedTimeTicks),
            DateTimeKind.Utc);

        public EventStats(BattlestarEventCode eventCode) {
            EventCode = eventCode;
        }

        public void Record() {
            Interlocked.Increment(ref _count);
            Interlocked.Exchange(ref _lastLoggedTimeTicks, DateTime.UtcNow.Ticks);
        }
    }

    public readonly struct EventStatsSnapshot {
        public BattlestarEventCode EventCode { get; }

        public long Count { get; }

        public DateTime LastLoggedTime { get; }

        public EventStatsSnapshot(BattlestarEventCode eventCode, long count, DateTime lastLoggedTime) {
            EventCode = eventCode;
            Count = count;
            LastLoggedTime = lastLoggedTime;
        }
    }

    public static void RecordEvent(BattlestarEventCode eventCode) {
        // Under contention, GetOrAdd may run the factory more than once, but only one EventStats
        // is stored and recorded into.
        _stats.GetOrAdd(eventCode, (code) => new EventStats(code)).Record();
    }

    public static List<EventStatsSnapshot> GetStats() {
        return _stats.Values.Select(s => new EventStatsSnapshot(
            s.EventCode, s.Count, s.LastLoggedTime
        )).ToList();
    }
}
}
