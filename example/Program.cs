// Does the host's part: calls clsServicePoints.Instance and prints what comes back.
//   fast|test|refresh SERVER PORT USER PASSWORD [ssl]
//   license ACTION USERNAME NEWROWS RETRIEDROWS [LICENSESERVERURL]
using System;
using System.Text;
using IoTLoad;

namespace Example
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            clsServicePoints points = clsServicePoints.Instance;
            // ssl is true only when a sixth argument is exactly "ssl", compared case-sensitively.
            bool ssl = args.Length > 5 && args[5] == "ssl";
            // With fewer than five arguments the switch sees the empty string and prints the
            // usage, because every command reads args[1] to args[4]; for example "fast host 80
            // jde" has four arguments and exits with 2.
            switch (args.Length > 4 ? args[0] : "")
            {
                case "fast":
                    Console.WriteLine(points.testConnectionFast(args[1], args[2], args[3], args[4], ssl));
                    return 0;
                case "test":
                    // testConnection receives these three by ref, and the next Console line prints
                    // whatever they hold after the call.
                    string aisVersion = "", defaultEnvironment = "", defaultRole = "";
                    Console.WriteLine(points.testConnection(args[1], args[2], args[3], args[4], ssl, ref aisVersion, ref defaultEnvironment, ref defaultRole));
                    Console.WriteLine("AIS version: " + aisVersion + ", default environment: " + defaultEnvironment + ", default role: " + defaultRole);
                    return 0;
                case "refresh":
                    // The authorization is the Base64 of the UTF-8 bytes of "USER:PASSWORD", the
                    // same form that StandInServer decodes from a Basic header.
                    ServerProfile server = new ServerProfile { address = args[1], port = args[2], ssl = ssl, authorization = Convert.ToBase64String(Encoding.UTF8.GetBytes(args[3] + ":" + args[4])) };
                    Console.WriteLine(points.refreshCache(ref server));
                    return 0;
                case "license":
                    // The optional licence server URL is encrypted with Simple3Des under
                    // clsUtility.LicenseServerUrlPwd and written to settings.ini before the check,
                    // the same way the tests store it.
                    if (args.Length > 5)
                        clsIniFile.SetIniValue("AddIn Settings", "License Server", new Simple3Des(clsUtility.LicenseServerUrlPwd).EncryptData(args[5]));
                    try
                    {
                        // long.Parse throws FormatException on a non-numeric row count; the catch
                        // below prints that message and the program still exits with 0.
                        Console.WriteLine(points.checkLicense(args[1], args[2], long.Parse(args[3]), long.Parse(args[4])));
                        Console.WriteLine("Expiration: " + clsUtility.expiration);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    return 0;
                default:
                    // Exit code 2 marks wrong usage, and the only other exit code is 0.
                    Console.Error.WriteLine("Usage: fast|test|refresh SERVER PORT USER PASSWORD [ssl]\n       license ACTION USERNAME NEWROWS RETRIEDROWS [LICENSESERVERURL]");
                    return 2;
            }
        }
    }
}
