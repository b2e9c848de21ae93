using System.Collections.Generic;

namespace SnowDay;

/// <summary>Watches one wearer's snowshoes: decides which messages are due and keeps
/// the totals for the minute.</summary>
internal sealed class ShoeWatch
{
    /// <summary>How long one `why wade:` countdown waits before it fires again.</summary>
    internal const float WadeEvery = 10f;

    /// <summary>How long after a change a block change waits before it is reported.</summary>
    internal const float ChangeEvery = 2f;

    [System.Flags]
    internal enum Due
    {
        None = 0,
        Start = 1 << 0,
        PutOn = 1 << 1,
        TakenOff = 1 << 2,
        LookOnly = 1 << 3,
        Stop = 1 << 4,
        Again = 1 << 5,
        Wade = 1 << 6
    }

    /// <summary>One poll's reading of the wearer and his situation: what the decision runs on.</summary>
    internal struct Frame
    {
        public float Now;
        public bool Worn; // his own leg is the item
        public bool Looks; // the leg carries the look but no item
        public ShoeBlock Block;
        public bool OnTop;
        public bool Wading;
    }

    /// <summary>The words a round of messages is dressed in.</summary>
    internal struct Words
    {
        public string Where;
        public string Item;
        public string Facts;
        public string Why;
        public string Snow;
        public string Floor;
        public string Legs;
    }

    private bool m_started;
    private bool m_worn;
    private bool m_looks;
    private bool m_wading;
    private ShoeBlock m_block = ShoeBlock.None;
    /// <summary>
    /// MinValue makes the first countdown due at once.
    /// </summary>
    private float m_nextWade = float.MinValue;
    private float m_nextChange = float.MinValue;

    /// <summary>Seconds counted this minute.</summary>
    internal float WornTime;
    internal float TopTime;
    internal float WadeTime;
    internal readonly Dictionary<string, float> WadeWhy = new Dictionary<string, float>();

    internal bool Started => m_started;

    internal void Reset()
    {
        m_started = m_worn = m_looks = m_wading = false;
        m_block = ShoeBlock.None;
        m_nextWade = m_nextChange = float.MinValue;
    }

    /// <summary>One poll's decisions for the wearer.
    /// Putting on or taking off is due at once and starts the change timer.
    /// Look only is due when the leg shows the look without the item, newly or after the item was worn.
    /// A block change while worn is due only once the change timer has run out.
    /// While wading, a `why wade:` message is due at the start and then every WadeEvery seconds.</summary>
    internal Due Step(Frame f, float dt)
    {
        Due due = Due.None;

        // The first poll only records the state and announces arrival; change messages start from
        // the next one.
        if (!m_started)
        {
            m_started = true;
            m_worn = f.Worn;
            m_looks = f.Looks;
            m_block = f.Block;
            due |= Due.Start;

            if (f.Looks && !f.Worn)
            {
                due |= Due.LookOnly;
            }
        }
        else
        {
            if (f.Worn != m_worn)
            {
                due |= f.Worn ? Due.PutOn : Due.TakenOff;
                m_worn = f.Worn;
                m_block = f.Block;
                m_nextChange = f.Now + ChangeEvery;
            }

            // Look only is told when the look newly appears, or when the item has just been
            // replaced by its look.
            if (f.Looks && !f.Worn && (!m_looks || m_worn))
            {
                // Not told in the same poll as putting the item on.
                if ((due & Due.PutOn) == 0)
                {
                    due |= Due.LookOnly;
                }
            }

            m_looks = f.Looks;

            // Block changes wait for the change timer and are not told in a poll that already
            // tells of putting on or taking off; the recorded block is only updated once it is
            // told.
            if (f.Worn && f.Block != m_block && (due & (Due.PutOn | Due.TakenOff)) == 0
                && f.Now >= m_nextChange)
            {
                due |= f.Block == ShoeBlock.None ? Due.Again : Due.Stop;
                m_block = f.Block;
                m_nextChange = f.Now + ChangeEvery;
            }
        }

        if (f.Worn)
        {
            WornTime += dt;
        }

        if (f.OnTop)
        {
            TopTime += dt;
        }

        // A wearer is counted as wading only while he also wears the shoes or their look and is
        // not on top.
        bool wading = (f.Worn || f.Looks) && f.Wading && !f.OnTop;

        if (wading)
        {
            WadeTime += dt;

            // A new spell starts its countdown, never a leftover from before.
            if (!m_wading)
            {
                m_nextWade = float.MinValue;
            }

            // Due on the first wading poll, then every WadeEvery seconds while wading lasts.
            if (f.Now >= m_nextWade)
            {
                due |= Due.Wade;
                m_nextWade = f.Now + WadeEvery;
            }
        }

        m_wading = wading;

        return due;
    }

