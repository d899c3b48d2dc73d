using ArmCross.Models;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;

namespace ArmCross.Services.ConfigurationService;

/// <summary>
/// Holds the application configuration as its own properties and persists it as JSON through an
/// IFileSaver. Start applies defaults, then, when a saver exists, subscribes to its save event and
/// loads the file. Loading copies only the non-null values read from the file over the defaults,
/// runs ValidationCheck and saves again. Each successful save raises SavedConfiguration.
/// </summary>
public class ConfigurationService:ConfigurationsModel, IService
{
    private IFileSaver fileSaver;

    [JsonIgnore]
    public bool HasReady { get; set; } = false;

    public event EventHandler<string> SavedConfiguration;

    public ConfigurationService(IFileSaver _fileSaver)
    {
        fileSaver = _fileSaver;
        Start();
    }

    public void Start()
    {
        HasReady = true;
        SetDefault();
        if (fileSaver != null)
        {
            fileSaver.SavedFile += ConfigSaveHandler;
            LoadConfig();
        }
    }

    public void Stop()
    {
        HasReady = false;
    }

    private void ConfigSaveHandler(object sender, string e)
    {
        SavedConfiguration?.Invoke(this, e);
    }

    public void SetConfig(ConfigurationsModel conf)
    {
        if (conf == null) return;
        // Properties come from the runtime type, so HasReady, which exists only on this class,
        // must be skipped: reading it from a plain ConfigurationsModel instance would throw.
        var configuration = GetType().GetProperties();
        foreach (var cp in configuration)
        {
            if (cp.Name != nameof(HasReady))
            {
                var value = cp.GetValue(conf);
                if (value != null)
                {
                    cp.SetValue(this, value);
                }
            }
        }
    }

    public void LoadConfig()
    {
        // A missing file is first written with the current values, so GetData then has content to
        // read.
        if(!File.Exists(fileSaver.FilePath))
            SaveConfig();
        string conf = fileSaver.GetData();
        JsonSerializerSettings serializerSettings = new JsonSerializerSettings()
        {
            DefaultValueHandling = DefaultValueHandling.Populate,
            NullValueHandling = NullValueHandling.Ignore
        };
        ConfigurationsModel data = JsonConvert.DeserializeObject<ConfigurationsModel>(conf, serializerSettings);
        
        SetConfig(data);
        ValidationCheck();
        // Writes the merged, validated values back, which also raises SavedConfiguration through
        // ConfigSaveHandler.
        SaveConfig();
    }

    public bool SaveConfig()
    {
        string data = JsonConvert.SerializeObject(this);
        return fileSaver.SaveData(data);
    }
}
