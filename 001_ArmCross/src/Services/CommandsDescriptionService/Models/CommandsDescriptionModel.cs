/*
 * JSON shape of a command description file: a "commands" array whose items carry "name" and
 * "description", mapped onto these properties by Newtonsoft.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace ArmCross.Services.CommandsDescriptionService.Models;

public class CommandDescriptionModel
{
    [JsonProperty( PropertyName="name")]
    public string Name { get; set; }
    [JsonProperty (PropertyName   ="description")]
    public string Description { get; set; }
}

public class CommandsDescriptionsModel
{
    [JsonProperty (PropertyName="commands")]
    public ObservableCollection<CommandDescriptionModel> CommandsDescriptionList { get; set; }

}
