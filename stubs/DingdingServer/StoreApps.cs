// Stand-in for the reminder server: the Ding Store, its apps read from store.json beside the server.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DingdingServer;

/// <summary>
/// 一个场景：fields 是表单，title 是标题模板（{key} 换成填的值），reminders 是装上后建的提醒，
/// 其中 "$key" 换成那个值，"$key.month" / "$key.day" / "$key.year" 取日期的一部分。
/// </summary>
public sealed class StoreAppDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Cat { get; set; } = "";
    public JsonElement Fields { get; set; }
    public string Title { get; set; } = "";
    public List<JsonElement> Reminders { get; set; } = new();
}

public sealed class StoreCatalog
{
    public List<JsonElement> Cats { get; set; } = new();
    public List<StoreAppDef> Apps { get; set; } = new();

    public static StoreCatalog Load(string path)
        => JsonSerializer.Deserialize<StoreCatalog>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    /// <summary>必填项没填的，返回第一条的中文提示。</summary>
    public static string? Missing(StoreAppDef app, Dictionary<string, JsonElement> values)
    {
        foreach (var f in app.Fields.EnumerateArray())
        {
            if (!f.TryGetProperty("required", out var req) || req.ValueKind != JsonValueKind.True) continue;
            var key = f.GetProperty("key").GetString()!;
            if (!values.TryGetValue(key, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                || (v.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(v.GetString()))
                || (v.ValueKind == JsonValueKind.Array && v.GetArrayLength() == 0))
                return $"请填写「{f.GetProperty("label").GetString()}」";
        }
        return null;
    }

    public static string TitleOf(StoreAppDef app, Dictionary<string, JsonElement> values)
    {
        var t = app.Title;
        foreach (var (k, v) in values) t = t.Replace("{" + k + "}", v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString());
        return t;
    }

    /// <summary>按模板和填的值算出要建的提醒（还没存）。</summary>
    public static List<Rem> Build(StoreAppDef app, Dictionary<string, JsonElement> values, string user, string[] channels)
    {
        var title = TitleOf(app, values);
        return app.Reminders.Select(t =>
        {
            var node = Fill(JsonNode.Parse(t.GetRawText()), values)!;
            return new Rem
            {
                User = user,
                Title = node["title"]?.GetValue<string>() is { } own ? own.Replace("{title}", title) : title,
                Type = node["type"]!.GetValue<string>(),
                Config = JsonSerializer.SerializeToElement(node["config"]),
                AdvanceDays = node["advance_days"]?.GetValue<int>() ?? 0,
                Time = node["time"]?.GetValue<string>() ?? "09:00",
                Notification = channels,
            };
        }).ToList();
    }

    private static JsonNode? Fill(JsonNode? n, Dictionary<string, JsonElement> values)
    {
        switch (n)
        {
            case JsonObject o:
                foreach (var k in o.Select(p => p.Key).ToList())
                    if (Fill(o[k], values) is var x && !ReferenceEquals(x, o[k])) o[k] = x;
                return o;
            case JsonArray a:
                for (int i = 0; i < a.Count; i++)
                    if (Fill(a[i], values) is var x && !ReferenceEquals(x, a[i])) a[i] = x;
                return a;
            case JsonValue v when v.TryGetValue<string>(out var s) && s.StartsWith('$'):
            {
                var parts = s[1..].Split('.');
                if (!values.TryGetValue(parts[0], out var val)) return null;
                if (parts.Length == 1) return JsonNode.Parse(val.GetRawText());
                var d = DateOnly.Parse(val.GetString()!);
                return parts[1] switch { "month" => d.Month, "day" => d.Day, _ => d.Year };
            }
            default:
                return n;
        }
    }
}
