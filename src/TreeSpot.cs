namespace SnowDay
{
    // A trunk's place and the radius of its well.
    internal readonly struct TreeSpot
    {
        internal readonly float X;
        internal readonly float Z;
        internal readonly float R;

        internal TreeSpot(float x, float z, float r)
        {
            X = x;
            Z = z;
            R = r;
        }
    }
}
