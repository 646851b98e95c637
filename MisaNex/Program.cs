/*
 * Starts a signed application through an updater, checking for updates first. Main first sets
 * AppRunPath, which the TLS callback and every file path also use, then probes the update server
 * up to five times. If the server stays unreachable, it launches the local application, but only
 * if that file's certificate common name matches a fixed lowercase name. Otherwise it compares the
 * local and server version text files, re-downloads the updater when the server version is higher
 * or the updater file is absent, and then launches the updater under the same certificate check.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using NLog;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.Authenticode;

namespace MisaNex
{
    class Program
    {
        private static Logger loggerError = LogManager.GetLogger("ErrorLog");
        private static Logger logger = LogManager.GetLogger("FullLog");
        /// <summary>
        /// Directory of the running program, ending in a separator so that file names can be
        /// appended directly; it stays empty until Main sets it.
        /// </summary>
        static string AppRunPath = "";
        static string ProgramFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        static string RunPath = "\\Northwind Tools\\SaveMe\\";
        static string wrkUpdaterFilename = "BraveDor.exe";
        static string wrkApplicationFilename = "SaveMe.dll";
        static string VersionFileName = "versionUpdater.txt";
        /// <summary>
        /// Base URL read from the application configuration; the reachability probe uses it as is,
        /// and downloads append "/SaveMe/" plus a file name.
        /// </summary>
        static string UpdateServer = System.Configuration.ConfigurationManager.AppSettings["UpdateServer"];
        static string CurrentVersion = "";
        static string WebVersion = "";
        /// <summary>
        /// Set by the probe loop in Main and read afterwards to pick between the offline launch and
        /// the update path.
        /// </summary>
        static bool connectionError = false;
        /// <summary>
        /// Reused by both download loops; each loop resets it to false first, so it reports only
        /// that loop's result.
        /// </summary>
        static bool FileWasDownloaded = false;

        /// <summary>
        /// Returns the signer's common name, or "" when the file is unsigned, the Authenticode
        /// check reports a nonzero reason, the chain fails, or anything throws; callers lowercase
        /// the result and compare it with a fixed name.
        /// </summary>
        private static string ReturnFileCertCommonName(string FilePath)
        {

            try
            {
                X509Certificate Certificate = new X509Certificate(FilePath);
                if (Certificate == null || new AuthenticodeDeformatter(FilePath).Reason != 0)
                {
                    Console.WriteLine("No certificate...");
                    loggerError.Error("SaveMeStarter - No certificate...");
                    return "";
                }
                else
                {
                    X509Certificate2 signer = new X509Certificate2(Certificate);
                    X509Chain chain = new X509Chain();
                    // Revocation is checked online, but the flags below still let the chain build
                    // when certificates are expired or revocation status cannot be obtained.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
                        | X509VerificationFlags.IgnoreEndRevocationUnknown
                        | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown;
                    // Requires the signing certificate chain to allow the code-signing usage.
                    chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));
                    if (!chain.Build(signer))
                    {
                        Console.WriteLine("Certificate chain is not valid...");
                        loggerError.Error("SaveMeStarter - Certificate chain is not valid...");
                        return "";
                    }

                    String subjectCert = Certificate.GetName().ToString();
                    // Example: with subject "CN=Example, O=Org", the start index is 3, and the
                    // search in "CN=Example, O=Org," finds the comma at 10, so Substring(3, 7)
                    // yields "Example"; the appended comma also ends a CN that comes last.
                    int beginSubstring = subjectCert.IndexOf("CN=") + 3;
                    int lengthString = (subjectCert + ",").IndexOf(",", beginSubstring);
                    subjectCert = subjectCert.Substring(beginSubstring, lengthString - beginSubstring);
                    return subjectCert;
                }

            }
            catch (Exception)
            {
                Console.WriteLine("No certificate...");
                loggerError.Error("SaveMeStarter - No certificate...");
                return "";
            }
        }


        /// <summary>
        /// Accepts the server certificate only when TLS reports no errors. On any error it logs and
        /// ends the whole process instead of returning, with exit code 0 when the local updater
        /// carries the expected signer name and 1 otherwise.
        /// </summary>
        private static bool ServerCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,   System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                return true;
            else
            {
                loggerError.Error("SaveMeStarter - Update Server Certificate is not valid !");
                // Depends on Main having already set AppRunPath, because the callback runs during
                // the request's TLS handshake.
                string certificateSubject = ReturnFileCertCommonName(AppRunPath + wrkUpdaterFilename).ToLower();
                if (certificateSubject == "northwind tools")
                {
                    Environment.Exit(0);
                }
                else
                {
                    loggerError.Error("SaveMeStarter - SaveMe is not Digitally Signed, for securty reasons it cannot start !");
                    Environment.Exit(1);
                }
                Environment.Exit(1);
            }
            return false;
        }
        

        static void Main(string[] args)
        {
            // Under a debugger, files are read from a fixed build output folder instead of the
            // executable's own folder.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                AppRunPath = "C:\\Sources\\Visual Studio 2010\\Projects\\SaveMe\\bin\\Debug\\";
            }
            else
            {
                AppRunPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + System.IO.Path.DirectorySeparatorChar;
            }

            loggerError.Info("AppRunPath:" + AppRunPath);
            int connectAttempt = 0;
            // Gives the server up to five tries. A successful response breaks out at once, and
            // each exception counts as one failed try.
            while (connectAttempt < 5)
            {
                try
                {
                    var req = WebRequest.CreateHttp(UpdateServer);
                    req.ServerCertificateValidationCallback += ServerCertificateValidationCallback;

                    // The response body is discarded; only whether a response arrives matters.
                    using (var resp = req.GetResponse())
                    {

                    }
                    connectionError = false;

                }
                catch (Exception)
                {
                    connectionError = true;
                    connectAttempt++;
                    continue;
                }
                break;
            }

            try
            {
            if (connectionError)
            {
                // Offline path: no update check is made, and the existing application starts only
                // when its signature names the expected signer.
                if (File.Exists(AppRunPath + wrkApplicationFilename))
                {
                    loggerError.Error("SaveMeStarter - SaveMe will start without checking for updates due to a connection problem ! ");
                    string certificateSubject = ReturnFileCertCommonName(AppRunPath + wrkApplicationFilename).ToLower();
                    if (certificateSubject == "northwind tools")
                    {
                        Process.Start(AppRunPath + wrkApplicationFilename);
                    }
                    else
                    {
                        loggerError.Error("MisaNex - SaveMe will start without checking for updates due to a connection problem ! ");
                    }
                }
                else
                {
                    loggerError.Error("MisaNex - SaveMe.exe is missing !");
                }
            }
            else
            {
                try
                {
                    // A missing or unreadable local version file falls back to a low fixed value,
                    // so any version from the server is higher and forces an update.
                    CurrentVersion = File.ReadAllText(AppRunPath + VersionFileName);
                }
                catch (Exception)
                {
                    CurrentVersion = "20010101";
                }

                FileWasDownloaded = false;
                int versionAttempt = 0;
                // Tries the version download up to ten times; if all fail, WebVersion is set equal
                // to CurrentVersion, so only a missing updater file can trigger a download.
                while (versionAttempt < 10)
                {
                    try
                    {
                        WebClient wc = new WebClient();
                        WebVersion = wc.DownloadString(UpdateServer + "/SaveMe/" + VersionFileName);
                        logger.Info("MisaNex - Attempt: " + (versionAttempt + 1).ToString() + " , Downloaded: " + VersionFileName + " from web");
                        FileWasDownloaded = true;
                        break;

                    }
                    catch (Exception Error)
                    {
                        loggerError.Error("MisaNex - Attempt: " + (versionAttempt + 1).ToString() + " , Cannot download " + VersionFileName + " from the internet " + Environment.NewLine + Error.Message);
                    }
                    versionAttempt ++;
                }
                if (!FileWasDownloaded)
                {
                    loggerError.Error("MisaNex - Cannot download " + VersionFileName + " from the internet ");
                    WebVersion = CurrentVersion;
                }

                // Versions are compared as decimals, for example server "3" against local "2"
                // triggers an update. A non-numeric value throws, and the outer catch logs it, so
                // nothing is launched.
                if (Convert.ToDecimal(WebVersion) > Convert.ToDecimal(CurrentVersion) || !File.Exists(AppRunPath + wrkUpdaterFilename))
                {
                    try
                    {
                        // Ends running updater instances so that the download can replace the
                        // executable file.
                        foreach (System.Diagnostics.Process clsProcess in System.Diagnostics.Process.GetProcessesByName("BraveDor"))
                        {
                            clsProcess.Kill();
                        }

                    }
                    catch (Exception)
                    {
                    }

                    FileWasDownloaded = false;
                    int updaterAttempt = 0;
                    while (updaterAttempt < 10)
                    {
                        try
                        {
                            WebClient wc = new WebClient();
                            wc.DownloadFile(UpdateServer + "/SaveMe/" + wrkUpdaterFilename, AppRunPath + wrkUpdaterFilename);
                            logger.Info("MisaNex - Attempt: " + (updaterAttempt + 1).ToString() + " , Downloaded: " + wrkUpdaterFilename + " from web");
                            // The new version is recorded only after the updater download
                            // succeeds, so a failed download leaves the old version and the update
                            // is attempted again on the next run.
                            File.WriteAllText(AppRunPath + VersionFileName, WebVersion);
                            FileWasDownloaded = true;
                            break;

                        }
                        catch (Exception Error)
                        {
                            loggerError.Error("MisaNex - Attempt: " + (updaterAttempt + 1).ToString() + " , Cannot download " + wrkUpdaterFilename + " from the internet " + Environment.NewLine + Error.Message);
                        }
                        updaterAttempt ++;
                    }
                    // The update failing does not stop the launch below; the existing updater
                    // file, if present, is still checked and started.
                    if (!FileWasDownloaded)
                    {
                        loggerError.Error("MisaNex - Cannot download " + wrkUpdaterFilename + " from the internet ");
                    }
                }

                try
                {
                    // A missing updater file makes the lookup return "", so this branch logs an
                    // invalid certificate rather than throwing.
                    string certificateSubject = ReturnFileCertCommonName(AppRunPath + wrkUpdaterFilename).ToLower();
                    if (certificateSubject == "northwind tools")
                    {
                        Process.Start(AppRunPath + wrkUpdaterFilename);
                    }
                    else
                    {
                        loggerError.Error("MisaNex - " + wrkUpdaterFilename + " certificate is not valid !");
                    }
                }
                catch (Exception Error)
                {
                    loggerError.Error("MisaNex - Error while validating " + wrkUpdaterFilename + " and " + wrkApplicationFilename + Environment.NewLine + Error.Message);
                }


            }
            }
            catch (Exception Error)
            {
                // Catches failures from either path, such as a version text that cannot be
                // converted, so the program logs and exits normally.
                loggerError.Error("MisaNex - " + Error.Message);
            }




        }
    }
}
