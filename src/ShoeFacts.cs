namespace SnowDay
{
    // Why the snowshoes don't carry the player on top of the snow.
    internal enum ShoeBlock
    {
        None = 0,
        Off = 1,
        WalkOff = 2,
        NotWorn = 3,
        LookOnly = 4,
        WornOut = 5,
        Dead = 6,
        Riding = 7,
        Cart = 8,
        Sitting = 9,
        Swimming = 10,
        Flying = 11,
        Teleporting = 12,
    }

    // What is known about the player and the worn shoes for one check.
    internal struct ShoeFacts
    {
        public bool On;
        public bool WalkOnTop;
        public bool LegIsShoes;
        public bool LooksLikeShoes;
        public string Legs;
        public bool UseDurability;
        public float Durability;
        public float MaxDurability;
        public bool Dead;
        public bool Riding;
        public bool Cart;
        public bool Attached;
        public bool Swimming;
        public bool DebugFlying;
        public bool Teleporting;
    }
}
