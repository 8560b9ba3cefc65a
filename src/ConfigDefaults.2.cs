/*
 * Parses the JSON defaults resource embedded in the assembly once, then returns typed values by
 * section and key. Load must run before Get, because Get on an unloaded root finds nothing and
 * throws.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Hunted;

// The defaults are read from Defaults.json, embedded in the DLL.
//
// A value that can be missing from the JSON is a startup failure thrown UP, never a silent zero.
internal static class ConfigDefaults
{
    private static JObject? _root;

    internal static void Load()
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Hunted.Defaults.json"))
        {
            if (stream == null)
                throw Fail("Defaults.json is not in the DLL.");

            using (var reader = new StreamReader(stream))
            {
                try
                {
                    _root = JObject.Parse(reader.ReadToEnd());
                }
                catch (Exception e)
                {
                    throw Fail("Defaults.json cannot be read: " + e.Message);
                }
            }
        }
    }

    internal static T Get<T>(string section, string key)
    {
        var token = _root?[section]?[key];
        // A missing section, a missing key and an explicit JSON null all end here and throw,
        // instead of yielding default(T).
        if (token == null || token.Type == JTokenType.Null)
            throw Fail("Defaults.json has no default for the setting [" + section + "] " + key + ".");

        try
        {
            return token.ToObject<T>();
        }
        catch (Exception e)
        {
            throw Fail("The default for [" + section + "] " + key + " in Defaults.json is not a valid " + typeof(T).Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Logs the message before returning the exception, so the caller's throw reaches both the log
    /// and the stack.
    /// </summary>
    private static InvalidOperationException Fail(string message)
    {
        Hunted.Logger.LogError(message);
        return new InvalidOperationException(message);
    }
}
