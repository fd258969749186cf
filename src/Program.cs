/*
 * Reads startup settings from LA.ini into a new LaApplication.Setting, then layers activation
 * values and an optional UI language from the current user's registry over them. After that it
 * starts a background thread that may update the program. That thread uses the AutoUpdate flag
 * loaded here, which is why the ini is read before the thread starts. The thread compares the
 * build number in the entry assembly's description with a number returned by a web query. If the
 * user agrees, it unpacks a downloaded zip into System/ and launches the updater there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using LaSys;

namespace LaGame
{
    static class Program
    {
        static void Main()
        {
            // Must finish before the thread below starts, since threadAutoUpdate reads
            // LaApplication.IniSetting.AutoUpdate.
            load_ini( "LA.ini" );
            new Thread( threadAutoUpdate ).Start();
        }

        public static void load_ini( string fileName )
        {
            try {
                using ( StreamReader sr = new StreamReader( fileName ) ) {
                    LaApplication.Setting set = new LaApplication.Setting();
                    while ( !sr.EndOfStream ) {
                        // The pattern needs whitespace before '=', so "AutoUpdate = true" yields
                        // "AutoUpdate" and " true", while "AutoUpdate=true" does not split and the
                        // line is ignored.
                        string[] items = Regex.Split(sr.ReadLine().Trim(), @"\s=");
                        if ( items.Length >= 2 ) {
                            int val;
                            switch ( items[0] ) {
                            case "AutoUpdate":
                                bool auto_update;
                                // A value that fails to parse skips only this line and leaves the
                                // setting's current value in place.
                                if ( !bool.TryParse( items[1], out auto_update ) ) continue;
                                set.AutoUpdate = auto_update;
                                break;
                            case "MultiSample":
                                if ( !int.TryParse( items[1], out val ) ) continue;
                                set.MultiSample = val;
                                break;
                            case "ShadowMapSize":
                                if ( !int.TryParse( items[1], out val ) ) continue;
                                set.ShadowMapSize = val;
                                break;
                            case "Language":
                                if ( items.Length > 1 ) {
                                    string cName = items[1].Replace( " ", "" );
                                    // This culture can be replaced later by the registry Language
                                    // value, which is applied after the file is read.
                                    Thread.CurrentThread.CurrentUICulture = new CultureInfo( cName );
                                }
                                break;
                            case "SceneFile":
                                if ( items.Length > 1 ) {
                                    set.SceneFile = items[1].Replace( "\"", "" );
                                }
                                break;
                            // Any other key is treated as a window state. For example, "Main =
                            // 1,10,-5,800,600" gives args 1,10,-5,800,600, which becomes flag true
                            // and Rectangle(10,0,800,600), with negative X and Y clamped to 0.
                            default:
                                string key = items[ 0 ];
                                // The capturing group keeps the commas in the split result, but
                                // they fail int.TryParse and are dropped.
                                Regex reg = new Regex( "(,)" );
                                string[] values = reg.Split( items[1] );
                                List<int> args = new List<int>();
                                foreach ( string s in values ) {
                                    if ( int.TryParse( s, out val ) ) args.Add( val );
                                }
                                // Lines that do not yield exactly five integers are silently
                                // ignored.
                                if ( args.Count == 5 ) {
                                    set.WindowSize.Add( key, new LaApplication.SWindowState(args[0] == 1,
                                        new System.Drawing.Rectangle( Math.Max( 0, args[1] ),
                                                                      Math.Max( 0, args[2] ),
                                                                      args[3],
                                                                      args[4] ) ) );
                                }
                                break;
                            }
                        }
                    }
                    // The settings are published only after the whole file has been read.
                    LaApplication.IniSetting = set;
                }
            }
            catch ( Exception exp ) {
                // If the file is missing or a line throws, the error is logged and shown, and then
                // a default Setting is used instead of any partial values.
                ErrorLog.WriteLog( exp );
                MessageBox.Show( exp.Message, "Load LA.ini" );

                // LA.iniが途中で中断されていた場合に備える
                LaApplication.Setting set = new LaApplication.Setting();
                LaApplication.IniSetting = set;
            }

            {
                // アクティベーションのロード
                // ここで読み込む項目はレジストリからも読み込まれるため
                // アクティベーションスクリプトが入った.iniが有っても無視される
                try {
                    // If the key is absent, rKey is null and the resulting exception is swallowed,
                    // so activate() is not called.
                    Microsoft.Win32.RegistryKey rKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( "SOFTWARE\\CaldeNex\\LaStudio", false );
                    LaApplication.IniSetting.ActivationHash = (string)rKey.GetValue( "ActivationHash" );
                    LaApplication.IniSetting.ActivationCode1 = (string)rKey.GetValue( "ActivationCode1" );
                    LaApplication.IniSetting.ActivationCode2 = (string)rKey.GetValue( "ActivationCode2" );

                    // This runs after the ini is read, so a registry language takes precedence
                    // over the ini one.
                    string cName = (string)rKey.GetValue( "Language" );
                    if ( cName != null ) {
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo( cName );
                    }

                    rKey.Close();
                    LaApplication.activate();
                }
                catch ( Exception ) {
                }
            }
        }

        #region アセンブリ属性アクセサ

        /// <summary>
        /// Returns "" when the entry assembly has no description attribute.
        /// </summary>
        private static string AssemblyDescription
        {
            get
            {
                object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (attributes.Length == 0) {
                    return "";
                }
                return ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }
        #endregion
        private static void threadAutoUpdate()
        {
            if (LaApplication.IniSetting.AutoUpdate) {
                try {
                    // The build number is the second comma-separated field. For example, "LA,120"
                    // gives build 120. A description with no comma makes dsp[1] throw, and the
                    // catch below logs it.
                    string[] dsp = Regex.Split(AssemblyDescription, @",");
                    int build = int.Parse(dsp[1]);

                    WebClient wc = new WebClient();
                    String result = wc.DownloadString("https://www.updates.example/liveanimation/LatestVersion.php?Q=Start");
                    // The response body must be a bare integer, or parsing throws and the update
                    // is abandoned.
                    int newBuild = int.Parse(result);
                    if (build < newBuild) {
                        if (MessageBox.Show("新しいバージョンのＬＡがあります。更新しますか？", "バージョンアップデート", MessageBoxButtons.YesNo) == DialogResult.Yes) {
                            string fileName = "System/AutoUpdate.zip";
                            wc.DownloadFile("https://www.updates.example/liveanimation/package/AutoUpdate.zip", fileName);
                            using (ZipFile zip1 = ZipFile.Read(fileName)) {
                                for (int i = 0; i < zip1.Count; i++) {
                                    var entry = zip1[i];
                                    string folderName = entry.FileName.Split('/')[0];
                                    // Removes the top-level folder from each entry path. For
                                    // example, "pkg/bin/a.dll" becomes "bin/a.dll", which is then
                                    // extracted under System/.
                                    entry.FileName = entry.FileName.Substring(folderName.Length + 1);
                                    try {
                                        entry.Extract("System/", ExtractExistingFileAction.OverwriteSilently);
                                    }
                                    catch (Exception) {
                                        // 展開できないファイルがあれば更新プログラムを起動しない
                                        throw;
                                    }
                                }
                            }
                            File.Delete(fileName);
                            // Changes the process-wide current directory so that the relative exe
                            // name below resolves inside System.
                            Directory.SetCurrentDirectory("System");
                            string exe = "AutoUpdate.exe";
                            // The updater receives the current build plus one as its only
                            // argument.
                            Process.Start(exe, (build + 1).ToString());

                            return;
                        }
                    }
                }
                catch (Exception exp) {
                    LaSys.ErrorLog.WriteLog(exp);
                }
            }
        }
    }
}
