/*
 * Declares three client kinds as an enum with the default values zero to two.
 */
namespace DRAVEVIO.Robotics.Paint.IO.FileServices
{
    public enum ClientType
    {
        Controller,
        PIB,
        IpsUser
    }
}
