using UnityEngine;

namespace ZalviBex.ZalviBexUnitySDK.InputModule
{
    /// <summary>
    /// Holds the Input Manager axes: a built scene gets them in inputAxesData, play mode in
    /// InputAxesData.
    /// </summary>
    public class AltInput : MonoBehaviour
    {
        [SerializeField]
        private string inputAxesData;

        public static string InputAxesData { get; set; }
    }
}
