/*
 * Supplies the device name and server base from the machine name and the DINGDING_API variable.
 * Both are re-read on every access, and an empty variable counts as unset.
 */
namespace DingdingReminder.Core;

/// <summary>这台电脑的名字、平台，和服务器地址（环境变量 DINGDING_API，默认本机的替身服务器）。</summary>
public static class AppConfig
{
    public static string DeviceName => Environment.MachineName;
    public static string PlatformName => "windows";
    public static string ApiBase =>
        Environment.GetEnvironmentVariable("DINGDING_API") is { Length: > 0 } v ? v : "http://localhost:5080/";
}
