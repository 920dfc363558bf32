/*
 * Six contact values as an enum, numbered zero to five in declared order.
 */
namespace Convoys
{
    public enum Contact
    {
        Lamar,
        Ron,
        Lester,
        SecuroServ,
        Anonymous,
        Agent14
    }
}
