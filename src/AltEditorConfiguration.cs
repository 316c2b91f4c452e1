using UnityEngine;

namespace ZalviBex.ZalviBexUnitySDK.Editor
{
    /// <summary>
    /// The editor settings asset of the project.
    /// </summary>
    public class AltEditorConfiguration : ScriptableObject
    {
        public bool KeepZalviBexPrefabInScene = false;
    }
}
