using DalnoVo.Logging;
using UnityEngine;
using Logger = DalnoVo.Logging.Logger;
/// <summary>
/// Debug class that calls UnityEngine's Debug class alongside the logging system
/// </summary>
public static class LowDebug
{
    //> LOGGING
    private static Logger logger;

    /// <summary>
    /// Must run before any Log call, because the logger stays null until then.
    /// </summary>
    public static void Init()
    {
        logger = new Logger("ObvoTia", true, true);
    }
    /// <summary>
    /// Logs the given message to the console and to the log file.
    /// </summary>
    /// <param name="message"></param>
    public static void Log(object message)
    {
        logger.Info(message);
        // Info messages reach the Unity console only when lowDebugInConsole is set, while warnings
        // and errors always do.
        if (Game.i.lowDebugInConsole) Debug.Log(message);
    }
    /// <summary>
    /// Logs the given warning to the console and to the log file.
    /// </summary>
    /// <param name="message"></param>
    public static void LogWarning(object message)
    {
        logger.Warn(message);
        Debug.LogWarning(message);
    }
    /// <summary>
    /// Logs the given error to the console and to the log file.
    /// </summary>
    /// <param name="message"></param>
    public static void LogError(object message)
    {
        logger.Error(message);
        Debug.LogError(message);
    }
}
