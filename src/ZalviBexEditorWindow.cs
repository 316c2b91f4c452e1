using UnityEditor;

namespace ZalviBex.ZalviBexUnitySDK.Editor
{
    /// <summary>
    /// The ZalviBex® editor window, with the state that the build hooks read.
    /// </summary>
    public class ZalviBexEditorWindow : EditorWindow
    {
        /// <summary>The configuration the window edits, null while the window is not open.</summary>
        public static AltEditorConfiguration EditorConfiguration;

        /// <summary>True while a play-in-editor request is under way.</summary>
        public static bool IsPlayInEditorPending;
    }
}
