// Stand-in for adxregistrator.exe (the Office add-in registrator) and SaveMe.dll (the main application),
// which this project doesn't hold: appends its own file name and its arguments to launched.log beside itself.
using System;
using System.IO;
using System.Reflection;

namespace Recorder
{
    class Program
    {
        static void Main(string[] args)
        {
            string self = Assembly.GetEntryAssembly().Location;
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "launched.log"),
                Path.GetFileName(self) + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
