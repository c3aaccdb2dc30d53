using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Ledger;

namespace Allocation;

/// <summary>
/// The local language-model path of the statement parser: a prompt sent to a model server on this
/// machine, and the JSON array cut out of a reply that wraps it in other text.
/// </summary>
public static class JsonRepair
{
    /// <summary>Setting that holds the chat-completions address of the local model server.</summary>
    public const string LocalModelUrlKey = "LocalModelUrl";

    private const string DefaultLocalModelUrl = "http://localhost:11434/v1/chat/completions";

    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>Sends the prompt to the local model server and returns the reply text.</summary>
    public static string SendLocalPrompt(string model, string prompt, CancellationToken cancellationToken, bool jsonReply, int maxTokens)
    {
        string url = LocalDatabase.ReadValue(LocalModelUrlKey);
        var body = new System.Collections.Generic.Dictionary<string, object>
        {
            ["model"] = model,
            ["max_tokens"] = maxTokens,
            ["messages"] = new[] { new { role = "user", content = prompt } }
        };
        if (jsonReply)
        {
            body["response_format"] = new { type = "json_object" };
        }
        using var request = new HttpRequestMessage(HttpMethod.Post, string.IsNullOrWhiteSpace(url) ? DefaultLocalModelUrl : url.Trim())
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        using HttpResponseMessage response = Http.SendAsync(request, cancellationToken).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        using JsonDocument document = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        return document.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
    }

    /// <summary>The outermost JSON array in <paramref name="text"/>, or an empty array when it holds none.</summary>
    public static string ExtractJsonArray(string text)
    {
        int start = (text ?? string.Empty).IndexOf('[');
        int end = (text ?? string.Empty).LastIndexOf(']');
        return start >= 0 && end > start ? text.Substring(start, end - start + 1) : "[]";
    }
}
