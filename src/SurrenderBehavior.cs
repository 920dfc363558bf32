/*
 * Six surrender behaviors as an enum, numbered zero to five in declared order.
 */
namespace Convoys
{
    public enum SurrenderBehavior
    {
        OutGunned,
        Cornered,
        ShotAtAlways,
        ShotAtLikely,
        ShotAtUnlikely,
        Never,
    }
}
