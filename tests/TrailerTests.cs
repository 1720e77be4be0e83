/*
 * Checks DesktopTrailer.ReadFromFile on a temporary file: it gives null for bytes with no trailer,
 * for a missing file and for a damaged length, and gives the address back after Build's bytes are
 * appended.
 */
using Discord.Services;

namespace GoyGoy.Tests;

public class TrailerTests
{
    [Fact]
    public void ReadsTheAddressAppendedToAFileAndNullOtherwise()
    {
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        Assert.Null(DesktopTrailer.ReadFromFile(file));
        Assert.Null(DesktopTrailer.ReadFromFile(file + ".missing"));

        File.WriteAllBytes(file, new byte[] { 1, 2, 3 }.Concat(DesktopTrailer.Build("http://127.0.0.1:5000")).ToArray());
        Assert.Equal("http://127.0.0.1:5000", DesktopTrailer.ReadFromFile(file));

        var broken = File.ReadAllBytes(file);
        broken[broken.Length - 20] = 0x7f; // the length no longer fits the file
        File.WriteAllBytes(file, broken);
        Assert.Null(DesktopTrailer.ReadFromFile(file));
    }
}
