using UnityEngine;

namespace ZalviBex.ZalviBexUnitySDK.Commands
{
    /// <summary>
    /// The component on the root of the ZalviBex® prefab, by which the prefab is found in a scene.
    /// </summary>
    public class AltRunner : MonoBehaviour
    {
    }
}
