/*
 * Three escort states as an enum, numbered zero to two in declared order.
 */
namespace Convoys
{
    public enum EscortState
    {
        Escorting,
        Combat,
        SecuringArea,
    }
}
