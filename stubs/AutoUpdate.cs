// 代用品: メーカーの更新プログラム AutoUpdate.exe の代わり。
// 起動されたビルド番号を伝えるだけ。
using System;

static class AutoUpdate
{
    static void Main( string[] args )
    {
        Console.WriteLine( "AutoUpdate: build " + string.Join( " ", args ) );
    }
}
