using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZalviBex.ZalviBexUnitySDK.Editor.Logging;
using NLog;
using UnityEditor;
using UnityEditor.Build;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZalviBex.ZalviBexUnitySDK.Editor
{
    /// <summary>
    /// Saves or removes the instrumentation scripting define symbols everywhere a build may read them.
    /// </summary>
    internal static class AltScriptingDefineSymbols
    {
        private static readonly Logger logger = EditorLogManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Adds a symbol to every place a build may read scripting define symbols.
        /// </summary>
        internal static void AddEverywhere(string symbol)
        {
            // The symbol is appended only when absent, so calling this again leaves the defines
            // unchanged and nothing is written or logged.
            updateEverywhere(defines => defines.Contains(symbol) ? defines : defines.Append(symbol).ToArray(),
                "Added " + symbol + " to");
        }

        /// <summary>
        /// Removes a symbol from every place a build may read scripting define symbols, so a
        /// non-instrumented build cannot carry over a stale value.
        /// </summary>
        internal static void RemoveEverywhere(string symbol)
        {
            // Every copy of the symbol is dropped, including duplicates. Other defines keep their
            // order.
            updateEverywhere(defines => defines.Where(define => define != symbol).ToArray(),
                "Removed " + symbol + " from");
        }

        private static void updateEverywhere(Func<string[], string[]> change, string action)
        {
            var updated = new List<string>();
            // Player Settings are handled before build profiles. Both always run, so a build
            // profile never misses the change even when the project settings already had it.
            updatePlayerSettings(change, updated);
            updateBuildProfiles(change, updated);

            // Nothing is logged when no location changed, for example when adding a symbol that is
            // already everywhere.
            if (updated.Count > 0)
            {
                logger.Info(action + " the scripting define symbols of "
                    + string.Join(", ", updated) + ".");
            }
        }

        /// <summary>Project-wide symbols, one set per named build target.</summary>
        private static void updatePlayerSettings(Func<string[], string[]> change, List<string> updated)
        {
            foreach (NamedBuildTarget namedTarget in namedBuildTargets())
            {
                // A target this editor cannot handle throws here. The exception is swallowed so
                // that one target does not stop the others.
                try
                {
                    var defines = AltBuildInstrumentation.SplitDefines(
                        PlayerSettings.GetScriptingDefineSymbols(namedTarget));
                    var updatedDefines = change(defines);
                    // Defines that come back unchanged are not written back, so untouched targets
                    // stay out of the log and the settings are not rewritten.
                    if (updatedDefines.SequenceEqual(defines))
                    {
                        continue;
                    }

                    PlayerSettings.SetScriptingDefineSymbols(namedTarget, string.Join(";", updatedDefines));
                    updated.Add(namedTarget.TargetName);
                }
                catch (Exception)
                {
                    // Unsupported target - skipped
                }
            }
        }

        private static IEnumerable<NamedBuildTarget> namedBuildTargets()
        {
            // Every public static NamedBuildTarget field is collected by reflection, so targets
            // added to the list show up without code changes. Obsolete fields are skipped, and
            // targets that share a name are kept once, so no target is edited twice in one pass.
            return typeof(NamedBuildTarget).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(field => field.FieldType == typeof(NamedBuildTarget)
                    && !field.IsDefined(typeof(ObsoleteAttribute), false))
                .Select(field => (NamedBuildTarget)field.GetValue(null))
                .Where(target => !string.IsNullOrEmpty(target.TargetName))
                .GroupBy(target => target.TargetName)
                .Select(group => group.First());
        }

        /// <summary>
        /// Build profile assets hold per-platform symbols and an optional override of the project
        /// Player Settings. Both are edited through reflection, since the build profile API may be
        /// missing; anything this cannot reach is named in the log.
        /// </summary>
        private static void updateBuildProfiles(Func<string[], string[]> change, List<string> updated)
        {
            // The type is looked up by name because the build profile API may not exist in this
            // editor. A null result means build profiles are not available.
            var profileType = Type.GetType("UnityEditor.Build.Profile.BuildProfile, UnityEditor.CoreModule");
            if (profileType == null)
            {
                // No build profiles: the symbols live in the Player Settings,
                // which updatePlayerSettings() already handles
                return;
            }

            var scriptingDefinesProperty = profileType.GetProperty("scriptingDefines",
                BindingFlags.Public | BindingFlags.Instance);
            var playerSettingsProperty = profileType.GetProperty("playerSettings",
                BindingFlags.NonPublic | BindingFlags.Instance);
            var serializeMethod = profileType.GetMethod("SerializePlayerSettings",
                BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            // This is null when the method is missing or when no profile is active. The equality
            // check below then never matches, so no recompile is requested.
            var activeProfile = profileType.GetMethod("GetActiveBuildProfile",
                BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null) as Object;

            foreach (var guid in AssetDatabase.FindAssets("t:BuildProfile"))
            {
                var path = AssetDatabase.GUIDToAssetPath(guid);
                var profile = AssetDatabase.LoadAssetAtPath(path, profileType);
                if (profile == null)
                {
                    continue;
                }

                var profileChanged = false;

                if (scriptingDefinesProperty != null)
                {
                    // A profile without defines is treated as an empty list, so adding a symbol
                    // still works on it.
                    var defines = scriptingDefinesProperty.GetValue(profile) as string[] ?? new string[0];
                    var updatedDefines = change(defines);
                    if (!updatedDefines.SequenceEqual(defines))
                    {
                        scriptingDefinesProperty.SetValue(profile, updatedDefines);
                        profileChanged = true;
                    }
                }

                // A profile with a Player Settings override holds its own symbols,
                // which have to stay in sync with the project's
                var playerSettings = playerSettingsProperty?.GetValue(profile) as PlayerSettings;
                // A profile without an override has null here and keeps only its own defines.
                if (playerSettings != null)
                {
                    if (serializeMethod == null)
                    {
                        logger.Warn("Could not update the Player Settings override of the build profile "
                            + path + ". Check its Scripting Define Symbols.");
                    }
                    else if (updatePlayerSettingsObject(playerSettings, change, path))
                    {
                        // The override is only rewritten on disk when serialized
                        serializeMethod.Invoke(profile, null);
                        profileChanged = true;
                    }
                }

                // Profiles with no change are not dirtied or saved, which avoids needless asset
                // writes.
                if (!profileChanged)
                {
                    continue;
                }

                // The active profile's changes, to its defines or its override, only take effect
                // on a recompile
                if (profile == activeProfile)
                {
                    requestScriptCompilation(profile);
                }

                EditorUtility.SetDirty(profile);
                // The asset is marked dirty first, because SaveAssetIfDirty writes only dirty
                // assets.
                AssetDatabase.SaveAssetIfDirty(profile);
                updated.Add("build profile " + path);
            }

            // The project's Player Settings asset holds the base configuration too
            var projectSettings = AssetDatabase.LoadAssetAtPath<PlayerSettings>("ProjectSettings/ProjectSettings.asset");
            // This runs even when build profiles exist. The serialized project asset is kept in
            // step with what updatePlayerSettings set through the public API.
            if (projectSettings != null && updatePlayerSettingsObject(projectSettings, change,
                    "the project Player Settings"))
            {
                EditorUtility.SetDirty(projectSettings);
                AssetDatabase.SaveAssetIfDirty(projectSettings);
                updated.Add("the project Player Settings");
            }
        }

        private static bool updatePlayerSettingsObject(PlayerSettings playerSettings,
            Func<string[], string[]> change, string owner)
        {
            // These internal methods take a specific PlayerSettings object. The public API only
            // reaches the project-wide one, which is why a profile's override needs them.
            var getMethod = typeof(PlayerSettings).GetMethod("GetScriptingDefineSymbols_Internal",
                BindingFlags.NonPublic | BindingFlags.Static);
            var setMethod = typeof(PlayerSettings).GetMethod("SetScriptingDefineSymbols_Internal",
                BindingFlags.NonPublic | BindingFlags.Static);
            // When the methods are missing, false is returned, so the caller neither saves the
            // asset nor lists it as updated.
            if (getMethod == null || setMethod == null)
            {
                logger.Warn("Could not update the scripting define symbols of " + owner
                    + ". Check them in the Player Settings.");
                return false;
            }

            var changed = false;
            foreach (NamedBuildTarget namedTarget in namedBuildTargets())
            {
                try
                {
                    // The target is passed by its name string, the same key that
                    // namedBuildTargets() deduplicates on.
                    var defines = AltBuildInstrumentation.SplitDefines(getMethod.Invoke(null,
                        new object[] { playerSettings, namedTarget.TargetName }) as string);
                    var updatedDefines = change(defines);
                    if (updatedDefines.SequenceEqual(defines))
                    {
                        continue;
                    }

                    setMethod.Invoke(null, new object[]
                    {
                        playerSettings, namedTarget.TargetName, string.Join(";", updatedDefines)
                    });
                    changed = true;
                }
                catch (Exception)
                {
                    // Unsupported target - skipped
                }
            }

            // This is true when at least one target was rewritten. The caller uses it to decide
            // whether to serialize and save.
            return changed;
        }

        private static void requestScriptCompilation(Object profile)
        {
            // The utility is looked up by name because it is internal to the editor and may be
            // absent.
            var requestMethod = Type.GetType("UnityEditor.Build.Profile.BuildProfileModuleUtil, UnityEditor.CoreModule")
                ?.GetMethod("RequestScriptCompilation", BindingFlags.Public | BindingFlags.Static);
            if (requestMethod != null)
            {
                requestMethod.Invoke(null, new object[] { profile });
            }
            else
            {
                // Without the request the new configuration takes effect the next time the
                // profile is activated - say so rather than leaving it unexplained
                logger.Warn("The scripts are recompiled with the active build profile's new scripting defines the next time the profile is activated.");
            }
        }
    }
}
