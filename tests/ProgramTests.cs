/*
 * Tests the settings loader and the update check. The loader tests write a temporary ini file,
 * call Program.load_ini, inspect LaApplication.IniSetting and the thread's UI culture, and restore
 * the culture afterwards. The update tests run Program.exe under mono in a fresh folder with
 * http_proxy pointed at a local port. They judge it by what a Python stub server writes to stderr
 * and by the files left in the folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace LaGame
{
    public class ProgramTests
    {
        /// <summary>
        /// This key under HKEY_CURRENT_USER is filled by the second test and then deleted with its
        /// whole subtree.
        /// </summary>
        const string KeyName = "SOFTWARE\\CaldeNex\\LaStudio";

        [Fact]
        public void LoadIniReadsEachKeyAndSkipsWhatDoesNotParse()
        {
            string ini = Path.GetTempFileName();
            // Each key probes one rule. "many" fails to parse, so MultiSample must stay 0. Main's
            // leading 1 is expected to mean maximized, and its x of -5 is expected back as 0. The
            // quoted SceneFile may keep padding, which is why it is trimmed.
            File.WriteAllText( ini, "AutoUpdate = true\nMultiSample = many\nShadowMapSize = 2048\nLanguage = fr-FR\n" +
                                    "SceneFile = \"a.scn\"\nMain = 1,-5,7,640,480\n" );
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            try {
                Program.load_ini( ini );
                LaApplication.Setting set = LaApplication.IniSetting;
                Assert.True( set.AutoUpdate );
                Assert.Equal( 0, set.MultiSample );
                Assert.Equal( 2048, set.ShadowMapSize );
                Assert.Equal( "a.scn", set.SceneFile.Trim() );
                Assert.True( set.WindowSize["Main"].Maximized );
                Assert.Equal( new System.Drawing.Rectangle( 0, 7, 640, 480 ), set.WindowSize["Main"].Bounds );
                Assert.Equal( "fr-FR", Thread.CurrentThread.CurrentUICulture.Name );
                // The ini sets no activation value, so the hash is expected to stay null.
                Assert.Null( set.ActivationHash );
            }
            finally {
                Thread.CurrentThread.CurrentUICulture = culture;
                File.Delete( ini );
            }
        }

        [Fact]
        public void LoadIniTakesActivationAndLanguageFromRegistry()
        {
            string ini = Path.GetTempFileName();
            File.WriteAllText( ini, "Language = fr-FR\n" );
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            try {
                using ( RegistryKey key = Registry.CurrentUser.CreateSubKey( KeyName ) ) {
                    key.SetValue( "ActivationHash", "hash" );
                    key.SetValue( "ActivationCode1", "code1" );
                    key.SetValue( "ActivationCode2", "code2" );
                    // Language is set both here and in the ini, and the assertion below expects
                    // the registry's de-DE to win.
                    key.SetValue( "Language", "de-DE" );
                }
                Program.load_ini( ini );
                LaApplication.Setting set = LaApplication.IniSetting;
                Assert.Equal( "hash", set.ActivationHash );
                Assert.Equal( "code1", set.ActivationCode1 );
                Assert.Equal( "code2", set.ActivationCode2 );
                Assert.Equal( "de-DE", Thread.CurrentThread.CurrentUICulture.Name );
            }
            finally {
                // Deleting the key even on failure keeps its activation values out of the first
                // test's null check.
                Registry.CurrentUser.DeleteSubKeyTree( KeyName, false );
                Thread.CurrentThread.CurrentUICulture = culture;
                File.Delete( ini );
            }
        }

        [Fact]
        public void UpdateCheckAsksServerAndDownloadsNothingWhenNotNewer()
        {
            int port = FreePort();
            string stub = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/update_server.py" );
            string trust = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
            // The stub gets the port, the argument 100 and the trust path; the same path reaches
            // the program as XDG_CONFIG_HOME.
            ProcessStartInfo info = new ProcessStartInfo( "python3", "\"" + stub + "\" " + port + " 100 \"" + trust + "\"" );
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            using ( Process server = Process.Start( info ) ) {
                string dir;
                try {
                    WaitForPort( port );
                    dir = RunProgram( port, trust );
                }
                finally {
                    // The server is killed before its stderr is read, because ReadToEnd returns
                    // only once the stream closes.
                    server.Kill();
                }
                string requests = server.StandardError.ReadToEnd();
                // Through the proxy, the HTTPS request shows up as a CONNECT tunnel. The check
                // must ask for LatestVersion.php, never fetch AutoUpdate.zip, leave System empty
                // and log nothing.
                Assert.Contains( "CONNECT www.updates.example:443", requests );
                Assert.Contains( "LatestVersion.php", requests );
                Assert.DoesNotContain( "AutoUpdate.zip", requests );
                Assert.Empty( Directory.GetFileSystemEntries( Path.Combine( dir, "System" ) ) );
                Assert.False( File.Exists( Path.Combine( dir, "ErrorLog.txt" ) ) );
            }
        }

        [Fact]
        public void UpdateCheckFailureGoesToErrorLog()
        {
            // Nothing listens on the fresh port, so the proxy connection fails and the error must
            // be logged in the run folder.
            string dir = RunProgram( FreePort(), "" );
            Assert.Contains( "WebException", File.ReadAllText( Path.Combine( dir, "ErrorLog.txt" ) ) );
        }

        // 利用者と同じく、専用のフォルダで mono Program.exe を起動する
        static string RunProgram( int port, string trust )
        {
            // The tests read ErrorLog.txt and System from this folder, so the program runs with it
            // as its working directory.
            string dir = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
            Directory.CreateDirectory( Path.Combine( dir, "System" ) );
            foreach ( string file in new[] { "Program.exe", "DotNetZip.dll" } ) {
                File.Copy( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, file ), Path.Combine( dir, file ) );
            }
            // The update tests rely on AutoUpdate = true to make the program check the server.
            File.WriteAllText( Path.Combine( dir, "LA.ini" ), "AutoUpdate = true\n" );
            ProcessStartInfo info = new ProcessStartInfo( "mono", "Program.exe" );
            info.UseShellExecute = false;
            info.WorkingDirectory = dir;
            info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + port;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = trust;
            using ( Process program = Process.Start( info ) ) {
                Assert.True( program.WaitForExit( 60000 ) );
            }
            return dir;
        }

        static int FreePort()
        {
            // Binding to port 0 lets the operating system choose an unused port, which is released
            // before returning.
            TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start();
            int port = ( (IPEndPoint)listener.LocalEndpoint ).Port;
            listener.Stop();
            return port;
        }

        static void WaitForPort( int port )
        {
            // Retries every 100 ms; the 101st refused connection, about ten seconds in, rethrows
            // the SocketException.
            for ( int i = 0; ; i++ ) {
                try {
                    using ( new TcpClient( "127.0.0.1", port ) ) return;
                }
                catch ( SocketException ) {
                    if ( i == 100 ) throw;
                    Thread.Sleep( 100 );
                }
            }
        }
    }
}
