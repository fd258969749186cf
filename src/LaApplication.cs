/*
 * Keeps process-wide settings in the static IniSetting, which stays null until something assigns
 * it. Setting gathers the options, the activation strings and the window states keyed by name.
 */
using System.Collections.Generic;
using System.Drawing;

namespace LaGame
{
    static class LaApplication
    {
        public class Setting
        {
            public bool AutoUpdate;
            public int MultiSample;
            public int ShadowMapSize;
            public string SceneFile;
            /// <summary>
            /// Keyed by window name, such as "Main"; each entry pairs a maximized flag with a
            /// rectangle.
            /// </summary>
            public Dictionary<string, SWindowState> WindowSize = new Dictionary<string, SWindowState>();
            public string ActivationHash;
            public string ActivationCode1;
            public string ActivationCode2;
        }

        public struct SWindowState
        {
            public bool Maximized;
            public Rectangle Bounds;

            public SWindowState( bool maximized, Rectangle bounds )
            {
                Maximized = maximized;
                Bounds = bounds;
            }
        }

        public static Setting IniSetting;

        // 代用品: メーカーのアクティベーション確認はここでは手に入らない。
        // どのコードも認めず、アクティベートされないままにする。
        public static void activate()
        {
        }
    }
}
