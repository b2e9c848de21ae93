/*
 * Keeps the host's per-moon snow decision in step across a Netcode session through two named
 * messages. Tick must be called regularly: it registers handlers for the current NetworkManager
 * and role, and on the host it resends the moon id and flags to every client that has asked
 * whenever either changes. A client asks again every 3 seconds until it holds an answer for the
 * moon it is on. Amount and Allowed read the local settings on the host and the last received
 * answer on a client, and Dispose drops handlers and session state.
 */
using System.Collections.Generic;
using HolidayShared;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SnowDay;

// The host is the sole authority for snow in a session.
internal sealed class HostState : System.IDisposable
{
    /// <summary>
    /// The host listens for Ask, and clients listen for State.
    /// </summary>
    private const string Ask = "SnowDay.Request.v1";
    private const string State = "SnowDay.State.v1";

    private readonly Holiday season;
    private NetworkManager? session;
    private bool server, known, allowed;
    private int remoteMoon, sentMoon;
    private SnowAmount remoteAmount;
    private float nextAsk;
    private readonly HashSet<ulong> listeners = new();
    /// <summary>
    /// 255 never equals a real flags byte, whose largest value is 5, so the first host Tick always
    /// sends.
    /// </summary>
    private byte sentFlags = 255;

    internal HostState(Holiday season) => this.season = season;

    /// <summary>
    /// A deterministic hash of the scene name, computed the same way on host and clients so both
    /// can compare moons; overflow wraps because of unchecked.
    /// </summary>
    private static int MoonId(string scene)
    {
        unchecked
        {
            int h = 17;
            foreach (char c in scene)
                h = h * 31 + c;
            return h;
        }
    }

    internal SnowAmount Amount => server ? Settings.Amount.Value : remoteAmount;

    /// <summary>
    /// False with no listening session. A client counts only a reply naming the moon it is on now,
    /// so after a moon change it reports false until the new reply arrives.
    /// </summary>
    internal bool Allowed => session != null && session.IsListening
        ? server ? season.On && !Settings.IsSkipped(Settings.SceneName)
            : known && remoteMoon == MoonId(Settings.SceneName) && allowed
        : false;

    internal void Tick()
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null)
        {
            if (session != null || known)
                Dispose();
            return;
        }
        // A new manager, or a switch between host and client, drops the old handlers and registers
        // the ones for the current role.
        if (manager != session || server != manager.IsServer)
        {
            Dispose();
            session = manager;
            server = manager.IsServer;
            manager.OnClientDisconnectCallback += Disconnected;
            if (server)
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Ask, OnAsk);
            else
                manager.CustomMessagingManager.RegisterNamedMessageHandler(State, OnState);
        }
        int moon = MoonId(Settings.SceneName);
        if (server)
        {
            byte flags = Flags();
            // Nothing is sent while the moon and flags are unchanged, so messages go out only on
            // changes.
            if (moon == sentMoon && flags == sentFlags)
                return;
            sentMoon = moon;
            sentFlags = flags;
            // Push the same moon-local result to every current listener
            foreach (ulong peer in listeners)
                Send(peer);
        }
        else if (manager.IsConnectedClient && (!known || remoteMoon != moon) && Time.unscaledTime >= nextAsk)
        {
            // Throttles requests to one every 3 seconds of unscaled time until a reply for this
            // moon arrives.
            nextAsk = Time.unscaledTime + 3f;
            using var writer = new FastBufferWriter(1, Allocator.Temp);
            manager.CustomMessagingManager.SendNamedMessage(Ask, NetworkManager.ServerClientId, writer,
                NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>
    /// Bit 0 is the per-moon allowed flag and the bits above it hold the amount: amount 2 with snow
    /// allowed gives (2 &lt;&lt; 1) | 1 = 5.
    /// </summary>
    private byte Flags() => (byte)(((byte)Settings.Amount.Value << 1) |
                                   (season.On && !Settings.IsSkipped(Settings.SceneName) ? 1 : 0));

    private void OnAsk(ulong peer, FastBufferReader reader)
    {
        // Ignores requests received on a client, sent by the host itself, or coming from peers not
        // in the connected list.
        if (!server || peer == NetworkManager.ServerClientId ||
            !session!.ConnectedClients.ContainsKey(peer)) return;
        listeners.Add(peer);
        Send(peer);
    }

    private void Send(ulong peer)
    {
        // The payload is a 4-byte moon id followed by one flags byte.
        using var writer = new FastBufferWriter(8, Allocator.Temp);
        int moon = MoonId(Settings.SceneName);
        writer.WriteValueSafe(in moon);
        byte flags = Flags();
        writer.WriteValueSafe(in flags);
        session!.CustomMessagingManager.SendNamedMessage(State, peer, writer, NetworkDelivery.Reliable);
    }

    private void OnState(ulong sender, FastBufferReader reader)
    {
        // Accepts only messages from the host that have at least 5 readable bytes, matching the
        // layout Send writes.
        if (server || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(5))
            return;
        reader.ReadValueSafe(out int moon);
        reader.ReadValueSafe(out byte flags);
        // Amounts above 2 are rejected, which leaves the previous answer in place.
        if ((flags >> 1) > 2) return;
        remoteMoon = moon;
        remoteAmount = (SnowAmount)(flags >> 1);
        allowed = (flags & 1) != 0;
        known = true;
    }

    private void Disconnected(ulong peer)
    {
        if (server)
        {
            listeners.Remove(peer);
            return;
        }
        // A client drops its state when the host or the client itself disconnects, and the next
        // Tick re-registers if the manager is still listening.
        if (peer == NetworkManager.ServerClientId || peer == session!.LocalClientId)
            Dispose();
    }

    public void Dispose()
    {
        if (session != null)
        {
            session.OnClientDisconnectCallback -= Disconnected;
            // Must run before server is reset, because it picks the handler registered for the
            // role held at that time.
            session.CustomMessagingManager?.UnregisterNamedMessageHandler(server ? Ask : State);
        }
        session = null;
        known = false;
        server = false;
        nextAsk = 0f;
        listeners.Clear();
        sentFlags = 255;
    }
}
