namespace Convoys
{
    /// <summary>
    /// BackupPhoneCall is 0, which matches its description as the default, so
    /// default(PoliceAlertBehavior) gives it. The Backup and Police members come in phone-call and
    /// panic-button pairs. Adding members before PoliceIgnoreCalls shifts its value of 6.
    /// </summary>
    public enum PoliceAlertBehavior
    {
        /// <summary>
        /// Calls phone if player attacks convoy (default)
        /// </summary>
        BackupPhoneCall,
        /// <summary>
        /// Uses panic button if player attacks convoy
        /// </summary>
        BackupPanicButton,
        /// <summary>
        /// Calls phone if player attacks convoy
        /// </summary>
        PolicePhoneCall,
        /// <summary>
        /// Uses panic button if player attacks convoy
        /// </summary>
        PolicePanicButton,
        /// <summary>
        /// No calls
        /// </summary>
        NoCall,
        /// <summary>
        /// Doesn't call anyone and doesn't react if player shoots nearby
        /// </summary>
        FriendsButNoCall,
        /// <summary>
        /// Will either make panic calls, or phone backup if wanted level is +2 or higher
        /// </summary>
        PoliceIgnoreCalls,
    }
}
