// Stand-in for MelonLoader: the mod base class, the attribute that registers a mod, and preferences
// kept in UserData/MelonPreferences.cfg under the current directory, as in a game folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader;

public abstract class MelonMod
{
    public virtual void OnInitializeMelon() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnDeinitializeMelon() { }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version)
    {
        SystemType = type;
        Name = name;
        Version = version;
    }

    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
}

public static class MelonPreferences
{
    private const string FilePath = "UserData/MelonPreferences.cfg";
    private static readonly Dictionary<string, MelonPreferences_Category> categories = new();

    public static MelonPreferences_Category CreateCategory(string identifier) =>
        categories[identifier] = new(identifier);

    // The saved text of one entry, null when the file has none.
    internal static string Load(string category, string identifier)
    {
        if (!File.Exists(FilePath))
            return null;
        var section = "";
        foreach (var line in File.ReadAllLines(FilePath))
        {
            if (line.StartsWith("["))
                section = line.Trim('[', ']');
            else if (section == category && line.StartsWith(identifier + " = "))
                return line.Substring(identifier.Length + 3);
        }
        return null;
    }

    /// <summary>
    /// Entries are written as plain key = value lines and read back as text, unlike MelonLoader's
    /// TOML file, where string values are quoted.
    /// </summary>
    public static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllLines(FilePath, categories.Values.SelectMany(c =>
            c.Entries.Select(e => $"{e.Key} = {e.Value}").Prepend($"[{c.Identifier}]")));
    }
}

public class MelonPreferences_Category
{
    internal readonly string Identifier;
    internal readonly Dictionary<string, object> Entries = new();

    internal MelonPreferences_Category(string identifier) => Identifier = identifier;

    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
    {
        var saved = MelonPreferences.Load(Identifier, identifier);
        var entry = new MelonPreferences_Entry<T>
        {
            Value = saved == null ? default_value : (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture)
        };
        Entries[identifier] = entry;
        return entry;
    }
}

public class MelonPreferences_Entry<T>
{
    public T Value;

    public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
}
