/*
 * Runs BraveDor.exe under mono in a fresh Chain that already holds the served BraveDor.exe, then
 * checks the logs, the App folder and launched.log. The Recorder program appends to launched.log
 * when it is started as the registrator. Each test changes the served files first to steer
 * BraveDor one way: a failed SaveMe.dll download, an equal version, or a missing version file.
 */
using System.IO;
using Xunit;

public class BraveDorTests
{
    static Chain Installed()
    {
        var chain = new Chain();
        File.Copy(Path.Combine(chain.Server, "BraveDor.exe"), Path.Combine(chain.App, "BraveDor.exe"));
        return chain;
    }

    [Fact]
    public void DownloadsANewerSaveMeAndRegistersIt()
    {
        using (var chain = Installed())
        {
            string served = Path.Combine(chain.Server, "SaveMe.dll");
            // Renaming hides the file from the server but keeps it so it can be put back for the
            // second run.
            File.Move(served, served + ".off");
            chain.Run("mono", "BraveDor.exe");
            Assert.Contains("Cannot download SaveMe.dll from the internet", chain.Log("error.log"));
            // An empty result means no version was recorded, so the next run tries the download
            // again.
            Assert.Equal("", chain.Log("versionApplication.txt"));
            File.Move(served + ".off", served);

            Assert.Equal(0, chain.Run("mono", "BraveDor.exe"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(chain.Server, "SaveMe.dll")), File.ReadAllBytes(Path.Combine(chain.App, "SaveMe.dll")));
            Assert.True(chain.WaitFor("launched.log", "adxregistrator.exe /install=SaveMe.dll /privileges=user"));
        }
    }

    [Fact]
    public void LeavesTheSameVersionAlone()
    {
        using (var chain = Installed())
        {
            // Copying the served version file makes the installed and served versions equal, so
            // nothing should be replaced.
            File.Copy(Path.Combine(chain.Server, "versionApplication.txt"), Path.Combine(chain.App, "versionApplication.txt"));
            File.WriteAllText(Path.Combine(chain.App, "SaveMe.dll"), "installed");
            chain.Run("mono", "BraveDor.exe");
            Assert.Contains("Downloaded: versionApplication.txt from web", chain.Log("full.log"));
            Assert.Equal("installed", chain.Log("SaveMe.dll"));
            Assert.DoesNotContain("adxregistrator", chain.Log("full.log"));
        }
    }

    [Fact]
    public void StopsWhenTheVersionCannotBeDownloaded()
    {
        using (var chain = Installed())
        {
            File.Delete(Path.Combine(chain.Server, "versionApplication.txt"));
            chain.Run("mono", "BraveDor.exe");
            Assert.Contains("Cannot download versionApplication.txt from the internet. Exiting...", chain.Log("error.log"));
            Assert.False(File.Exists(Path.Combine(chain.App, "SaveMe.dll")));
        }
    }
}
