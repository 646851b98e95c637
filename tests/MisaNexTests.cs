/*
 * Runs MisaNex.exe under mono in a fresh Chain and checks its handling of BraveDor.exe. It should
 * download and start a signed copy and refuse to start an unsigned or changed one. It should keep
 * its version state when a download fails. When the server certificate fails or the server is
 * unreachable, it should fall back.
 */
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
            // This line comes from BraveDor itself, so it shows that MisaNex started it.
            Assert.True(chain.WaitFor("full.log", "BraveDor - Attempt: 1 , Downloaded: versionApplication.txt from web"));
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DownloadsAnUnsignedOrAlteredBraveDorButDoesNotStartIt(bool altered)
    {
        using (var chain = new Chain())
        {
            string served = Path.Combine(chain.Server, "BraveDor.exe");
            // The unaltered case serves the unsigned build; the altered case serves the signed
            // file with one bit changed.
            byte[] bytes = File.ReadAllBytes(altered ? served : Chain.UnsignedBraveDor);
            if (altered)
                bytes[bytes.Length / 2] ^= 1;
            File.WriteAllBytes(served, bytes);
            chain.Run("mono", "MisaNex.exe");
            Assert.Contains("Downloaded: BraveDor.exe from web", chain.Log("full.log"));
            Assert.Contains("MisaNex - BraveDor.exe certificate is not valid !", chain.Log("error.log"));
            // No BraveDor line in full.log means BraveDor was never started.
            Assert.DoesNotContain("BraveDor - ", chain.Log("full.log"));
        }
    }

    [Fact]
    public void FailedUpdateDownloadsKeepTheInstalledVersion()
    {
        using (var chain = new Chain())
        {
            string version = Path.Combine(chain.Server, "versionUpdater.txt");
            // The unsigned copy is installed and the version file hidden, so the certificate error
            // refers to the installed copy.
            File.Copy(Chain.UnsignedBraveDor, Path.Combine(chain.App, "BraveDor.exe"));
            File.Move(version, version + ".off");
            chain.Run("mono", "MisaNex.exe");
            Assert.Contains("MisaNex - BraveDor.exe certificate is not valid !", chain.Log("error.log"));

            File.Move(version + ".off", version);
            File.Delete(Path.Combine(chain.Server, "BraveDor.exe"));
            chain.Run("mono", "MisaNex.exe");
            Assert.Contains("Cannot download BraveDor.exe from the internet", chain.Log("error.log"));
            // Empty means the failed download left no version recorded.
            Assert.Equal("", chain.Log("versionUpdater.txt"));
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
            // Once the installed BraveDor is unsigned, the run exits with 1 and the message
            // appears.
            Assert.Equal(1, chain.Run("mono", "MisaNex.exe"));
            Assert.Contains("SaveMe is not Digitally Signed", chain.Log("error.log"));
        }
    }

    [Fact]
    public void UnreachableServerStartsASignedSaveMeOrLogsItMissing()
    {
        // With serve false nothing listens on the port, so downloads fail.
        using (var chain = new Chain("127.0.0.1", false))
        {
            chain.Run("mono", "MisaNex.exe");
            Assert.Contains("SaveMe.exe is missing !", chain.Log("error.log"));

            File.Copy(Path.Combine(chain.Server, "SaveMe.dll"), Path.Combine(chain.App, "SaveMe.dll"));
            chain.Run("mono", "MisaNex.exe");
            // Success is the SaveMe.dll entry in launched.log, written after MisaNex ends, which
            // is why this waits with WaitFor.
            Assert.True(chain.WaitFor("launched.log", "SaveMe.dll"));
        }
    }
}
