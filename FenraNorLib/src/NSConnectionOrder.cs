namespace FenraNorLib
{
    /// <summary>
    /// Which device of a pair takes the first place of a connection, that is its Device1: for video
    /// the decoding side. On a capability FIRST marks the side that goes first. For a pair, Forward
    /// (Straight) puts the first device of the pair first, Reverse (Inverted) the second, and None
    /// (Both) means the link has no direction and keeps the pair's order.
    /// </summary>
    public enum NSConnectionOrder
    {
        NONE = 0,
        FIRST = 1,
        Reverse = 2,

        None = NONE,
        Both = NONE,
        Forward = FIRST,
        Straight = FIRST,
        Inverted = Reverse
    }
}
