/*
 * Checks that Embedded.Get puts a readable 830 by 300 image in the assets folder when none exists,
 * and returns the path without replacing a file that is already there.
 */
using System.Drawing;
using System.IO;
using Xunit;

public class EmbeddedTests
{
    [Fact]
    public void BackgroundIsDecryptedFromTheExeUnlessAFileIsThere()
    {
        string onDisk = Path.Combine(Embedded.DataDir, "assets", "background.jpg");
        if (File.Exists(onDisk)) File.Delete(onDisk);
        Assert.Equal(onDisk, Embedded.Get("background.jpg", "assets"));
        using (Image image = Image.FromFile(onDisk)) Assert.Equal(new Size(830, 300), image.Size);

        File.WriteAllText(onDisk, "own");
        Assert.Equal(onDisk, Embedded.Get("background.jpg", "assets"));
        Assert.Equal("own", File.ReadAllText(onDisk));
    }
}
