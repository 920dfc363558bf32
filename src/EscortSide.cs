/*
 * Six escort positions with explicit values; Behind is -1, one below Ahead's zero.
 */
namespace Convoys
{
    public enum EscortSide
    {
        Behind = -1,
        Ahead = 0,
        Left = 1,
        Right = 2,
        BackLeft = 3,
        BackRight = 4
    }
}
