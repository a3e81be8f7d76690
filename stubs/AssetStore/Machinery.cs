// Stands in for the platform's device codes (DataSerialization.Machinery), with the numbers the
// game's player labels test: 31 X3, 32 X5, 33 X7 trainers, 21 MTS and 12 ANT+ links.
namespace DataSerialization
{
    public enum Machinery : sbyte
    {
        ANTMachinery = 12,
        CFEMachinery = 21,
        DLMachinery = 31,
        FBMachinery = 32,
        FCMachinery = 33
    }
}
