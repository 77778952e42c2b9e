/*
 * Reads and writes the Failover:StatusEnabled setting in the first *.exe.json file found in the
 * application's base directory. The constructor loads that file into an in-memory configuration
 * once. IsStatusEnabled reads from that configuration, and SetStatusEnabled updates it and
 * rewrites the file.
 */
using Microsoft.Extensions.Configuration;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorbeTix.Failover.WPF.Helpers;

public class HandleSettings
{
    private IConfigurationBuilder builder;
    private IConfigurationRoot configuration;

    public HandleSettings()
    {
        // At least one matching file must exist; with none, indexing the empty array throws.
        string[] fileName = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.exe.json", SearchOption.TopDirectoryOnly);
        builder = new ConfigurationBuilder()
          .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
          .AddJsonFile(fileName[0], false, true);

        configuration = builder.Build();
    }
    public bool IsStatusEnabled()
    {
        string statusEnabled = configuration.GetSection("Failover")["StatusEnabled"];
        // Only the exact lowercase string "true" counts as enabled; a missing key gives null, and
        // "True" or "1" give false.
        if (statusEnabled is "true")
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the value both to the in-memory configuration and to the file.
    /// </summary>
    public void SetStatusEnabled(string value)
    {
        string[] fileName = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.exe.json", SearchOption.TopDirectoryOnly);
        configuration.GetSection("Failover")["StatusEnabled"] = value;
        // The file is parsed again so the rest of its content can be written back. Comments are
        // skipped on read and so are not written out, and a root that is not an object is replaced
        // by an empty object.
        var json = JsonNode.Parse(File.ReadAllText(fileName[0]), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject ?? new JsonObject();
        if (json["Failover"] is not JsonObject failoverSection)
        {
            failoverSection = new JsonObject();
            json["Failover"] = failoverSection;
        }
        failoverSection["StatusEnabled"] = value;
        File.WriteAllText(fileName[0], json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
