/*
 * Decides whether the wearer's snowshoes count, and explains why when they don't. IsShoes matches
 * an item by its shared name token, or by its drop prefab name with "(Clone)" removed. Decide runs
 * a ShoeFacts record through its checks in a fixed order and returns the first ShoeBlock that
 * applies, or None. Text and FactsText turn a block and its facts into readable sentences,
 * formatting numbers with the invariant culture.
 */
using System.Globalization;

namespace SnowDay;

/// <summary>Whether the wearer really is wearing Snowshoes, and if not, why.</summary>
internal static class ShoeGate
{
    /// <summary>The prefab's own name.</summary>
    internal const string PrefabName = "sylero_sd_Snowshoes";

    /// <summary>The item's shared name token.</summary>
    internal const string NameToken = "$item_sylero_sd_snowshoes";

    /// <summary>Where the look was put when the legs slot was taken: a vanity mod, say.</summary>
    internal static string LookSource = "another mod's look on the legs, such as a vanity slot";

    /// <summary>Whether an item is them: its name, or the prefab it drops as.</summary>
    internal static bool IsShoes(string sharedName, string dropPrefabName)
    {
        // Either a name-token match or a prefab match counts. A null drop name only skips the
        // prefab check.
        return sharedName == NameToken
            || (dropPrefabName != null && PrefabOf(dropPrefabName) == PrefabName);
    }

    /// <summary>A prefab name with `(Clone)` and what follows cut off, trimmed.</summary>
    internal static string PrefabOf(string name)
    {
        // Null or empty input comes back unchanged, so comparing the result against PrefabName
        // gives no match.
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }

        // The search is ordinal, so the case must match exactly. For example,
        // "sylero_sd_Snowshoes(Clone) 2" is cut at "(Clone)" and trimmed to "sylero_sd_Snowshoes".
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);

        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    internal static bool WornOut(ShoeFacts f)
    {
        // Shoes are worn out only when durability is used and the maximum is positive. With a
        // maximum of 0 they never wear out, however low the durability drops.
        return f.UseDurability && f.MaxDurability > 0f && f.Durability <= 0f;
    }

    internal static ShoeBlock Decide(ShoeFacts f)
    {
        // The first check that hits wins. So a wearer who is both dead and riding gets Dead, and
        // one with worn-out shoes who is swimming gets WornOut.
        if (!f.On)
        {
            return ShoeBlock.Off;
        }

        if (!f.WalkOnTop)
        {
            return ShoeBlock.WalkOff;
        }

        if (!f.LegIsShoes)
        {
            // The look only matters once the slot is known not to hold the shoes; it picks
            // LookOnly over NotWorn.
            return f.LooksLikeShoes ? ShoeBlock.LookOnly : ShoeBlock.NotWorn;
        }

        if (WornOut(f))
        {
            return ShoeBlock.WornOut;
        }

        if (f.Dead)
        {
            return ShoeBlock.Dead;
        }

        if (f.Riding)
        {
            return ShoeBlock.Riding;
        }

        if (f.Cart)
        {
            return ShoeBlock.Cart;
        }

        if (f.Attached)
        {
            return ShoeBlock.Sitting;
        }

        if (f.Swimming)
        {
            return ShoeBlock.Swimming;
        }

        if (f.DebugFlying)
        {
            return ShoeBlock.Flying;
        }

        if (f.Teleporting)
        {
            return ShoeBlock.Teleporting;
        }

        return ShoeBlock.None;
    }

    /// <summary>The reason, as a line of the log and a sentence of the talk.</summary>
    internal static string Text(ShoeBlock b, ShoeFacts f)
    {
        switch (b)
        {
            // None means nothing blocks the shoes, so it has no sentence.
            case ShoeBlock.None: return "";
            case ShoeBlock.Off: return "Snowshoes is off on this server";
            case ShoeBlock.WalkOff: return "Snowshoes walk on top is off on this server";
            case ShoeBlock.NotWorn: return "the legs slot holds " + LegsText(f.Legs) + ", not snowshoes";
            case ShoeBlock.LookOnly:
                return "only their look is worn: the legs slot holds " + LegsText(f.Legs) + " (" + LookSource + ")";
            case ShoeBlock.WornOut:
                // The "0" format rounds to a whole number, so a maximum of 199.6 prints as "200".
                return "they are worn out (durability 0 of " + F(f.MaxDurability, "0") + "; repair them at a workbench)";
            case ShoeBlock.Dead: return "dead";
            case ShoeBlock.Riding: return "riding (the mount wades)";
            case ShoeBlock.Cart: return "pulling a cart (you wade with it)";
            case ShoeBlock.Sitting: return "sitting or holding on to something";
            case ShoeBlock.Swimming: return "swimming";
            case ShoeBlock.Flying: return "flying (debug)";
            case ShoeBlock.Teleporting: return "teleporting or in a cutscene";
        }

        // A block not listed above falls back to its enum name.
        return b.ToString();
    }

    internal static string LegsText(string legs) => string.IsNullOrEmpty(legs) ? "nothing" : legs;

    internal static string FactsText(ShoeFacts f)
    {
        // Durability reads as "current/max", such as "12/200", only when durability is used;
        // otherwise it reads "not used".
        return "legs slot " + LegsText(f.Legs) + (f.LegIsShoes ? " (snowshoes)" : "")
            + ", legs look like snowshoes " + YesNo(f.LooksLikeShoes)
            + ", durability " + (f.UseDurability ? F(f.Durability, "0") + "/" + F(f.MaxDurability, "0") : "not used")
            + ", dead " + YesNo(f.Dead)
            + ", riding " + YesNo(f.Riding)
            + ", pulling a cart " + YesNo(f.Cart)
            + ", sitting " + YesNo(f.Attached)
            + ", swimming " + YesNo(f.Swimming)
            + ", flying " + YesNo(f.DebugFlying)
            + ", teleporting " + YesNo(f.Teleporting)
            + "; Snowshoes " + OnOff(f.On) + ", Snowshoes walk on top " + OnOff(f.WalkOnTop);
    }

    internal static string YesNo(bool b) => b ? "yes" : "no";

    internal static string OnOff(bool b) => b ? "on" : "off";

    /// <summary>
    /// The invariant culture keeps a dot as the decimal point on every machine. The default format
    /// gives two decimals, so 0.5 prints as "0.50".
    /// </summary>
    internal static string F(float v, string format = "0.00") =>
        v.ToString(format, CultureInfo.InvariantCulture);
}
