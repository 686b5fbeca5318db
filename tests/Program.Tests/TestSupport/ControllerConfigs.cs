using System.Text.Json.Nodes;

namespace Program.Tests.TestSupport;

public static class ControllerConfigs
{
    /// <summary>
    /// The controller stand-in's controller.json with one field set, in a file of its own.
    /// </summary>
    public static string With(string field, JsonNode value)
    {
        JsonNode config = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "controller.json")));
        config[field] = value;
        string path = Path.Combine(Directory.CreateTempSubdirectory("controller-").FullName, "controller.json");
        File.WriteAllText(path, config.ToJsonString());
        return path;
    }
}
