/*
 * The language-model client that the statement reader's extraction path calls. CompletionService
 * posts one chat-completion request (JSON over HTTP) to the hosted service whose address and key
 * are settings in the settings store, and returns the first choice's text. PreferredProvider sends
 * the same request to a provider the user set up (its address and model are settings too), and is
 * available only when its address is set. GroqAiService tells the chunked reader to pause between
 * chunks when the rate-limited hosted service is the one in use. A setting that cannot be read
 * counts as unset, so the request then fails and the caller's fallback runs.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using WebHost;

namespace Reconciliation
{
    internal static class CompletionService
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        internal static string Complete(string model, string prompt, CancellationToken cancellationToken, bool jsonReply = false, int maxTokens = 2048)
        {
            return Post(Setting("LanguageModel.Url"), Setting("LanguageModel.Key"), model, prompt, jsonReply, maxTokens, cancellationToken);
        }

        internal static string Setting(string key)
        {
            try
            {
                return SqliteStore.GetValue(key);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static string Post(string url, string apiKey, string model, string prompt, bool jsonReply, int maxTokens, CancellationToken cancellationToken)
        {
            var body = new Dictionary<string, object>
            {
                ["model"] = model,
                ["messages"] = new[] { new Dictionary<string, string> { ["role"] = "user", ["content"] = prompt } },
                ["max_tokens"] = maxTokens,
                ["temperature"] = 0
            };
            if (jsonReply)
            {
                body["response_format"] = new Dictionary<string, string> { ["type"] = "json_object" };
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            }

            using HttpResponseMessage response = Http.SendAsync(request, cancellationToken).GetAwaiter().GetResult();
            string reply = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException((int)response.StatusCode + " " + reply);
            }

            using JsonDocument document = JsonDocument.Parse(reply);
            return document.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
        }

        /// <summary>
        /// The JSON value inside a reply that wraps it in prose or a code fence: from the first '{'
        /// or '[' to the last '}' or ']'. Throws when the reply holds none.
        /// </summary>
        internal static string ExtractJson(string reply)
        {
            string text = reply ?? string.Empty;
            int start = text.IndexOfAny(new[] { '{', '[' });
            int end = text.LastIndexOfAny(new[] { '}', ']' });
            if (start < 0 || end <= start)
            {
                throw new FormatException(text.Length > 200 ? text.Substring(0, 200) : text);
            }
            return text.Substring(start, end - start + 1);
        }
    }

    internal static class PreferredProvider
    {
        internal static bool IsAvailable() => !string.IsNullOrWhiteSpace(CompletionService.Setting("LanguageModel.PreferredUrl"));

        internal static string GetModel() => CompletionService.Setting("LanguageModel.PreferredModel") ?? string.Empty;

        internal static string Complete(string model, string prompt, CancellationToken cancellationToken)
        {
            return CompletionService.Post(CompletionService.Setting("LanguageModel.PreferredUrl"), null, model, prompt, false, 2048, cancellationToken);
        }
    }

    internal static class GroqAiService
    {
        internal static bool GetSuppressSplitting() => !PreferredProvider.IsAvailable();
    }
}
