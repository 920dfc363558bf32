namespace Convoys
{
    /// <summary>
    /// The default value is DrivingToDestination, because it is 0, so a convoy starts out driving
    /// unless set otherwise. Reordering members changes their numbers.
    /// </summary>
    public enum ConvoyState
    {
        /// <summary>
        /// Driving to the destination, will be in combat when attacked
        /// </summary>
        DrivingToDestination,
        /// <summary>
        /// In a firefight with the player
        /// </summary>
        Combat,
        /// <summary>
        /// Looking for vacant vehicle after failed escape from player.
        /// </summary>
        Fleeing
    }
}
