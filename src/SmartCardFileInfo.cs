/*
 * Describes one card file by ID, display name and byte size. Size stays 0 where it is not set.
 */
namespace TorteVo
{
    public struct SmartCardFileInfo
    {
        public TachoCardFiles Id;
        public string Name;
        public ushort Size;
    }
}
