using System.IO;
using Xunit;

public class HexTypeTests
{
    // The first address digit after a record's length picks the bit it clears: '0' then a digit
    // from '4' clears bit 1, '1' clears bit 1, '2' to 'A' clear bit 0.
    [Theory]
    [InlineData(":10000000FF\n:00000001FF\n", 3)]
    [InlineData(":10040000FF\n", 1)]
    [InlineData(":10100000FF\n", 1)]
    [InlineData(":10200000FF\n", 2)]
    [InlineData(":10040000FF\n:10A00000FF\n", 0)]
    public void EachRecordClearsTheBitItsAddressNames(string Records, byte Expected)
    {
        string File = Path.GetTempFileName();
        System.IO.File.WriteAllText(File, Records);

        Assert.Equal(Expected, eRICmodule.HexType(File));
        System.IO.File.Delete(File);
    }
}
