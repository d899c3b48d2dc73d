/*
 * Loads command descriptions for the shell language from a JSON asset and looks descriptions up by
 * command name. Start reads the language, subscribes to the configuration's save event and loads
 * the file. After each save the handler compares the stored language code with the current one and
 * reloads only when they differ. GetDescription falls back to the name itself whenever no usable
 * description exists.
 */
using System.IO;
using System.Linq;
using ArmCross.Services.CommandsDescriptionService.Models;
using DynamicData.Binding;
using Newtonsoft.Json;

namespace ArmCross.Services.CommandsDescriptionService;

public class CommandsDescriptionService : IService
{
    public CommandsDescriptionsModel CommandsDescriptions { get; private set; }
    public bool HasReady { get; set; } = false;

    private string lang;
    
    public CommandsDescriptionService()
    {
        Start();
    }
    ~CommandsDescriptionService()
    {
        var configurationService = App.ConfigurationService;
        configurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
    }

    public void Start()
    {
        var configurationService = App.ConfigurationService;
        lang = configurationService.Shell_LanguageCode;
        configurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
        LoadResources();
    }

    private void ConfigurationService_SavedConfiguration(object sender, string e)
    {
        var configurationService = App.ConfigurationService;
        if (lang != configurationService.Shell_LanguageCode)
        {
            lang = configurationService.Shell_LanguageCode;
            LoadResources();
        }
    }

    private void LoadResources()
    {
        // The path is relative, so it resolves against the process working directory; for example,
        // language code "en" reads Assets/Commands/en.json.
        var commandDescriptionFile = "Assets/Commands/" + App.ConfigurationService.Shell_LanguageCode + ".json";
        if (File.Exists(commandDescriptionFile))
        {
            string fileContent = File.ReadAllText(commandDescriptionFile);
            CommandsDescriptions =
                JsonConvert.DeserializeObject<CommandsDescriptionsModel>(fileContent);
            if (CommandsDescriptions == null)
                App.LogService.Print("Commands Descriptions not initialised", null, true);
        }
        else
        {
            App.LogService.Print("Commands Descriptions file does not exist", null, true);
        }
        // HasReady is set even when the file is missing or deserialises to null, so GetDescription
        // then takes its fallback path instead of logging.
        HasReady = true;
    }

    public string GetDescription(string name)
    {
        // Defaults to the name, so an unknown command, an empty list or a blank description all
        // return the name unchanged, e.g. "reset" with no entry returns "reset".
        string retVal = name;
        if (HasReady)
        {
            if (CommandsDescriptions != null && CommandsDescriptions.CommandsDescriptionList?.Count > 0)
            {
                var curCmd = CommandsDescriptions.CommandsDescriptionList.FirstOrDefault(cd => cd.Name==name);

                if (curCmd != null &&  !string.IsNullOrWhiteSpace(curCmd.Description))
                    retVal = curCmd.Description;
            }
        }
        else
        {
            App.LogService.Print("Commands Descriptions not initialised", null, true);
        }

        return retVal;
    }
    public void Stop()
    {
        CommandsDescriptions = null;
        HasReady = false;
    }
}
