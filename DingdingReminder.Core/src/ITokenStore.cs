namespace DingdingReminder.Core;

/// <summary>token 持久化的抽象。SOLID — 依赖接口而不是具体类。</summary>
public interface ITokenStore
{
    /// <summary>
    /// Returns null when no token is stored.
    /// </summary>
    string? Read();
    void Write(string token);
    void Clear();
}
