/*
 * Nine cargo kinds as an enum, numbered zero to eight in declared order.
 */
namespace Convoys
{
    public enum CargoTypeEnum
    {
        Money,
        LaunderyMoney,
        VehicleItem,
        Item,
        Weapon,
        Vehicle,
        Prisoner,
        VIP,
        Gold
    }
}
