namespace Convoys
{
    /// <summary>
    /// Stages take values 0 to 5 in the order they happen, from ConvoyTraveling to CargoDelivered.
    /// The default value is ConvoyTraveling. Inserting or reordering members shifts every later
    /// value, including any stored number or ordered comparison.
    /// </summary>
    public enum MissionStatus
    {
        /// <summary>
        /// Convoy is still on the way to the drop off location
        /// </summary>
        ConvoyTraveling,
        /// <summary>
        /// Convoy is arrived to the destination
        /// </summary>
        ConvoyOnDestination,
        /// <summary>
        /// Convoy was alerted by the player, but cargo isn't hijacked yet
        /// </summary>
        ConvoyCompromised,
        /// <summary>
        /// Descision time has come to either drive away or hijack the truck
        /// </summary>
        ConvoyHijacked,
        /// <summary>
        /// Cargo is dropped off
        /// </summary>
        CargoOnDropOff,
        /// <summary>
        /// Cargo is delivered and finished mission
        /// </summary>
        CargoDelivered
    }
}
