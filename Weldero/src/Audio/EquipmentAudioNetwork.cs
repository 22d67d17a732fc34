/*
 * Broadcasts a numbered equipment sound cue from the player's owning peer and checks it on every
 * other peer before playing it. Send takes the next nonzero sequence from a per-player counter,
 * stamps it with network time and sends the packed message to everybody. Receive runs only on
 * non-owners: it fetches that player's Gate and passes the package to Accept, which rejects bad
 * senders, sizes, clocks, distances, styles, repeats and bursts. Pack and Accept must keep the
 * same field order. Register has to run for each player before that player's cues can be received.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Weldero.Visuals;
using UnityEngine;
using Jotunn.Managers;

namespace Weldero.Audio;

/// <summary>
/// Projects a locally resolved cue to other peers. The receiver only plays distinct ordered cues that
/// remain tiny, near the same player and inside a DataBuffer-sized message, so malformed same-mod
/// messages cannot create cumulative audio or network work.
/// </summary>
internal static class EquipmentAudioNetwork
{
    /// <summary>
    /// Register and Send both use this name, so it must match on every peer.
    /// </summary>
    internal const string RpcName = "Weldero.EquipmentAccent050";

    /// <summary>
    /// The lambda captures the player, so Receive knows which avatar a message belongs to.
    /// </summary>
    internal static void Register(Player player)
    {
        ZNetView net = player.GetComponent<ZNetView>();
        if (net && net.IsValid())
            net.Register<ZPackage>(RpcName, (sender, package) => Receive(player, sender, package));
    }

    internal static ZPackage Pack(Message message)
    {
        // The leading 1 is a format version that Accept requires exactly; the later writes are in
        // the order Accept reads them.
        ZPackage package = new();
        package.Write(1);
        package.Write(message.Sequence);
        package.Write(message.Ticks);
        package.Write(message.Impact);
        package.Write(message.Position);
        package.Write(message.Seed);
        package.Write(message.Pitch);
        package.Write(message.Style.Signature);
        return package;
    }

    internal static bool Accept(long sender, long owner, Vector3 origin, long clock, double now, ZPackage package,
        Gate gate, out Message message)
    {
        message = null;
        // Only the current ZDO owner of the player may send, and sender 0 is refused. The byte
        // bounds reject truncated or padded packages before anything is read.
        if (sender == 0 || sender != owner || !EquipmentAudio.Finite(origin)
            || package == null || package.Size() > 192 || package.Size() < 40) return false;

        try
        {
            if (package.ReadInt() != 1) return false;
            Message copy = new()
            {
                Sequence = package.ReadInt(),
                Ticks = package.ReadLong(),
                Impact = package.ReadBool(),
                Position = package.ReadVector3(),
                Seed = package.ReadInt(),
                Pitch = package.ReadSingle()
            };
            string signature = package.ReadString();
            // The read position must land exactly on the end, so trailing bytes fail. Sequence 0
            // is refused because Send never issues it.
            if (package.GetPos() != package.Size() || signature.Length > 96 || copy.Sequence == 0
                || !EquipmentAudio.Finite(copy.Position) || !float.IsFinite(copy.Pitch)
                || copy.Pitch < 0.870f || copy.Pitch > 1.120f) return false;

            // Reject stale or absurd clocks outright.
            double age = ((double)clock - copy.Ticks) / TimeSpan.TicksPerSecond;
            // Age is in seconds from the sender's stamp to local network time. A stamp 3 s old
            // passes and one 4 s old fails. Up to 0.75 s ahead is tolerated.
            if (age < -0.75 || age > 3.5 || !double.IsFinite(now)) return false;
            // Impacts may lie up to 160 m from the player's center and swings only 8 m; squared
            // lengths are compared, e.g. 8 m gives 64.
            float max = copy.Impact ? 160 : 8;
            if ((copy.Position - origin).sqrMagnitude > max * max) return false;
            copy.Style = FateVisualStyle.Decode(signature);
            if (!copy.Style.IsVisible) return false;

            bool initialized = gate.Initialized && gate.Owner == owner;
            // The subtraction is done in unsigned 32 bits, so the order survives wraparound. With
            // gate 5 and copy 3, delta is 0xFFFFFFFE (older) and is refused. With gate
            // int.MaxValue and copy int.MinValue, delta is 1 and is accepted.
            uint delta = unchecked((uint)(copy.Sequence - gate.Sequence));
            if (initialized && (delta == 0 || delta >= 0x8000_0000U)) return false;
            double previous = copy.Impact ? gate.Impact : gate.Swing;
            // Swings and impacts are throttled separately, at 0.12 s of unscaled time each.
            if (initialized && now - previous < 0.12) return false;
            // A new gate or a changed owner starts from clean timestamps. The gate is written only
            // after every check has passed, so a rejected message changes nothing.
            if (!initialized) gate.Swing = gate.Impact = -100;
            gate.Owner = owner;
            gate.Sequence = copy.Sequence;
            gate.Initialized = true;
            if (copy.Impact) gate.Impact = now;
            else gate.Swing = now;
            message = copy;
            return true;
        }
        catch (Exception)
        {
            // Any read past the data or malformed string counts as a rejection.
            return false;
        }
    }

    /// <summary>
    /// Per-player receive state: the last accepted owner and sequence, plus when the last swing and
    /// impact played.
    /// </summary>
    internal sealed class Gate
    {
        internal long Owner;
        internal int Sequence;
        internal bool Initialized;
        internal double Swing = -100, Impact = -100;
    }

    internal static void Send(EquipmentAudio.Cue cue, bool impact, Vector3 position)
    {
        Player player = cue.Player;
        ZNetView net = player ? player.GetComponent<ZNetView>() : null;
        // Only the owning peer sends, and only while the network is up.
        if (!net || !net.IsValid() || !net.IsOwner() || !ZNet.instance
            || !EquipmentAudio.Finite(position)) return;

        // The counter starts at 0, so the first sequence is 1.
        Counter counter = Sequences.GetValue(player, _ => new Counter());
        int next = ++counter.Value;
        // After int wraparound passes through 0, it is skipped because Accept refuses 0.
        if (next == 0) next = ++counter.Value;
        Message message = new()
        {
            Sequence = next,
            Seed = cue.Seed,
            Ticks = ZNet.instance.GetTime().Ticks,
            Impact = impact,
            Position = position,
            Style = cue.Style,
            Pitch = cue.Pitch
        };
        net.InvokeRPC(ZNetView.Everybody, RpcName, Pack(message));
    }

    internal sealed class Message
    {
        internal int Sequence, Seed;
        internal long Ticks;
        internal bool Impact;
        internal float Pitch;
        internal Vector3 Position;
        internal FateVisualStyle Style = new(0, 0, 0, 0, 0, 0, 0);
    }

    private sealed class Counter { internal int Value; }

    private static void Receive(Player player, long sender, ZPackage package)
    {
        // The owner ignores its own broadcast.
        if (!player || player.IsOwner() || !ZNet.instance || !FateVisuals.Available) return;
        ZNetView net = player.GetComponent<ZNetView>();
        if (!net || !net.IsValid()) return;

        Gate state = Gates.GetValue(player, _ => new Gate());
        // The owner comes from the ZDO and the origin from the player's center; the clock is
        // network ticks and now is unscaled time.
        if (!Accept(sender, net.GetZDO().GetOwner(), player.GetCenterPoint(), ZNet.instance.GetTime().Ticks,
                Time.unscaledTime, package, state, out Message message))
            return;

        try
        {
            // Playback errors are reported through Failure instead of escaping into the RPC
            // handler.
            EquipmentAudio.Pulse(player, message.Seed);
            EquipmentAudio.Play(message.Style, message.Position, message.Impact, message.Sequence, message.Pitch);
        }
        catch (Exception error)
        {
            EquipmentAudio.Failure(error);
        }
    }

    /// <summary>
    /// Weak tables keyed by Player, so the state disappears along with the player object.
    /// </summary>
    private static ConditionalWeakTable<Player, Gate> Gates = new();
    private static ConditionalWeakTable<Player, Counter> Sequences = new();

    /// <summary>
    /// Replacing the tables drops every gate and counter, so the next message each player sends or
    /// receives starts fresh.
    /// </summary>
    internal static void Reset()
    {
        Gates = new ConditionalWeakTable<Player, Gate>();
        Sequences = new ConditionalWeakTable<Player, Counter>();
    }
}
