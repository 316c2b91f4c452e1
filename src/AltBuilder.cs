/*
 * Turns the Input Manager asset into a one-line JSON array, with an object per axis, by scanning
 * its trimmed lines rather than parsing YAML. The file is read relative to the current directory,
 * so that must be the project folder. After the m_Axes line, each "- serializedVersion:" item
 * opens a new object. The key-value lines that follow fill that object when the key is a known
 * axis field, and axisValue gives each field its JSON type.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalviBex.ZalviBexUnitySDK.Editor
{
    /// <summary>
    /// Reads the project settings that instrumented builds carry.
    /// </summary>
    internal static class AltBuilder
    {
        private const string inputManagerFile = "ProjectSettings/InputManager.asset";

        private static readonly string[] axisFields =
        {
            "m_Name", "descriptiveName", "descriptiveNegativeName", "negativeButton", "positiveButton", "altNegativeButton",
            "altPositiveButton", "gravity", "dead", "sensitivity", "snap", "invert", "type", "axis", "joyNum"
        };

        /// <summary>
        /// Returns the axes of the Input Manager, from the m_Axes list of its asset in Unity's text
        /// form, as a JSON array with an object per axis. A missing asset throws.
        /// </summary>
        internal static string GetInputAxesData()
        {
            var axes = new JArray();
            JObject axis = null;
            bool inAxes = false;
            foreach (string text in File.ReadAllLines(inputManagerFile).Select(line => line.Trim()))
            {
                if (text == "m_Axes:")
                {
                    inAxes = true;
                }
                else if (inAxes && text.StartsWith("- serializedVersion:"))
                {
                    axes.Add(axis = new JObject());
                }
                else if (axis != null)
                {
                    // Splits at the first colon only, so a value that itself holds a colon stays
                    // whole.
                    string[] pair = text.Split(new[] { ':' }, 2);
                    if (pair.Length == 2 && axisFields.Contains(pair[0]))
                    {
                        // Keys keep their asset names except m_Name, which becomes name. The
                        // example's Fire1 axis gives name Fire1, positiveButton "left ctrl",
                        // gravity and sensitivity 1000.0, type 0 and axis 0, and no snap key,
                        // since its asset has no snap line.
                        axis[pair[0] == "m_Name" ? "name" : pair[0]] = axisValue(pair[0], pair[1].Trim());
                    }
                }
            }

            return axes.ToString(Formatting.None);
        }

        private static JToken axisValue(string key, string value)
        {
            switch (key)
            {
                case "gravity":
                case "dead":
                case "sensitivity":
                    // A number that does not parse throws FormatException and ends the whole read.
                    return float.Parse(value, CultureInfo.InvariantCulture);
                case "snap":
                case "invert":
                    // Any value but 1 reads as false.
                    return value == "1";
                case "type":
                case "axis":
                case "joyNum":
                    return int.Parse(value, CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }
    }
}
