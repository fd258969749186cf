/*
 * Appends one line, the local timestamp plus the exception text, to ErrorLog.txt in the working
 * directory.
 */
using System;
using System.IO;

namespace LaSys
{
    public static class ErrorLog
    {
        // 作業フォルダのログファイルに時刻と例外を追記する
        public static void WriteLog( Exception exp )
        {
            File.AppendAllText( "ErrorLog.txt", DateTime.Now.ToString( "yyyy/MM/dd HH:mm:ss" ) + " " + exp + Environment.NewLine );
        }
    }
}
