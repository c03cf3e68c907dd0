using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RentaVo.Core.Features;

/// <summary>An optional part of the program, kept in its own folder of the program folder.</summary>
public sealed class Feature
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>Relative to the program folder, with forward slashes: "features/ruffle".</summary>
    public string Folder { get; init; } = string.Empty;
    /// <summary>The platforms it is made for ("windows", "linux", "mac"); none means all.</summary>
    public IReadOnlyList<string> Platforms { get; init; } = Array.Empty<string>();

    public bool IsAvailableHere => Platforms.Count == 0
        || Platforms.Contains(Platform.IsWindows ? "windows" : Platform.IsMac ? "mac" : "linux", StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether a manifest path ("features/ruffle/exporter") lies in the feature's folder.</summary>
    public bool Contains(string? path) =>
        path != null && path.Replace('\\', '/').StartsWith(Folder.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The features listed in features.json in the program folder.</summary>
public sealed class FeatureCatalog
{
    private FeatureCatalog(IReadOnlyList<Feature> features) => Features = features;

    public IReadOnlyList<Feature> Features { get; }

    public static FeatureCatalog Load(string root)
    {
        string path = Path.Combine(root, "features.json");
        if (!File.Exists(path)) return new FeatureCatalog(Array.Empty<Feature>());
        var features = JObject.Parse(File.ReadAllText(path))["features"]?.ToObject<List<Feature>>() ?? new List<Feature>();
        return new FeatureCatalog(features);
    }
}

/// <summary>Which features the user turned on or off, kept in the data folder.</summary>
public static class FeatureChoices
{
    private static string FilePath => Path.Combine(Platform.DataRoot, "feature-choices.json");

    public static IDictionary<string, bool> Load()
    {
        var choices = new Dictionary<string, bool>(StringComparer.Ordinal);
        if (!File.Exists(FilePath)) return choices;
        foreach (var pair in JsonConvert.DeserializeObject<Dictionary<string, bool>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, bool>())
            choices[pair.Key] = pair.Value;
        return choices;
    }

    public static void Save(IDictionary<string, bool> choices) =>
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(choices, Formatting.Indented));

    /// <summary>A feature that was never chosen is on.</summary>
    public static bool IsEnabled(Feature feature, IDictionary<string, bool> choices) =>
        !choices.TryGetValue(feature.Id, out bool on) || on;

    public static void Set(string id, bool on)
    {
        IDictionary<string, bool> choices = Load();
        choices[id] = on;
        Save(choices);
    }
}
