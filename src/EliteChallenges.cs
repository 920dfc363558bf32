/*
 * Seven challenge values as an enum, numbered zero to six in declared order.
 */
namespace Convoys
{
    public enum EliteChallenges
    {
        Solo,
        NoDeaths,
        FirstPerson,
        DoneUnderFiveMinutes,
        NoWantedLevel,
        Hardcore,
        CriminalMastermind,
    }
}
