using System.IO;
using Xunit;

public class MisaNexTests
{
    [Fact]
    public void DownloadsANewerBraveDorAndStartsItWhenSigned()
    {
        using (var chain = new Chain())
        {
            Assert.Equal(0, chain.Run("mono", "MisaNex.exe"));
            Assert.Contains("Downloaded: BraveDor.exe from web", chain.Log("full.log"));
            Assert.True(chain.WaitFor("full.log", "BraveDor - Attempt: 1 , Downloaded: versionApplication.txt from web"));
        }
    }

    [Fact]
    public void DownloadsAnUnsignedBraveDorButDoesNotStartIt()
    {
        using (var chain = new Chain())
        {
            File.Copy(Chain.UnsignedBraveDor, Path.Combine(chain.Server, "BraveDor.exe"), true);
            chain.Run("mono", "MisaNex.exe");
            Assert.Contains("Downloaded: BraveDor.exe from web", chain.Log("full.log"));
            Assert.Contains("MisaNex - BraveDor.exe certificate is not valid !", chain.Log("error.log"));
            Assert.DoesNotContain("BraveDor - ", chain.Log("full.log"));
        }
    }

    [Fact]
    public void InvalidServerCertificateExitsByTheSignatureOfBraveDor()
    {
        using (var chain = new Chain("127.0.0.1"))
        {
            File.Copy(Path.Combine(chain.Server, "BraveDor.exe"), Path.Combine(chain.App, "BraveDor.exe"));
            Assert.Equal(0, chain.Run("mono", "MisaNex.exe"));
            Assert.Contains("Update Server Certificate is not valid !", chain.Log("error.log"));
            Assert.DoesNotContain("Downloaded", chain.Log("full.log"));

            File.Copy(Chain.UnsignedBraveDor, Path.Combine(chain.App, "BraveDor.exe"), true);
            Assert.Equal(1, chain.Run("mono", "MisaNex.exe"));
            Assert.Contains("SaveMe is not Digitally Signed", chain.Log("error.log"));
        }
    }

    [Fact]
    public void UnreachableServerStartsASignedSaveMeOrLogsItMissing()
    {
        using (var chain = new Chain("127.0.0.1", false))
        {
            chain.Run("mono", "MisaNex.exe");
            Assert.Contains("SaveMe.exe is missing !", chain.Log("error.log"));

            File.Copy(Path.Combine(chain.Server, "SaveMe.dll"), Path.Combine(chain.App, "SaveMe.dll"));
            chain.Run("mono", "MisaNex.exe");
            Assert.True(chain.WaitFor("launched.log", "SaveMe.dll"));
        }
    }
}
