/*
 * Loads login accounts and selection lists from a JSON file, and first writes built-in default
 * content to that file if it does not exist. Load deserializes the file into the private nullable
 * data classes. It then normalizes each list into the read-only public properties by trimming
 * entries, dropping blank ones and dropping case-insensitive duplicates, keeping the first
 * occurrence in order. Both variant lists always begin with an empty-string entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Housing.Services;

public sealed class LoginSelectionOptions
{
    /// <summary>
    /// CreateDefaultFile writes this text verbatim; its keys bind to the data classes through
    /// case-insensitive deserialization.
    /// </summary>
    private const string DefaultContent = """
        {
          "loginAccounts": [
            {
              "id": "su",
              "password": "su"
            }
          ],
          "makers": [
            "AMO",
            "ABC"
          ],
          "models": [
            "MODEL-1"
          ],
          "variant1Values": [],
          "variant2Values": [],
          "lineValues": [
            "LINE-1"
          ],
          "jigNoValues": [
            "JIG-1"
          ]
        }
        """;

    /// <summary>
    /// Lists default to empty arrays, so an instance built without Load never exposes null.
    /// </summary>
    public IReadOnlyList<string> Makers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Models { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Variant1Values { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Variant2Values { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> LineValues { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> JigNoValues { get; init; } = Array.Empty<string>();
    public IReadOnlyList<LoginAccountOption> LoginAccounts { get; init; } = Array.Empty<LoginAccountOption>();

    public static LoginSelectionOptions Load(string filePath)
    {
        // This runs outside the try, so an exception from creating the missing file reaches the
        // caller instead of the fallback below.
        EnsureFileExists(filePath);

        try
        {
            var json = File.ReadAllText(filePath);
            // A JSON literal null deserializes to null; the empty data object then yields empty
            // lists, with only the blank entry in each variant list.
            var options = JsonSerializer.Deserialize<LoginSelectionOptionsData>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new LoginSelectionOptionsData();

            return new LoginSelectionOptions
            {
                LoginAccounts = NormalizeLoginAccounts(options.LoginAccounts),
                Makers = NormalizeValues(options.Makers),
                Models = NormalizeValues(options.Models),
                Variant1Values = NormalizeValues(options.Variant1Values, includeBlank: true),
                Variant2Values = NormalizeValues(options.Variant2Values, includeBlank: true),
                LineValues = NormalizeValues(options.LineValues),
                JigNoValues = NormalizeValues(options.JigNoValues)
            };
        }
        catch
        {
            // Any read or parse failure gives the same shape as an all-null file: empty lists,
            // with the variant lists holding just the blank.
            return new LoginSelectionOptions
            {
                Variant1Values = new[] { string.Empty },
                Variant2Values = new[] { string.Empty }
            };
        }
    }

    public static void CreateDefaultFile(string filePath)
    {
        // GetDirectoryName gives null or empty for a bare file name, so no folder is created;
        // CreateDirectory does nothing if the folder exists.
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(filePath, DefaultContent);
    }

    private static void EnsureFileExists(string filePath)
    {
        if (File.Exists(filePath))
        {
            return;
        }

        CreateDefaultFile(filePath);
    }

    /// <summary>
    /// For example, ["  AMO", "amo", null, "ABC"] becomes ["AMO", "ABC"], and with includeBlank it
    /// becomes ["", "AMO", "ABC"].
    /// </summary>
    private static IReadOnlyList<string> NormalizeValues(IReadOnlyList<string>? source, bool includeBlank = false)
    {
        var result = new List<string>();

        if (includeBlank)
        {
            result.Add(string.Empty);
        }

        if (source == null)
        {
            return result;
        }

        foreach (var item in source)
        {
            var value = item?.Trim();
            // Duplicates are checked against the values already kept, ignoring case, so the first
            // spelling wins.
            if (!string.IsNullOrWhiteSpace(value) && !result.Any(existing => string.Equals(existing, value, StringComparison.OrdinalIgnoreCase)))
            {
                result.Add(value);
            }
        }

        return result;
    }

    private static IReadOnlyList<LoginAccountOption> NormalizeLoginAccounts(IReadOnlyList<LoginAccountOptionData>? source)
    {
        if (source == null)
        {
            return Array.Empty<LoginAccountOption>();
        }

        var result = new List<LoginAccountOption>();
        foreach (var item in source)
        {
            // The id is trimmed but the password is kept as written, so spaces around a password
            // stay part of it.
            var id = item?.Id?.Trim() ?? string.Empty;
            var password = item?.Password ?? string.Empty;
            // An entry is skipped when its id or password is blank, or when its id repeats an
            // earlier one ignoring case; for example, "Su" after "su" is dropped.
            if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(password) && !result.Any(existing => string.Equals(existing.Id, id, StringComparison.OrdinalIgnoreCase)))
            {
                result.Add(new LoginAccountOption(id, password));
            }
        }

        return result;
    }

    /// <summary>
    /// Settable nullable mirror of the JSON shape; a missing key stays null and normalizes to an
    /// empty list.
    /// </summary>
    private sealed class LoginSelectionOptionsData
    {
        public List<LoginAccountOptionData>? LoginAccounts { get; set; }
        public List<string>? Makers { get; set; }
        public List<string>? Models { get; set; }
        public List<string>? Variant1Values { get; set; }
        public List<string>? Variant2Values { get; set; }
        public List<string>? LineValues { get; set; }
        public List<string>? JigNoValues { get; set; }
    }

    private sealed class LoginAccountOptionData
    {
        public string? Id { get; set; }
        public string? Password { get; set; }
    }
}
