/*
 * Writes the framework's messages to the loader's log.
 */
using MelonLoader;

namespace SwarmKit.Services;

/// <summary>Journal de SwarmKit, dans celui du chargeur.</summary>
public static class SwarmKitLog
{
    public static void Info(string message) => MelonLogger.Msg(message);

    public static void Warn(string message) => MelonLogger.Warning(message);

    public static void Error(string where, Exception exception) => MelonLogger.Error($"{where} : {exception}");
}