    /// <summary>Ticks what holds the wearer down, and for how long.</summary>
    internal void CountWade(string why, float dt)
    {
        // A missing reason is counted as "?" so it is still seen.
        if (string.IsNullOrEmpty(why))
        {
            why = "?";
        }

        // Fold anything beyond sixteen reasons into `other` rather than let the set grow.
        if (WadeWhy.Count >= 16 && !WadeWhy.ContainsKey(why))
        {
            why = "other";
        }

        WadeWhy.TryGetValue(why, out float soFar);
        WadeWhy[why] = soFar + dt;
    }

    internal void ClearMinute()
    {
        WornTime = TopTime = WadeTime = 0f;
        WadeWhy.Clear();
    }

    /// <summary>The messages that are due, each with its key, in the words given.</summary>
    internal static List<KeyValuePair<string, string>> Lines(Due due, Frame f, Words w)
    {
        List<KeyValuePair<string, string>> lines = new List<KeyValuePair<string, string>>();
        // An empty reason means the shoes hold the wearer up.
        string holdsUp = string.IsNullOrEmpty(w.Why) ? "yes, on the deep snow of the Deep North" : "not now: " + w.Why;

        if ((due & Due.Start) != 0)
        {
            lines.Add(new KeyValuePair<string, string>("shoe-start", f.Worn
                ? "Snowshoes: you arrive at " + w.Where + " wearing them (" + w.Item + "); they hold you up: " + holdsUp + ". Facts: " + w.Facts + "."
                : "Snowshoes: you arrive at " + w.Where + " not wearing them (legs slot: " + ShoeGate.LegsText(w.Legs) + ")."));
        }

        if ((due & Due.PutOn) != 0)
        {
            lines.Add(new KeyValuePair<string, string>("shoe-puton",
                "Snowshoes: put on at " + w.Where + " (" + w.Item + "); they hold you up: " + holdsUp + ". Facts: " + w.Facts + "."));
        }

        if ((due & Due.TakenOff) != 0)
        {
            lines.Add(new KeyValuePair<string, string>("shoe-takeoff",
                "Snowshoes: taken off at " + w.Where + " (the legs slot now holds " + ShoeGate.LegsText(w.Legs) + ")."));
        }

        if ((due & Due.LookOnly) != 0)
        {
            lines.Add(new KeyValuePair<string, string>("shoe-look",
                "Snowshoes: your legs show snowshoes at " + w.Where + ", but the legs slot holds "
                + ShoeGate.LegsText(w.Legs) + ": only their look is worn (" + ShoeGate.LookSource
                + "), so they don't hold you up. Put the snowshoes themselves in the legs slot."));
        }

        if ((due & Due.Stop) != 0)
        {
            lines.Add(new KeyValuePair<string, string>("shoe-stop",
                "Snowshoes: they stop holding you up at " + w.Where + ": " + w.Why + "."));
        }

        if ((due & Due.Again) != 0)
        {
            lines.Add(new KeyValuePair<string, string>("shoe-again",
                "Snowshoes: they hold you up again at " + w.Where + " (on the deep snow of the Deep North)."));
        }

        if ((due & Due.Wade) != 0)
        {
            lines.Add(new KeyValuePair<string, string>("shoe-wade",
                "Snowshoes: not on top of the snow at " + w.Where + " although "
                + (f.Worn ? "you wear them" : "your legs look like them")
                + ": " + (string.IsNullOrEmpty(w.Why) ? "?" : w.Why) + "; " + w.Snow
                + "; floor: " + w.Floor + "."));
        }

        return lines;
    }
}
