/*
 * Tests clsServicePoints against a StandInServer that is started on a free loopback port for every
 * test, and also tests clsIniFile and the assembly's image resources. xUnit creates a new instance
 * per test and disposes it afterwards, so each test gets its own server. The constructor deletes
 * settings.ini, so no stored settings carry over from an earlier test. ClosingMessageBoxes runs a
 * call while closing any message boxes it shows and collects their texts, so the tests can check
 * those messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using IoTLoad;
using Servers;
using Xunit;

namespace IoTLoad.Tests
{
    // One class, so that no two tests show MessageBoxes at once
    public class ServicePointsTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own port, so a server from one test is never reused by
        /// another.
        /// </summary>
        private readonly int port = FreePort();
        private readonly StandInServer server;
        /// <summary>
        /// Instance is one shared object, the same in every test.
        /// </summary>
        private readonly clsServicePoints points = clsServicePoints.Instance;

        public ServicePointsTests()
        {
            // The server accepts only the user jde with the password secret, and reports these
            // defaults from /jderest/defaultconfig.
            server = new StandInServer(port, "EnterpriseOne 9.2.5.2", "DV920", "*ALL", new[] { "jde:secret" });
            server.Start();
            // File.Delete does not throw when the file is missing, so this is fine on the first
            // run.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.ini"));
        }

        public void Dispose()
        {
            server.Stop();
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick a free port; the listener is stopped at once, so the
            // number is free for the server, or serves as a closed port elsewhere.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Runs the call, closing each MessageBox it shows; gives the texts of the boxes (as Mono's box holds them)
        private static List<string> ClosingMessageBoxes(Action call)
        {
            List<string> shown = new List<string>();
            // This is the WinForms timer, which ticks on this thread; a message box runs its own
            // message loop, so ticks still fire while the box is open.
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    // ToList takes a copy because Close removes the form from OpenForms during the
                    // loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // msgbox_text is a private field of Mono's box; on a form without it
                        // GetField returns null, and GetValue then throws NullReferenceException.
                        shown.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                        form.Close();
                    }
                };
                timer.Start();
                // The call runs on this thread; if it shows no box, the list comes back empty.
                call();
            }
            return shown;
        }

        private static ServerProfile Profile(int port, string authorization)
        {
            return new ServerProfile { address = "127.0.0.1", port = port.ToString(), ssl = false, authorization = authorization };
        }

        private static string Basic(string userAndPassword)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(userAndPassword));
        }

        [Fact]
        public void QuickCheckIsTrueOnlyWhenTheServerAnswers()
        {
            Assert.True(points.testConnectionFast("127.0.0.1", port.ToString(), "jde", "secret", false));
            // A second FreePort gives a port that nothing listens on, so the quick check must
            // return false.
            Assert.False(points.testConnectionFast("127.0.0.1", FreePort().ToString(), "jde", "secret", false));
        }

        [Fact]
        public void FullTestFillsTheServerDefaults()
        {
            string aisVersion = "", defaultEnvironment = "", defaultRole = "";
            Assert.True(points.testConnection("127.0.0.1", port.ToString(), "jde", "secret", false, ref aisVersion, ref defaultEnvironment, ref defaultRole));
            Assert.Equal("9.2.5.2", aisVersion);
            Assert.Equal("DV920", defaultEnvironment);
            Assert.Equal("*ALL", defaultRole);
        }

        [Fact]
        public void FullTestRefusesAWrongPasswordAndAClosedPortWithAMessage()
        {
            bool result = true;
            string aisVersion = "", defaultEnvironment = "", defaultRole = "";
            Assert.Contains("not valid", Assert.Single(ClosingMessageBoxes(() => result = points.testConnection("127.0.0.1", port.ToString(), "jde", "wrong", false, ref aisVersion, ref defaultEnvironment, ref defaultRole))));
            Assert.False(result);
            result = true;
            // For a closed port, only the count of boxes is checked, not their text.
            Assert.Single(ClosingMessageBoxes(() => result = points.testConnection("127.0.0.1", FreePort().ToString(), "jde", "secret", false, ref aisVersion, ref defaultEnvironment, ref defaultRole)));
            Assert.False(result);
        }

        [Fact]
        public void RefreshCacheIsTrueOnlyForGoodCredentials()
        {
            bool result = false;
            ServerProfile profile = Profile(port, Basic("jde:secret"));
            // A success shows the server's own message text unchanged.
            Assert.Equal("Server cache successfully refreshed.", Assert.Single(ClosingMessageBoxes(() => result = points.refreshCache(ref profile))));
            Assert.True(result);
            profile = Profile(port, Basic("jde:wrong"));
            // Wrong credentials get a 401 from /jderest/adminservice, and the box text starts with
            // this fixed prefix.
            Assert.StartsWith("Refresh cache service is not available. Server Response: ", Assert.Single(ClosingMessageBoxes(() => result = points.refreshCache(ref profile))));
            Assert.False(result);
        }

        [Fact]
        public void RefreshCacheSendsNoRequestWithoutAuthorization()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The listener has an open port but never accepts connections, and the profile's
            // authorization is empty.
            ServerProfile profile = Profile(((IPEndPoint)listener.LocalEndpoint).Port, "");
            Assert.False(points.refreshCache(ref profile));
            // Pending being false means no connection reached the port, so refreshCache returned
            // without sending anything.
            Assert.False(listener.Pending());
            listener.Stop();
        }

        [Fact]
        public void LicenseCheckStoresTheExpirationAndRefuses()
        {
            clsIniFile.SetIniValue("AddIn Settings", "License Server", new Simple3Des(clsUtility.LicenseServerUrlPwd).EncryptData("http://127.0.0.1:" + port + "/"));
            clsIniFile.SetIniValue("AddIn Settings", clsUtility.keyValidLicense, "KEY-1");
            string yesterday = DateTime.Today.AddDays(-1).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // The call uses 10 new rows and 2 retried rows; the refused licence must give false
            // while the expiration is still stored, in memory and in settings.ini.
            Assert.False(points.checkLicense("Load", "jde", 10, 2));
            Assert.Equal(yesterday, clsUtility.expiration);
            Assert.Equal(yesterday, clsIniFile.GetIniValue("AddIn Settings", clsUtility.keyExpiration, ""));
        }

        [Fact]
        public void LicenseCheckFailsWhenNoServerCanBeFound()
        {
            // DefaultWebProxy is process-wide, so it is saved here and restored in finally, so
            // that other tests are not affected.
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // The redirect address goes to a closed loopback port
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + FreePort());
            try
            {
                // settings.ini was deleted in the constructor, so no licence server URL is stored;
                // Assert.Throws<Exception> passes only for exactly System.Exception, not for a
                // subclass.
                Exception ex = Assert.Throws<Exception>(() => points.checkLicense("Load", "jde"));
                Assert.StartsWith("License check failed, ", ex.Message);
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void IniValuesAreReplacedInTheirSectionAndKeepTheRest()
        {
            Assert.Equal("none", clsIniFile.GetIniValue("AddIn Settings", "Missing", "none"));
            // After these four calls the file holds [AddIn Settings] with A=4 and B=3, then
            // [Other] with A=2. B is inserted before "[Other]" and A is replaced in place.
            clsIniFile.SetIniValue("AddIn Settings", "A", "1");
            clsIniFile.SetIniValue("Other", "A", "2");
            clsIniFile.SetIniValue("AddIn Settings", "B", "3");
            clsIniFile.SetIniValue("AddIn Settings", "A", "4");
            Assert.Equal("4", clsIniFile.GetIniValue("AddIn Settings", "A", ""));
            Assert.Equal("2", clsIniFile.GetIniValue("Other", "A", ""));
            Assert.Equal("3", clsIniFile.GetIniValue("AddIn Settings", "B", ""));
        }

        [Fact]
        public void EveryImageResourceIsABitmap()
        {
            // The generated resources class is internal, so its properties are found with
            // NonPublic; GetType returns null if the class is missing, and the next line then
            // throws.
            Type resources = typeof(clsServicePoints).Assembly.GetType("IoTLoad.My.Resources.Resources");
            List<PropertyInfo> images = resources.GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(Bitmap)).ToList();
            // The count is fixed at 11, so adding or removing an image resource breaks this test.
            Assert.Equal(11, images.Count);
            // GetValue(null) works because the properties are static, and the resource must load
            // as a real Bitmap.
            Assert.All(images, p => Assert.IsType<Bitmap>(p.GetValue(null)));
        }
    }
}
