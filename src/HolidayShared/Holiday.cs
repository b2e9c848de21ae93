/*
 * Decides whether Christmas decorations are on, and keeps every player in a lobby on the same
 * answer. Season holds the pure date rules. Holiday runs those rules only on the host, from two
 * config entries. A client only records the host's one-byte word, which arrives either inside a
 * game's own settings message through WriteField and ReadField, or through two named messages that
 * Holiday registers itself. A hidden runner calls Tick four times a second; Tick notices a session
 * starting or ending and re-decides on landing and every ten seconds in orbit. Refresh raises
 * Changed only when the effective value flips.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HolidayShared
{
    internal static class Season
    {
        // Christmas: 1 December through 6 January inclusive.
        internal static bool IsChristmas(DateTime day)
        {
            // Any December day passes the first test. The 7th of January fails both tests, so it
            // is off.
            return day.Month == 12 || (day.Month == 1 && day.Day <= 6);
        }

        // The host's call.
        internal static bool Decide(ChristmasMode mode, DateTime today)
        {
            // Off, and any other mode value, falls through to false. Only Auto looks at the date.
            return mode == ChristmasMode.On || (mode == ChristmasMode.Auto && IsChristmas(today));
        }

        // The date Auto reads. Blank means the real one.
        internal static DateTime Today(string testDate, DateTime now, out bool overridden)
        {
            DateTime day;
            overridden = TryParse(testDate, now, out day);
            // Without a usable test date, .Date drops the time of day, so both branches yield a
            // midnight.
            return overridden ? day : now.Date;
        }

        // The test date, as a full date or as month and day of this year.
        internal static bool TryParse(string testDate, DateTime now, out DateTime day)
        {
            day = default(DateTime);
            // Null and whitespace both count as blank, so Auto then reads the real date.
            string s = (testDate ?? "").Trim();
            if (s.Length == 0) return false;
            if (DateTime.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out day)) return true;
            // The month-day form is prefixed with the current year from now, so "12-24" is tried
            // as that year followed by -12-24. A month-day that does not exist in that year fails
            // both attempts, and the real date is used.
            if (DateTime.TryParseExact(now.Year + "-" + s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out day)) return true;
            return false;
        }

        internal static string Why(ChristmasMode mode, DateTime today, bool overridden)
        {
            if (mode == ChristmasMode.On) return "set to On";
            if (mode == ChristmasMode.Off) return "set to Off";
            // For example, Auto with a test date of 12-24 yields "Auto, 24 Dec (test date) is in 1
            // Dec to 6 Jan".
            string date = today.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture) + (overridden ? " (test date)" : "");
            return "Auto, " + date + (IsChristmas(today) ? " is in 1 Dec to 6 Jan" : " is outside 1 Dec to 6 Jan");
        }
    }

    // The host decides on the date, then tells the rest.
    internal sealed class Holiday
    {
        /// <summary>
        /// Only the host reads these when it decides; a client's own values never affect On.
        /// </summary>
        internal readonly ConfigEntry<ChristmasMode> Mode;
        internal readonly ConfigEntry<string> TestDate;
        private readonly string _tag;
        private readonly ManualLogSource _log;
        private readonly Action _broadcast;
        /// <summary>
        /// The message names are built from the tag, so instances with different tags keep separate
        /// handlers.
        /// </summary>
        private readonly string _msgAsk, _msgState;

        private NetworkManager _nm;
        /// <summary>
        /// _decided stays false until the host's first Decide in a session. _ownRegistered records
        /// whether this session's named-message handler is in place.
        /// </summary>
        private bool _ownRegistered, _decided, _hostOn;
        /// <summary>
        /// _hostKnown says whether the host has answered at all. _hostWord is that answer, and
        /// stays false until then.
        /// </summary>
        private bool _hostKnown, _hostWord;
        /// <summary>
        /// The value Changed last reported, compared in Refresh so handlers run only on a flip.
        /// </summary>
        private bool _last;
        private float _nextDateCheck, _nextAsk;
        /// <summary>
        /// Counts the client's requests for the host's state, which sets how far apart the retries
        /// are.
        /// </summary>
        private int _asks;
        /// <summary>
        /// The previous tick's landed flag, so a landing triggers one Decide on its rising edge
        /// rather than every tick while landed.
        /// </summary>
        private bool _wasLanded;
        private string _why = "not in a lobby";

        /// <summary>
        /// Raised from Refresh with the new value. Each handler is called separately, so one
        /// throwing does not stop the rest.
        /// </summary>
        internal event Action<bool> Changed;

        // broadcast, when given, is the host's own way to tell the clients,
        // for a game that already sends its settings inside a round's open.
        internal Holiday(ConfigFile config, ManualLogSource log, string tag, Action broadcast = null)
        {
            _tag = tag;
            _log = log;
            _broadcast = broadcast;
            _msgAsk = tag + ".Xmas.Ask";
            _msgState = tag + ".Xmas";

            Mode = config.Bind("Holiday", "Christmas", ChristmasMode.Auto, "Christmas decorations. Auto: on from 1 December to 6 January by the host's date. On or Off: always. The host's setting counts for everyone; a client follows the host, and stays off when the host doesn't have it.");
            TestDate = config.Bind("Holiday", "ChristmasTestDate", "", "Testing: the date Auto pretends it is, as 2026-12-24 or 12-24 (this year). Blank uses the real date.");
            Mode.SettingChanged += delegate { Decide("Christmas set to " + Mode.Value); };
            TestDate.SettingChanged += delegate { Decide("test date " + (string.IsNullOrWhiteSpace(TestDate.Value) ? "cleared" : TestDate.Value)); };

            // The hidden object survives scene loads, so its runner keeps calling Tick across
            // menus and rounds.
            GameObject go = new GameObject("HolidayRunner." + tag);
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<HolidayRunner>().Holiday = this;

        }

        /// <summary>
        /// Off whenever there is no listening session. On the host it decides on first use; on a
        /// client it is on only once the host has said yes.
        /// </summary>
        internal bool On
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening) return false;
                if (nm.IsServer)
                {
                    if (!_decided) Decide("lobby opened");
                    return _hostOn;
                }
                return _hostKnown && _hostWord;
            }
        }

        internal string Why { get { return IsClient ? (_hostKnown ? "the host's word" : "no word from the host") : _why; } }
        internal bool IsClient { get { NetworkManager nm = NetworkManager.Singleton; return nm != null && nm.IsListening && !nm.IsServer; } }
        internal bool IsHost { get { NetworkManager nm = NetworkManager.Singleton; return nm != null && nm.IsListening && nm.IsServer; } }

        // One byte for a game's settings message: 1 on, 0 off, absent from a host that doesn't send.
        internal byte Field { get { return (byte)(On ? 1 : 0); } }

        internal void WriteField(FastBufferWriter w)
        {
            byte field = Field;
            w.WriteValueSafe(in field);
        }

        /// <summary>
        /// Only bit 0 of the byte counts.
        /// </summary>
        internal void ReadField(FastBufferReader r)
        {
            // A host that writes no field leaves nothing to read, so the client treats the host as
            // silent and stays off instead of failing on a short read.
            if (r.Position + 1 <= r.Length)
            {
                byte field;
                r.ReadValueSafe(out field);
                FromHost((field & 1) != 0);
            }
            else FromHost(null);
        }

        // The host's word on Christmas; null when the host sends none.
        internal void FromHost(bool? on)
        {
            if (!IsClient) return;
            // changed only controls the log line. Refresh runs every time and suppresses repeats
            // itself.
            bool changed = _hostKnown != on.HasValue || (_hostWord != (on ?? false));
            _hostKnown = on.HasValue;
            _hostWord = on ?? false;
            if (changed) _log.LogInfo(_tag + ": Christmas " + (on ?? false ? "on" : "off") + ", " + (on.HasValue ? "the host's word" : "the host sends no Christmas field") + ".");
            Refresh();
        }

        internal void Decide(string reason)
        {
            // Clients never decide; they only follow FromHost.
            if (!IsHost) return;
            DateTime today; bool overridden;
            today = Season.Today(TestDate.Value, DateTime.Now, out overridden);
            bool want = Season.Decide(Mode.Value, today);
            _why = Season.Why(Mode.Value, today, overridden);
            bool first = !_decided;
            // The first decision in a session always counts as a change, so its log line and
            // Refresh happen even when the answer is off.
            bool changed = first || want != _hostOn;
            _decided = true;
            _hostOn = want;
            // A re-check with the same answer still updates _why, but stays quiet.
            if (!changed) return;
            _log.LogInfo(_tag + ": Christmas " + (want ? "on" : "off") + " (" + _why + "; " + reason + ").");
            Refresh();
            // The first decision is not pushed. Clients get it by asking, or through the game's
            // own settings message; only later flips are broadcast.
            if (!first) Broadcast();
        }

        // The change, to everyone. The host's own way, or the mod's packet.
        internal void Broadcast()
        {
            if (!IsHost) return;
            if (_broadcast != null)
            {
                // A failing hook is logged and swallowed, so Decide still completes.
                try { _broadcast(); } catch (Exception e) { _log.LogWarning(_tag + ": Christmas broadcast: " + e.Message); }
                return;
            }
            // Without a hook, every connected client except the host's own id gets the state
            // packet.
            foreach (ulong id in NetworkManager.Singleton.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId) SendState(id);
        }

        // From the runner's Update: the date is checked again while in orbit, not only at landing.
        internal void Tick()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Leaving a session clears all per-session state. Refresh then reports off, because On
            // is false without a listening manager.
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                if (_nm != null) EndSession();
                Refresh();
                return;
            }
            // A different manager means a new session, so the old one's handlers and state are
            // dropped first.
            if (nm != _nm)
            {
                if (_nm != null) EndSession();
                _nm = nm;
            }
            if (_broadcast == null) TickOwnMessage(nm);
            if (nm.IsServer)
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor != null)
                {
                    bool landed = sor.shipHasLanded;
                    // Landing decides at once. In the ship phase the date is re-read at most every
                    // 10 seconds, so crossing midnight into the 7th of January turns decorations
                    // off within about that time.
                    if (landed && !_wasLanded) Decide("landing");
                    else if (sor.inShipPhase && Time.unscaledTime >= _nextDateCheck)
                    {
                        _nextDateCheck = Time.unscaledTime + 10f;
                        Decide("in orbit");
                    }
                    _wasLanded = landed;
                }
                else if (!_decided) Decide("lobby opened");
            }
            Refresh();
        }

        private void EndSession()
        {
            // Each unregister failure is ignored, so the reset below always completes.
            if (_ownRegistered && _nm != null && _nm.CustomMessagingManager != null)
            {
                try { _nm.CustomMessagingManager.UnregisterNamedMessageHandler(_msgAsk); } catch { }
                try { _nm.CustomMessagingManager.UnregisterNamedMessageHandler(_msgState); } catch { }
            }
            _nm = null;
            _ownRegistered = false;
            _decided = false;
            _hostOn = false;
            _hostKnown = false;
            _hostWord = false;
            _why = "not in a lobby";
            _nextDateCheck = 0f;
            _nextAsk = 0f;
            _asks = 0;
            _wasLanded = false;
        }

        private void Refresh()
        {
            bool now = On;
            if (now == _last) return;
            _last = now;
            Action<bool> handlers = Changed;
            if (handlers == null) return;
            foreach (Action<bool> handler in handlers.GetInvocationList())
                try { handler(now); }
                catch (Exception e) { _log.LogError(string.Format("{0}: Christmas {1} handler: {2}", _tag, now ? "on" : "off", e)); }
        }

        // The mod's own packet, for a game that has nothing of its own to carry it.
        private void TickOwnMessage(NetworkManager nm)
        {
            // Each side registers only what it needs: the host answers asks, and the client reads
            // state.
            if (!_ownRegistered)
            {
                CustomMessagingManager cmm = nm.CustomMessagingManager;
                if (nm.IsServer)
                    cmm.RegisterNamedMessageHandler(_msgAsk, delegate(ulong sender, FastBufferReader r) { SendState(sender); });
                else
                    cmm.RegisterNamedMessageHandler(_msgState, delegate(ulong sender, FastBufferReader r) { ReadField(r); });
                _ownRegistered = true;
            }
            // A client keeps asking until the host answers. The first ten asks come 3 seconds
            // apart and later ones every 15. A host that never answers leaves the client off.
            if (nm.IsServer || !nm.IsConnectedClient || _hostKnown || Time.unscaledTime < _nextAsk) return;
            _nextAsk = Time.unscaledTime + (_asks < 10 ? 3f : 15f);
            _asks++;
            // The ask carries no body; the host replies to its sender.
            Send(_msgAsk, NetworkManager.ServerClientId, null);
        }

        private void SendState(ulong to) { Send(_msgState, to, WriteField); }

        private static void Send(string name, ulong to, Action<FastBufferWriter> write)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            // The writer starts at 8 bytes and may grow to 64, which holds the single state byte.
            // The using block disposes the Temp allocation right after the send.
            FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp, 64);
            using (w)
            {
                if (write != null) write(w);
                // Reliable sequenced delivery keeps successive states in order, so the last one
                // sent is the one a client keeps.
                nm.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
            }
        }
    }

    internal sealed class HolidayRunner : MonoBehaviour
    {
        internal Holiday Holiday;
        private float _next;
        private void Update()
        {
            // The unscaled clock keeps the quarter-second pace even when game time is slowed or
            // paused.
            if (Holiday == null || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            // A throwing Tick is logged, and the next Update tries again.
            try { Holiday.Tick(); }
            catch (Exception e) { Debug.LogWarning("Holiday tick: " + e.Message); }
        }
    }
}
