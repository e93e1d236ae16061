/*
 * Reads and writes the app settings as indented JSON in appconfig.json. The folder comes from an
 * environment variable or, if that is blank, from a folder under local app data. The constructor
 * creates the folder, so Save can write without checking for it.
 */
using System.IO;
using System.Text.Json;
using PrileZo.Models;

namespace PrileZo.Data;

public sealed class LocalConfigStore
{
    public string Folder { get; }
    private readonly string _path;
    private readonly JsonSerializerOptions _options =
        new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public LocalConfigStore()
    {
        var envFolder = Environment.GetEnvironmentVariable("IXVIREN_CONFIG_FOLDER");
        Folder = string.IsNullOrWhiteSpace(envFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrileZoV3")
            : envFolder;

        Directory.CreateDirectory(Folder);
        _path = Path.Combine(Folder, "appconfig.json");
    }

    public AppConfig Load()
    {
        try
        {
            if (!File.Exists(_path)) return new AppConfig();
            var json = File.ReadAllText(_path);
            // A file holding only JSON null deserializes to null, so defaults are returned in that
            // case as well.
            return JsonSerializer.Deserialize<AppConfig>(json, _options) ?? new AppConfig();
        }
        catch
        {
            // Load never throws, but Save lets write errors reach its caller.
            return new AppConfig();
        }
    }

    public void Save(AppConfig config)
    {
        var json = JsonSerializer.Serialize(config, _options);
        File.WriteAllText(_path, json);
    }
}
