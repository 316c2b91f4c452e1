using NLog;

namespace ZalviBex.ZalviBexUnitySDK.Editor.Logging
{
    /// <summary>
    /// The log factory of the editor hooks: Info and above go to the console with the logger's name
    /// and level.
    /// </summary>
    internal static class EditorLogManager
    {
        public static LogFactory Instance { get; } = new LogFactory().Setup().LoadConfiguration(builder =>
            builder.ForLogger().FilterMinLevel(LogLevel.Info)
                .WriteToConsole("${logger:shortName=true} ${level:uppercase=true}: ${message}")).LogFactory;
    }
}
