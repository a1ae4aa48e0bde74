/*
 * Describes a checksum row pairing serial number and checksum strings by index.
 */
namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public interface ICheckSumCalTable
    {
        int CalIndex { get; set; }
        string SerialNumber { get; set; }
        string CheckSum { get; set; }
    }
}
