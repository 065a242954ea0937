/*
 * Keeps a lock-guarded, insertion-ordered list of effect stages keyed by id, and derives a latency
 * total, a peak purity cost and a status line from the active ones. Set inserts or replaces a
 * stage and clamps its numbers. Every reader takes the same lock, so other threads never see a
 * half-updated list. Snapshot hands out a copy for use outside the lock.
 */
using System;
using System.Collections.Generic;

namespace IxvoTo.Core.Dsp;

/// <summary>
/// DSP ledger of registered effect stages. With no stages registered the summary is "SIG · idle";
/// with none active it is "SIG · pure".
/// </summary>
public sealed class TortaRixicIdentity
{
    private readonly object _gate = new();
    private readonly List<Stage> _stages = new(16);

    public readonly struct Stage
    {
        public string Id { get; init; }
        public string Label { get; init; }
        public int LatencySamples { get; init; }
        public float Wet { get; init; }
        /// <summary>0 pure → 1 coloured.</summary>
        public float PurityCost { get; init; }
        public bool Active { get; init; }
    }

    public void Clear()
    {
        lock (_gate)
            _stages.Clear();
    }

    public void Set(string id, string label, int latencySamples = 0, float wet = 0f, float purityCost = 0f,
        bool active = true)
    {
        // Null or empty ids are dropped silently, so such a stage is never stored.
        if (string.IsNullOrEmpty(id))
            return;
        lock (_gate)
        {
            for (var i = 0; i < _stages.Count; i++)
            {
                // Ids stay unique: a match is replaced at the same index, which keeps its place in
                // the summary order. Stage is a readonly struct, so the whole value is rebuilt.
                if (_stages[i].Id != id)
                    continue;
                _stages[i] = new Stage
                {
                    Id = id,
                    Label = label ?? id,
                    LatencySamples = Math.Max(0, latencySamples),
                    Wet = Math.Clamp(wet, 0f, 1f),
                    PurityCost = Math.Clamp(purityCost, 0f, 1f),
                    Active = active
                };
                return;
            }

            // A new id is appended at the end, with values clamped: for example, wet 1.4 is stored
            // as 1 and latency -5 as 0.
            _stages.Add(new Stage
            {
                Id = id,
                Label = label ?? id,
                LatencySamples = Math.Max(0, latencySamples),
                Wet = Math.Clamp(wet, 0f, 1f),
                PurityCost = Math.Clamp(purityCost, 0f, 1f),
                Active = active
            });
        }
    }

    /// <summary>
    /// This also resets the label to the id and zeroes latency, wet and cost, so reactivating a
    /// stage needs a full Set call.
    /// </summary>
    public void SetInactive(string id) => Set(id, id, 0, 0f, 0f, false);

    public int TotalLatencySamples
    {
        get
        {
            lock (_gate)
            {
                var sum = 0;
                // Inactive stages add nothing, so with none active the total is 0.
                foreach (var s in _stages)
                    if (s.Active)
                        sum += s.LatencySamples;
                return sum;
            }
        }
    }

    public float MaxPurityCost
    {
        get
        {
            lock (_gate)
            {
                var m = 0f;
                foreach (var s in _stages)
                    if (s.Active && s.PurityCost > m)
                        m = s.PurityCost;
                return m;
            }
        }
    }

    public string SummaryLine
    {
        get
        {
            lock (_gate)
            {
                // Stages that exist but are all inactive give "SIG · pure", not "SIG · idle".
                if (_stages.Count == 0)
                    return "SIG · idle";
                var parts = new List<string>(8);
                foreach (var s in _stages)
                {
                    if (!s.Active)
                        continue;
                    // A wet of 0.02 or less shows the bare label, while 0.5 shows as the label
                    // followed by "50%".
                    if (s.Wet > 0.02f)
                        parts.Add($"{s.Label} {s.Wet:0%}");
                    else
                        parts.Add(s.Label);
                    // At most six active stages are listed, and any later ones are left out.
                    if (parts.Count >= 6)
                        break;
                }

                return parts.Count == 0 ? "SIG · pure" : "SIG · " + string.Join(" · ", parts);
            }
        }
    }

    public Stage[] Snapshot()
    {
        // A copy is returned, so callers can iterate it without holding the lock.
        lock (_gate)
            return _stages.ToArray();
    }
}
