/*
 * Reads the selected provider and API key from local storage and sends one prompt to one of four
 * HTTP endpoints, returning the first reply text found in the response JSON. SendPrompt is the
 * entry point: it gets the provider through GetProviderKey and the key through GetApiKey, then
 * hands both to the one Request method whose provider value matches, and throws for any other
 * value. Each Request method builds its body with Utf8JsonWriter, posts it on the shared
 * HttpClient, blocks until the response arrives and throws on a non-success status. It then walks
 * a fixed path through the reply, returning DecodedString35 when any step is missing. The
 * model-name properties return fixed arrays from the string table.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using App.Accounting;
using App.Strings;
using Ledger;

namespace Allocation;

/// <summary>Sends prompts to the configured language-model provider and returns the reply text.</summary>
public static class LanguageModelClient
{
    /// <summary>
    /// Every request uses this one client, so connections are reused; any call that runs longer
    /// than 120 seconds is cancelled and surfaces as an exception from the blocking Result access.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

    public static string GetProviderKey()
    {
        // The ?? fallback applies only when the stored value is null; an empty stored string is
        // returned as it is.
        return LocalDatabase.ReadValue(StringTable.GetString1018()) ?? StringTable.GetString1019();
    }

    /// <summary>Returns the stored key, moving a key kept in the local database into secure storage.</summary>
    public static string GetApiKey()
    {
        // Secure storage is checked first, so a key migrated on an earlier call wins over anything
        // still in the database.
        var stored = SecureSettings.LoadSecondaryValue();
        if (!string.IsNullOrEmpty(stored))
        {
            return stored;
        }
        var legacy = LocalDatabase.ReadValue(StringTable.GetString1020());
        // Only a non-blank legacy value is migrated. It is saved to secure storage before the
        // database entry is overwritten, so if the save throws, the overwrite does not run and the
        // legacy value stays in place.
        if (!string.IsNullOrWhiteSpace(legacy))
        {
            SecureSettings.SaveSecondaryValue(legacy);
            LocalDatabase.SaveValue(StringTable.GetString1020(), StringTable.DecodedString35());
            return legacy;
        }
        return StringTable.DecodedString35();
    }

    /// <summary>
    /// True when the stored provider equals one of the same four values SendPrompt dispatches on;
    /// the == comparison is ordinal, so case and surrounding spaces must match exactly.
    /// </summary>
    public static bool IsCloudProvider()
    {
        var provider = GetProviderKey();
        return provider == StringTable.GetString1021()
               || provider == StringTable.GetString975()
               || provider == StringTable.GetString1022()
               || provider == StringTable.GetString1023();
    }

    /// <summary>
    /// Provider and key are read again on every call, so a changed setting takes effect on the next
    /// prompt without a restart.
    /// </summary>
    public static string SendPrompt(string model, string prompt, CancellationToken cancellationToken = default)
    {
        var provider = GetProviderKey();
        var apiKey = GetApiKey();
        if (provider == StringTable.GetString1021())
        {
            return RequestChatCompletion(model, prompt, apiKey, cancellationToken);
        }
        if (provider == StringTable.GetString975())
        {
            return RequestLocalCompletion(model, prompt, apiKey, cancellationToken);
        }
        if (provider == StringTable.GetString1022())
        {
            return RequestContentsCompletion(model, prompt, apiKey, cancellationToken);
        }
        if (provider == StringTable.GetString1023())
        {
            return RequestMessageCompletion(model, prompt, apiKey, cancellationToken);
        }
        // Any unmatched value ends here with the provider appended to the message, including the
        // GetString1019 fallback unless it equals one of the four.
        throw new InvalidOperationException(StringTable.GetString1024() + provider);
    }

    public static string RequestChatCompletion(string model, string prompt, string apiKey, CancellationToken cancellationToken = default)
    {
        // Body layout: the model, a nested object holding one fixed string pair, the number 0.1,
        // and an array with one message object whose content is the prompt.
        var stream = new MemoryStream();
        var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString(StringTable.GetString1025(), model);
        writer.WritePropertyName(StringTable.GetString1026());
        writer.WriteStartObject();
        writer.WriteString(StringTable.GetString1027(), StringTable.GetString1028());
        writer.WriteEndObject();
        writer.WriteNumber(StringTable.GetString1029(), 0.1);
        writer.WritePropertyName(StringTable.GetString1030());
        writer.WriteStartArray();
        writer.WriteStartObject();
        writer.WriteString(StringTable.GetString1031(), StringTable.GetString1032());
        writer.WriteString(StringTable.GetString1033(), prompt);
        writer.WriteEndObject();
        writer.WriteEndArray();
        writer.WriteEndObject();
        // Utf8JsonWriter buffers its output, so without Flush, stream.ToArray() could return a
        // truncated body.
        writer.Flush();

        var request = new HttpRequestMessage(HttpMethod.Post, StringTable.GetString1034())
        {
            Content = new StringContent(Encoding.UTF8.GetString(stream.ToArray()), Encoding.UTF8, StringTable.GetString1035())
        };
        // The key is sent in a header as a fixed prefix followed by the key.
        request.Headers.Add(StringTable.GetString1036(), StringTable.GetString1037() + apiKey);
        // This blocks the calling thread until the response arrives; a cancellation or timeout
        // surfaces as an AggregateException wrapping the real cause.
        var response = Http.SendAsync(request, cancellationToken).Result;
        // Any status outside 2xx throws HttpRequestException, so the parsing below only ever sees
        // successful responses.
        response.EnsureSuccessStatusCode();

        using (var document = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result))
        {
            // The path runs from the root array to its first element, then the nested object, then
            // the string. A missing property or an empty array returns the fallback, but a value
            // of the wrong JSON kind still throws from GetArrayLength or GetString.
            if (document.RootElement.TryGetProperty(StringTable.GetString1038(), out var choices) && choices.GetArrayLength() > 0)
            {
                if (choices[0].TryGetProperty(StringTable.GetString1039(), out var message)
                    && message.TryGetProperty(StringTable.GetString1033(), out var content))
                {
                    return content.GetString() ?? StringTable.DecodedString35();
                }
            }
            return StringTable.DecodedString35();
        }
    }

    /// <summary>
    /// Differs from RequestChatCompletion in three ways: the body carries the number 4096 in place
    /// of the nested object and 0.1, the key goes unprefixed in its own header next to a second
    /// fixed header, and the reply is read from an array.
    /// </summary>
    public static string RequestLocalCompletion(string model, string prompt, string apiKey, CancellationToken cancellationToken = default)
    {
        var stream = new MemoryStream();
        var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString(StringTable.GetString1025(), model);
        writer.WriteNumber(StringTable.GetString1040(), 4096);
        writer.WritePropertyName(StringTable.GetString1030());
        writer.WriteStartArray();
        writer.WriteStartObject();
        writer.WriteString(StringTable.GetString1031(), StringTable.GetString1032());
        writer.WriteString(StringTable.GetString1033(), prompt);
        writer.WriteEndObject();
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.Flush();

        var request = new HttpRequestMessage(HttpMethod.Post, StringTable.GetString1041())
        {
            Content = new StringContent(Encoding.UTF8.GetString(stream.ToArray()), Encoding.UTF8, StringTable.GetString1035())
        };
        request.Headers.Add(StringTable.GetString1042(), apiKey);
        request.Headers.Add(StringTable.GetString1043(), StringTable.GetString1044());
        var response = Http.SendAsync(request, cancellationToken).Result;
        response.EnsureSuccessStatusCode();

        using (var document = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result))
        {
            // The property that the chat-style methods read as a string is read here as an array;
            // its first element must carry the text property, or the fallback is returned.
            if (document.RootElement.TryGetProperty(StringTable.GetString1033(), out var content) && content.GetArrayLength() > 0)
            {
                if (content[0].TryGetProperty(StringTable.GetString1045(), out var text))
                {
                    return text.GetString() ?? StringTable.DecodedString35();
                }
            }
            return StringTable.DecodedString35();
        }
    }

    public static string RequestContentsCompletion(string model, string prompt, string apiKey, CancellationToken cancellationToken = default)
    {
        // The prompt sits three levels deep: an array holding one object, whose array holds one
        // object with the prompt as its text. A settings object follows with 0.1, 4096 and a
        // content-type string. No model field is written, because the model goes into the URL.
        var stream = new MemoryStream();
        var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WritePropertyName(StringTable.GetString1046());
        writer.WriteStartArray();
        writer.WriteStartObject();
        writer.WritePropertyName(StringTable.GetString1047());
        writer.WriteStartArray();
        writer.WriteStartObject();
        writer.WriteString(StringTable.GetString1045(), prompt);
        writer.WriteEndObject();
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.WriteEndArray();
        writer.WritePropertyName(StringTable.GetString1048());
        writer.WriteStartObject();
        writer.WriteNumber(StringTable.GetString1029(), 0.1);
        writer.WriteNumber(StringTable.GetString1049(), 4096);
        writer.WriteString(StringTable.GetString1050(), StringTable.GetString1035());
        writer.WriteEndObject();
        writer.WriteEndObject();
        writer.Flush();

        // The model and key are concatenated into the URL without escaping, and this request adds
        // no authentication header.
        var url = StringTable.GetString1051() + model + StringTable.GetString1052() + apiKey;
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(Encoding.UTF8.GetString(stream.ToArray()), Encoding.UTF8, StringTable.GetString1035())
        };
        var response = Http.SendAsync(request, cancellationToken).Result;
        response.EnsureSuccessStatusCode();

        using (var document = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result))
        {
            // The reply path is the first candidate, its content object, the first part, then its
            // text; each array is checked for at least one element before it is indexed.
            if (document.RootElement.TryGetProperty(StringTable.GetString1053(), out var candidates) && candidates.GetArrayLength() > 0)
            {
                if (candidates[0].TryGetProperty(StringTable.GetString1033(), out var content)
                    && content.TryGetProperty(StringTable.GetString1047(), out var parts)
                    && parts.GetArrayLength() > 0)
                {
                    if (parts[0].TryGetProperty(StringTable.GetString1045(), out var text))
                    {
                        return text.GetString() ?? StringTable.DecodedString35();
                    }
                }
            }
            return StringTable.DecodedString35();
        }
    }

    /// <summary>
    /// Writes the same properties as RequestChatCompletion, except that 0.1 comes before the nested
    /// object, and reads the same reply path; it also uses the same prefixed header. Only the
    /// endpoint differs.
    /// </summary>
    public static string RequestMessageCompletion(string model, string prompt, string apiKey, CancellationToken cancellationToken = default)
    {
        var stream = new MemoryStream();
        var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString(StringTable.GetString1025(), model);
        writer.WriteNumber(StringTable.GetString1029(), 0.1);
        writer.WritePropertyName(StringTable.GetString1026());
        writer.WriteStartObject();
        writer.WriteString(StringTable.GetString1027(), StringTable.GetString1028());
        writer.WriteEndObject();
        writer.WritePropertyName(StringTable.GetString1030());
        writer.WriteStartArray();
        writer.WriteStartObject();
        writer.WriteString(StringTable.GetString1031(), StringTable.GetString1032());
        writer.WriteString(StringTable.GetString1033(), prompt);
        writer.WriteEndObject();
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.Flush();

        var request = new HttpRequestMessage(HttpMethod.Post, StringTable.GetString1054())
        {
            Content = new StringContent(Encoding.UTF8.GetString(stream.ToArray()), Encoding.UTF8, StringTable.GetString1035())
        };
        request.Headers.Add(StringTable.GetString1036(), StringTable.GetString1037() + apiKey);
        var response = Http.SendAsync(request, cancellationToken).Result;
        response.EnsureSuccessStatusCode();

        using (var document = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result))
        {
            if (document.RootElement.TryGetProperty(StringTable.GetString1038(), out var choices) && choices.GetArrayLength() > 0)
            {
                if (choices[0].TryGetProperty(StringTable.GetString1039(), out var message)
                    && message.TryGetProperty(StringTable.GetString1033(), out var content))
                {
                    return content.GetString() ?? StringTable.DecodedString35();
                }
            }
            return StringTable.DecodedString35();
        }
    }

    /// <summary>
    /// Each of these properties builds a new array on every get, so a caller can modify the result
    /// without affecting later reads.
    /// </summary>
    public static string[] CloudModelNames
    {
        get
        {
            return new[] { StringTable.GetString1055(), StringTable.GetString1056(), StringTable.GetString1057() };
        }
    }

    public static string[] LocalModelNames
    {
        get
        {
            return new[] { StringTable.GetString1058(), StringTable.GetString1059(), StringTable.GetString1060() };
        }
    }

    public static string[] EmbeddingModelNames
    {
        get
        {
            return new[] { StringTable.GetString1061(), StringTable.GetString1062(), StringTable.GetString1063(), StringTable.GetString1064() };
        }
    }

    public static string[] ChatModelNames
    {
        get
        {
            return new[] { StringTable.GetString1065(), StringTable.GetString1066(), StringTable.GetString1067(), StringTable.GetString1068() };
        }
    }
}
