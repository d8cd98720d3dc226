/*
 * Masks secrets in log text and in JSON. Text uses regexes to mask connection-string password
 * values and Bearer tokens. Json parses the document, lets Walk replace values under sensitive
 * property names in place, then serializes it and runs Text over the result as well. Input that is
 * not valid JSON gets only the Text pass.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BackupManager.Core.Logging;

public static partial class LogSanitizer
{
    /// <summary>
    /// Matched as substrings of the property name after it is lowercased and stripped of _ and -:
    /// db_Password becomes dbpassword and matches password, and auth_token_count matches token.
    /// </summary>
    private static readonly string[] SensitiveKeys =
    {
        "password", "pwd", "passwd", "secret", "token", "apikey", "accesskey",
        "secretkey", "privatekey", "authorization", "activationcode", "recoverycode",
        "otp", "connectionstring", "credential"
    };

    private const string Mask = "***";

    public static string? Text(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Keeps the key's own casing from group 1 and masks the value up to the next semicolon,
        // quote or backslash: "Pwd=abc;Server=x" becomes "Pwd=***;Server=x".
        text = ConnectionPassword().Replace(text, m => $"{m.Groups[1].Value}=***");
        text = BearerToken().Replace(text, "Bearer ***");
        return text;
    }

    public static string? Json(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return json;
        try
        {
            var node = JsonNode.Parse(json);
            Walk(node);
            return Text(node?.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
        catch (JsonException)
        {
            return Text(json);
        }
    }

    public static string? MaskKey(string? key)
    {
        if (string.IsNullOrEmpty(key)) return key;
        // Shows only the last four characters, so ABCD-1234-WXYZ becomes ****WXYZ; keys of four
        // characters or fewer become ***.
        return key.Length <= 4 ? Mask : "****" + key[^4..];
    }

    private static void Walk(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                // The names are copied first, because replacing a value while enumerating the
                // object would modify the collection being enumerated.
                foreach (var prop in obj.Select(p => p.Key).ToList())
                {
                    var normalized = prop.Replace("_", "").Replace("-", "").ToLowerInvariant();
                    // Only scalar values are masked here; an object or array under a sensitive
                    // name is walked instead, so its own sensitive leaves are masked one by one.
                    if (obj[prop] is JsonValue && SensitiveKeys.Any(s => normalized.Contains(s)))
                    {
                        obj[prop] = Mask;
                    }
                    else if (obj[prop] is JsonValue val && normalized.Contains("licensekey") && val.TryGetValue<string>(out var key))
                    {
                        obj[prop] = MaskKey(key);
                    }
                    else
                    {
                        Walk(obj[prop]);
                    }
                }
                break;
            case JsonArray arr:
                foreach (var item in arr) Walk(item);
                break;
        }
    }

    [GeneratedRegex(@"\b(Password|Pwd)\s*=\s*[^;\""']*", RegexOptions.IgnoreCase)]
    private static partial Regex ConnectionPassword();

    [GeneratedRegex(@"Bearer\s+[A-Za-z0-9\-\._~\+/]+=*", RegexOptions.IgnoreCase)]
    private static partial Regex BearerToken();
}
