/*
 * Holds the mod's default settings, parsed once from a JSON resource embedded in the assembly, and
 * hands out typed values by section and key. Load must run before Get; until then Get finds
 * nothing and throws. Every failure is logged and raised as an InvalidOperationException.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Hunted;

/// <summary>
/// The mod's default settings, read from the Defaults.json embedded in the DLL.
/// </summary>
internal static class ConfigDefaults
{
    private static JObject _root;

    internal static void Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Hunted.Defaults.json");
        if (stream == null)
        {
            throw Fail("Defaults.json is not in the DLL.");
        }

        using var reader = new StreamReader(stream);
        try
        {
            _root = JObject.Parse(reader.ReadToEnd());
        }
        catch (Exception ex)
        {
            throw Fail("Defaults.json cannot be read: " + ex.Message);
        }
    }

    internal static T Get<T>(string section, string key)
    {
        // A missing section, a missing key and an explicit JSON null are all treated as having no
        // default.
        var value = _root?[section]?[key];
        if (value == null || value.Type == JTokenType.Null)
        {
            throw Fail("Defaults.json has no default for the setting [" + section + "] " + key + ".");
        }

        try
        {
            return value.ToObject<T>();
        }
        catch (Exception ex)
        {
            throw Fail("The default for [" + section + "] " + key + " in Defaults.json is not a valid "
                + typeof(T).Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the exception for the caller to throw.
    /// </summary>
    private static InvalidOperationException Fail(string message)
    {
        // Logged as well as thrown.
        Hunted.Logger.LogError(message);
        return new InvalidOperationException(message);
    }
}
