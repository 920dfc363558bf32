/*
 * Four driving ability values as an enum, numbered zero to three in order.
 */
namespace Convoys
{
    public enum DrivingAbilities
    {
        OffroadWhenShot,
        Ramming,
        Brakecheck,
        DriverAvoidBeingShot,
    }
}
