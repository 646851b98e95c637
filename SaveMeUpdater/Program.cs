/*
 * Checks an update server for a newer build of the main application and, if there is one or the
 * local copy is missing, downloads it and starts a registration tool. Main reads the local version
 * text, fetches the server's version text, compares the two as numbers and then calls
 * DownloadUpdateFile. The two methods share the static FileWasDownloaded flag. Each download step
 * sets that flag, and Main reads it afterwards, so the steps must run in this order.
 * ReturnFileCertCommonName reads the subject name from a file's signing certificate.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace SaveMeUpdater
{
    class Program
    {
        /// <summary>
        /// Failures go to the "ErrorLog" logger and progress goes to the "FullLog" logger.
        /// </summary>
        static Logger loggerError = LogManager.GetLogger("ErrorLog");
        static Logger logger = LogManager.GetLogger("FullLog");

        static string AppRunPath = "";
        static string wrkApplicationFilename = "SaveMe.dll"; // main application
        static string VersionFileName = "versionApplication.txt";
        /// <summary>
        /// Every download URL is built as this value + "/SaveMe/" + the file name.
        /// </summary>
        static string UpdateServer = System.Configuration.ConfigurationManager.AppSettings["UpdateServer"];
        static string CurrentVersion = "";
        static string WebVersion = "";
        static double CurrentVersionNumeric = 0;
        static double WebVersionNumeric = 0;
        /// <summary>
        /// Set by both download steps and read by Main after each one, so its meaning depends on
        /// which step ran last.
        /// </summary>
        static bool FileWasDownloaded = false;

        static void Main(string[] args)
        {
            // get current running path.
            if (Debugger.IsAttached)
                AppRunPath = @"C:\Sources\Visual Studio 2010\Projects\SaveMe\bin\Debug\";
            else
                AppRunPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + Path.DirectorySeparatorChar;

            // read version (20160120)
            try
            {
                CurrentVersion = File.ReadAllText(AppRunPath + VersionFileName);
            }
            catch (Exception ex)
            {
                // A very old fallback date makes any server version compare as larger, so a
                // missing version file forces an update.
                CurrentVersion = "20010101";
            }

            // read web version (20160122)
            for (int i = 0; i < 5; i++)
            {
                // Up to five attempts. A failure logs and continues to the next attempt, and a
                // success reaches the break below and ends the loop.
                try
                {
                    WebClient wc = new WebClient();
                    WebVersion = wc.DownloadString(UpdateServer + "/SaveMe/" + VersionFileName);
                    logger.Info("BraveDor - Attempt: " + (i + 1) + " , Downloaded: " + VersionFileName + " from web");
                    FileWasDownloaded = true;
                }
                catch (Exception ex)
                {
                    loggerError.Error("BraveDor - Attempt: " + (i + 1) + " , Cannot download " + VersionFileName + " from the internet " + Environment.NewLine + ex.Message);
                    continue;
                }
                break;
            }

            // After five failures the updater exits without touching any local file.
            if (!FileWasDownloaded)
            {
                loggerError.Error("BraveDor - Cannot download " + VersionFileName + " from the internet. Exiting... ");
                return;
            }

            // has anything changed? 
            if (Convert.ToDouble(WebVersion) > Convert.ToDouble(CurrentVersion) || !File.Exists(AppRunPath + wrkApplicationFilename))
            {
                // Reached when the server version is numerically larger, for example 20160122 >
                // 20160120, or when SaveMe.dll is absent even though the versions are equal.
                DownloadUpdateFile(wrkApplicationFilename);

                // after downloading SaveMe.dll
                if (FileWasDownloaded)
                {
                    // DownloadUpdateFile reset the flag, so here it reflects only the dll
                    // download. The new version is stored only after that download succeeds, so a
                    // failed download keeps the old version and the next run tries again.
                    File.WriteAllText(AppRunPath + VersionFileName, WebVersion);
                    try
                    {
                        System.Diagnostics.Process process = new System.Diagnostics.Process();
                        process.StartInfo.FileName = AppRunPath + "adxregistrator.exe";
                        process.StartInfo.Arguments = "/install=\"SaveMe.dll\" /privileges=user";
                        logger.Info("adxregistrator filename : " + process.StartInfo.FileName);
                        logger.Info("adxregistrator arguments : " + process.StartInfo.Arguments);
                        // Start does not wait for the tool to finish, and the updater ends right
                        // after launching it.
                        process.Start();
                    }
                    catch (Exception ex)
                    {
                        logger.Error("adxregistrator Error:" + ex.Message);
                    }
                }
            }
        }

        static string ReturnFileCertCommonName(string FilePath)
        {
            try
            {
                X509Certificate currentCert = new X509Certificate(FilePath);
                if (currentCert == null)
                {
                    //File not authenticode signed
                    Console.WriteLine("No certificate...");
                    loggerError.Error("BraveDor - No certificate...");
                    return "";
                }
                else
                {
                    //In case you need the extended name, use GetName()
                    string strCommonName = currentCert.GetName().ToString();
                    // Everything after the first "CN=" up to the end of the subject is kept. For
                    // example, "O=Acme, CN=Foo" gives "Foo".
                    int intCN = strCommonName.IndexOf("CN=") + 3;
                    int intLength = strCommonName.Length;
                    strCommonName = strCommonName.Substring(intCN, intLength - intCN);
                    return strCommonName;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("No certificate...");
                loggerError.Error("BraveDor - No certificate...");
                return "";
            }
        }

        static void DownloadUpdateFile(string fileName)
        {
            // Cleared first, so a true value afterwards means this file was downloaded and not the
            // earlier version text.
            FileWasDownloaded = false;

            for (int i = 0; i < 5; i++)
            {
                try
                {
                    WebClient wc = new WebClient();
                    wc.DownloadFile(UpdateServer + "/SaveMe/" + fileName, AppRunPath + fileName);
                    logger.Info("BraveDor - Attempt: " + (i + 1) + " , Downloaded: " + fileName + " from web");
                    FileWasDownloaded = true;
                }
                catch (Exception ex)
                {
                    loggerError.Error("BraveDor - Attempt: " + (i + 1) + " , Cannot download " + fileName + " from the internet " + Environment.NewLine + ex.Message);
                    continue;
                }
                break;
            }

            // Failure here is only logged. Main learns of it through the flag, which stays false.
            if (!FileWasDownloaded)
            {
                loggerError.Error("BraveDor - Cannot download " + fileName + " from the internet ");
            }
        }
    }
}
