/*
 * Card types by the byte value stored on the card. GetEquipmentType accepts only 1 through 4.
 */
namespace TorteVo
{
    public enum EquipmentType : byte
    {
        DriverCard = 1,
        WorkshopCard = 2,
        ControlCard = 3,
        CompanyCard = 4,
    }
}
