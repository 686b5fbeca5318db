using System.Text.Json.Nodes;

namespace Program.Tests.TestSupport;

public static class ControllerConfigs
{
    public static string With(string field, JsonNode value) => With(config => config[field] = value);

    /// <summary>
    /// The controller stand-in's controller.json as change leaves it, in a file of its own.
    /// </summary>
    public static string With(Action<JsonNode> change)
    {
        JsonNode config = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "controller.json")));
        change(config);
        string path = Path.Combine(Directory.CreateTempSubdirectory("controller-").FullName, "controller.json");
        File.WriteAllText(path, config.ToJsonString());
        return path;
    }
}
