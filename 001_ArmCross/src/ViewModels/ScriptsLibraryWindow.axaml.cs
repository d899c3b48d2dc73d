/*
 * Backs the scripts library window: it requests the device's script library, builds a category
 * tree from the reply, and lets the user search and pick a script, fill in its parameters and bind
 * it to a relay zone, or re-bind an existing device script in edit mode. Server replies come
 * through App.ResponseService.AfterResponseHandled and are matched against stored request ids.
 * Replacing a script on an occupied relay sends a delete first, and the set request goes out only
 * once both the delete command result and the device's removal notice have arrived. Close or
 * Dispose detaches the response handler.
 */
using ArmCross.Models;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.ViewModels;
using ArmCross.Views;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Templates;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;


namespace ArmCross.ViewModels
{
    public class ScriptsLibraryViewModel : ViewModelBase, IDisposable
    {
        #region Properties
        /// <summary>
        /// Root level of the library tree. It is replaced with a new collection when a library
        /// reply arrives, and AddScriptToTree then fills it with category nodes and scripts.
        /// </summary>
        private ObservableCollection<ScriptsTreeItemModel> libraryScriptsTree;
        public ObservableCollection<ScriptsTreeItemModel> LibraryScriptsTree
        {
            get => libraryScriptsTree;
            set => this.RaiseAndSetIfChanged(ref libraryScriptsTree, value);
        }

        /// <summary>
        /// Relay choices: the zones of the section with Id 0 whose Detector equals 13, filled once
        /// in Init.
        /// </summary>
        public ObservableCollection<ZoneModel> Relays { get; set; }
        /// <summary>
        /// Scripts already on the device, passed in by the caller. BindScript checks this list for
        /// a script with Status 1 on the chosen relay.
        /// </summary>
        public ObservableCollection<DeviceScriptModel> DeviceScripts { get; set; }
        /// <summary>
        /// One entry per system time zone, keyed by its Id and carrying its BaseUtcOffset, which is
        /// the standard offset without daylight saving.
        /// </summary>
        public ObservableCollection<IdNameTypeEntryModel<TimeSpan>> TimeZones { get; set; }
        private IdNameTypeEntryModel<TimeSpan> selectedTimeZone;
        public IdNameTypeEntryModel<TimeSpan> SelectedTimeZone
        {
            get => selectedTimeZone;
            // A null value leaves TimeZoneSpan and the parameter offsets untouched but is still
            // stored. Otherwise the new offset is pushed into every time-typed parameter of the
            // selected script before the change is raised. Example: picking a zone with
            // BaseUtcOffset +02:00 sets Offset to 02:00 on each TimeUTC, HourUTC and TimeUtcGroup
            // parameter at any depth.
            set
            {
                if (value != null)
                {
                    TimeZoneSpan = value.Value;

                    if (SelectedScript != null && SelectedScript.Parameters != null)
                        SetTimeZones(SelectedScript.Parameters, value.Value);
                }
                this.RaiseAndSetIfChanged(ref selectedTimeZone, value);
            }
        }

        /// <summary>
        /// Walks the parameter tree depth first. A TimeUtcGroup parameter gets the offset itself
        /// and its children are visited as well, so the group and its time-typed children carry the
        /// same offset.
        /// </summary>
        private void SetTimeZones(ObservableCollection<ScriptParameterModel> parameters, TimeSpan timeSpan)
        {
            foreach (var p in parameters)
            {
                if (p.Group != null && p.Group.Count > 0)
                {
                    SetTimeZones(p.Group, timeSpan);
                }
                if (p.Type == ParameterTypesEnum.TimeUTC || p.Type == ParameterTypesEnum.HourUTC || p.Type == ParameterTypesEnum.TimeUtcGroup)
                {
                    p.Offset = timeSpan;
                }
            }
        }

        /// <summary>
        /// Computed only, with no backing field, so the SelectedScript setter raises its change
        /// notice by hand. True when any parameter at any depth matches one of the three time types
        /// in the flag mask.
        /// </summary>
        public bool ShowTimeZones
        {
            get => SelectedScript?.Parameters != null && HaveParameterType(SelectedScript.Parameters, ParameterTypesEnum.TimeUtcGroup | ParameterTypesEnum.TimeUTC | ParameterTypesEnum.HourUTC);
        }

        /// <summary>
        /// Collects the leaf parameters (those without a non-empty Group) into allEndParams in tree
        /// order. It appends to the existing list, so the caller creates a fresh list first when it
        /// wants the leaves of one script only.
        /// </summary>
        private void GetAllEndParams(ObservableCollection<ScriptParameterModel> parameters)
        {
            if (allEndParams == null)
                allEndParams = new ObservableCollection<ScriptParameterModel>();
            foreach (var p in parameters)
            {
                if (p.Group != null && p.Group.Count > 0)
                    GetAllEndParams(p.Group);
                else
                    allEndParams.Add(p);
            }
        }

        /// <summary>
        /// Depth-first test that stops at the first hit. t.HasFlag(p.Type) is true when every bit
        /// of the parameter's type is set in the mask t, so a combined mask matches any of its
        /// members. A parent is checked before its children.
        /// </summary>
        private bool HaveParameterType(ObservableCollection<ScriptParameterModel> parameters, ParameterTypesEnum t)
        {
            foreach (var p in parameters)
            {
                if (t.HasFlag(p.Type))
                    return true;
                if (p.Group != null && p.Group.Count > 0)
                {
                    if (HaveParameterType(p.Group, t))
                        return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Leaf parameters of the currently selected script, rebuilt by the SelectedScript setter.
        /// </summary>
        private ObservableCollection<ScriptParameterModel> allEndParams;

        private TimeSpan timeZoneSpan;

        /// <summary>
        /// Offset of the selected time zone, exposed for binding; the SelectedTimeZone setter keeps
        /// it in step.
        /// </summary>
        public TimeSpan TimeZoneSpan
        {
            get
            {
                return timeZoneSpan;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref timeZoneSpan, value);
            }
        }

        private ZoneModel selectedRelay;
        public ZoneModel SelectedRelay
        {
            get => selectedRelay;
            set => this.RaiseAndSetIfChanged(ref selectedRelay, value);
        }

        private ScriptsTreeItemModel selectedTreeItem;
        public ScriptsTreeItemModel SelectedTreeItem
        {
            get => selectedTreeItem;
            // Choosing a category node keeps the previous script selected; only a
            // LibraryScriptModel replaces SelectedScript. SelectedScript is assigned before this
            // property raises, so its parameter setup is finished by the time the tree selection
            // is announced.
            set
            {
                if (value is LibraryScriptModel)
                    SelectedScript = value as LibraryScriptModel;
                this.RaiseAndSetIfChanged(ref selectedTreeItem, value);
            }
        }

        private LibraryScriptModel selectedScript;
        public LibraryScriptModel SelectedScript
        {
            get => selectedScript;
            // Raises first, then prepares the parameters, but only when the view is a
            // ScriptsLibraryWindow, because SetParametersTemplate looks up DataTemplates in that
            // window's resources. Every leaf parameter is reset to its default and given the
            // device, then the selected time zone offset is applied. In edit mode the stored
            // values are written afterwards by FillParametersToEdit, so they overwrite these
            // defaults.
            set
            {
                this.RaiseAndSetIfChanged(ref selectedScript, value);
                if (UserControl != null)
                {
                    if (UserControl is ArmCross.Views.ScriptsLibraryWindow)
                    {
                        if (value.Parameters != null && value.Parameters.Count > 0)
                        {
                            SetParametersTemplate(value.Parameters);
                            allEndParams = new ObservableCollection<ScriptParameterModel>();
                            GetAllEndParams(value.Parameters);
                            foreach (var p in allEndParams)
                            {
                                p.SetDefault();
                                p.Device = Device;
                            }
                            SetTimeZones(SelectedScript.Parameters, SelectedTimeZone.Value);
                        }
                    }
                }
                // ShowTimeZones depends on the new script's parameters, so its binding is
                // refreshed after every assignment, including when no parameter setup ran.
                this.RaisePropertyChanged(nameof(ShowTimeZones));
            }
        }

        private string searchString;
        public string SearchString
        {
            get => searchString;
            // A changed search text clears finded, so the next Search call rebuilds the match list
            // instead of stepping through the old one.
            set
            {
                this.RaiseAndSetIfChanged(ref searchString, value);
                finded = false;
            }
        }

        private string uidVisibleSwitchTitle;
        public string UidVisibleSwitchTitle
        {
            get => uidVisibleSwitchTitle;
            set
            {
                this.RaiseAndSetIfChanged(ref uidVisibleSwitchTitle, value);
                // Changing this caption also clears finded, so toggling UID visibility makes the
                // next Search rebuild its match list.
                finded = false;
            }
        }

        /// <summary>
        /// Target device. It supplies Id, ConfigVersion, Sections and NotArmed for requests, the
        /// relay list and the selectors, and it is copied into each leaf parameter when a script is
        /// selected.
        /// </summary>
        public DeviceModel Device { get; set; }

        /// <summary>
        /// Device script being edited, or null when binding a new one. When it is set, the response
        /// handlers and BindScript follow the edit path.
        /// </summary>
        public DeviceScriptModel ScriptToEdit { get; set; }

        private bool showTreeStatus;
        public bool ShowTreeStatus
        {
            get => showTreeStatus;
            set => this.RaiseAndSetIfChanged(ref showTreeStatus, value);
        }

        /// <summary>
        /// Set only by the edit constructor, before Init runs.
        /// </summary>
        public bool IsEdit { get; set; }

        private bool isUidVisible;
        public bool IsUidVisible
        {
            get => isUidVisible;
            // Keeps the switch caption opposite to the current state: while UIDs are shown the
            // caption offers to hide them, and the other way round.
            set
            {
                this.RaiseAndSetIfChanged(ref isUidVisible, value);
                if (value)
                    UidVisibleSwitchTitle = App.StringResourcesService["hideUid"];
                else
                    UidVisibleSwitchTitle = App.StringResourcesService["showUid"];
            }
        }

        private string treeStatus;

        public string TreeStatus { get => treeStatus; set => this.RaiseAndSetIfChanged(ref treeStatus, value); }
        #endregion

        #region Initialization

        /// <summary>
        /// Opens the window for binding a new script; ScriptToEdit stays null.
        /// </summary>
        public ScriptsLibraryViewModel(DeviceModel device, ObservableCollection<DeviceScriptModel> deviceScripts)
        {
            Init(device, deviceScripts);
        }

        /// <summary>
        /// Edit constructor. ScriptToEdit is assigned after Init has already sent the library
        /// request; the library reply handler reads it later to preselect the relay and the script.
        /// </summary>
        public ScriptsLibraryViewModel(DeviceModel device, ObservableCollection<DeviceScriptModel> deviceScripts, DeviceScriptModel scriptToEdit)
        {
            IsEdit = true;
            Init(device, deviceScripts);
            ScriptToEdit = scriptToEdit;
        }

        private void Init(DeviceModel device, ObservableCollection<DeviceScriptModel> deviceScripts)
        {
            // The time zone list is built first so SelectedTimeZone can be chosen before any
            // script is selected.
            TimeZones = new ObservableCollection<IdNameTypeEntryModel<TimeSpan>>();
            foreach (var t in TimeZoneInfo.GetSystemTimeZones())
            {
                TimeZones.Add(new IdNameTypeEntryModel<TimeSpan>() { Id = t.Id, Name = t.DisplayName, Value = t.BaseUtcOffset });
            }
            var localZone = TimeZoneInfo.Local;

            // Matching by Id picks the local zone itself. When that fails, the first zone with the
            // same standard offset is used. If neither matches, SelectedTimeZone stays null.
            SelectedTimeZone = TimeZones.FirstOrDefault(tz => tz.Id == localZone.Id) ?? TimeZones.FirstOrDefault(tz => tz.Value == localZone.BaseUtcOffset);
            
            this.Device = device;
            // The handler is attached before the library request goes out, so a quick reply is not
            // missed.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            // The returned command id is kept so the LIBRARY_SCRIPTS branch ignores replies to
            // other requests.
            libraryResponseCommandId = App.RequestService.GetScriptsLibrary(device.ConfigVersion);
            ShowTreeStatus = true;
            TreeStatus = App.StringResourcesService["listLoading"];
            Relays = new ObservableCollection<ZoneModel>();
            // With no sections the relay list stays empty, so SelectedRelay cannot be set from it.
            if (device.Sections != null && device.Sections.Count > 0)
            {
                var s = device.Sections.FirstOrDefault(s => s.Id == 0);
                if (s.Zones != null && s.Zones.Count > 0)
                    Relays.AddRange(s.Zones.Where(z => z.Detector == 13 ));
            }
            this.DeviceScripts = deviceScripts;
            // Replace-flow flags start cleared. BindScript and the delete replies below set them.
            delCommandIsSended = false;
            delResRecieved = false;
            delIpcRecieved = false;
            // This assignment also runs the setter's caption code, so UidVisibleSwitchTitle starts
            // with the "show" caption.
            IsUidVisible = false;
            change = false;
        }

        public void SwitchUidVisible()
        {
            IsUidVisible = !IsUidVisible;
        }


        /// <summary>
        /// Clipboard access from the TextCopy library, used by CopyText.
        /// </summary>
        TextCopy.Clipboard clipboard = new TextCopy.Clipboard();

        public void CopyText(string text)
        {
            clipboard.SetText(text);
        }
        #endregion

        #region Server responses handler

        /// <summary>
        /// Request ids returned by App.RequestService. Each is compared with response.Id to pick
        /// out replies to this window's own requests.
        /// </summary>
        public uint libraryResponseCommandId;
        private uint delCommandId;
        private uint setCommandId;

        /// <summary>
        /// Ids handed back in successful SCRIPT_SET and SCRIPT_DEL replies, used to fetch the final
        /// command result through App.CommandService.
        /// </summary>
        private int setCommandResultId;
        private int delCommandResultId;

        private TreeView scriptsTreeView;

        /// <summary>
        /// Validated parameter values for the pending set request. FillParametersToSend builds them
        /// in BindScript, and they are reused when the set is sent later from the delete flow.
        /// </summary>
        ObservableCollection<ScriptParameterValueModel> parametersToSend;

        /// <summary>
        /// Replace handshake: delCommandIsSended marks that a delete was sent, and change marks
        /// that a new binding replaces an existing one. delResRecieved marks a successful delete
        /// result and delIpcRecieved marks the removal notice; whichever of these two arrives
        /// second sends the set request.
        /// </summary>
        private bool delCommandIsSended;
        private bool change;
        private bool delIpcRecieved;
        private bool delResRecieved;

        /// <summary>
        /// Assigned from the command result callback. Codes 1 and 6 count as success: a message for
        /// a new or an edited binding is shown, then the window closes. Any other code shows the
        /// status text that App.ClassesService gives for it, and the window stays open.
        /// </summary>
        public int CommandSetRes
        {
            get
            {
                return commandSetRes;
            }
            set
            {
                commandSetRes = value;
                if (value == 1 || value == 6)
                {
                    App.ShellService.AddAction(async () =>
                    {
                        if (ScriptToEdit == null)
                            await MB.Show(App.StringResourcesService["scriptBinded"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as ArmCross.Views.ScriptsLibraryWindow);
                        else
                        {
                            await MB.Show(App.StringResourcesService["scriptEdited"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as ArmCross.Views.ScriptsLibraryWindow);
                        }
                        Close();
                    }
                        );
                }
                else
                {
                    App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["scriptNotBinded"] + " " + App.ClassesService.DictionaryValue("status", value), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as ArmCross.Views.ScriptsLibraryWindow));
                }
            }
        }

        public int CommandDelRes
        {
            get
            {
                return commandDelRes;
            }
            set
            {
                commandDelRes = value;

                // On success, the set request goes out here only if the removal notice has already
                // arrived; otherwise delResRecieved lets the DEVICE_SCRIPT_RMV branch send it. Any
                // other code leaves both flags as they are, so no set request follows.
                if (value == 1 || value == 6)
                {
                    if (delIpcRecieved)
                    {
                        string scriptDataStr = null;
                        if (SelectedScript.ScriptData != null)
                        {
                            // CheckSwitchData may clear or rewrite
                            // SelectedScript.ScriptData.Switch, so it runs before the data is
                            // serialized to indented JSON.
                            CheckSwitchData();
                            scriptDataStr = Newtonsoft.Json.JsonConvert.SerializeObject(SelectedScript.ScriptData, Newtonsoft.Json.Formatting.Indented);
                        }

                        setCommandId = App.RequestService.SetDeviceScript(Device.Id, SelectedRelay.Id, SelectedScript.Source, SelectedScript.Name, parametersToSend, SelectedScript.Uid, scriptDataStr);
                    }
                    delResRecieved = true;
                }
            }
        }

        /// <summary>
        /// Counts leaf parameters, descending into any non-null Group. Example: parameters A and
        /// group G holding B and C give 3, and a group with an empty list adds 0. The result is
        /// compared with the flat parameter list of the edited script.
        /// </summary>
        private int ParamCount(ObservableCollection<ScriptParameterModel> parameters)
        {
            int count = 0;
            foreach (var param in parameters)
            {
                if (param.Group != null)
                    count += ParamCount(param.Group);
                else
                    count++;
            }
            return count;
        }



        /// <summary>
        /// Dispatches on response.Query. Each branch wraps its work in try/catch and logs
        /// exceptions through App.LogService, so an exception from parsing a packet does not leave
        /// the event handler.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case "LIBRARY_SCRIPTS":
                    {
                        try
                        {
                            // Replies to other library requests are ignored.
                            if (response.Id == libraryResponseCommandId)
                            {
                                if (response.Result > 0)
                                {
                                    var scripts = LibraryScriptResponseModel.ParseModels(packet);
                                    // A new collection replaces the old tree before the queued
                                    // action adds the scripts to it.
                                    LibraryScriptsTree = new ObservableCollection<ScriptsTreeItemModel>();
                                    App.ShellService.AddAction(() =>
                                    {
                                        foreach (var r in scripts)
                                            AddScriptToTree(r.ScriptData);
                                        if (scripts.Count == 0)
                                        {
                                            TreeStatus = App.StringResourcesService["listEmpy"];
                                            ShowTreeStatus = true;
                                        }
                                        else
                                        {
                                            ShowTreeStatus = false;
                                            // Edit mode: preselect the relay that held the script,
                                            // then locate the script in the tree by searching for
                                            // its Uid.
                                            if (ScriptToEdit != null)
                                            {
                                                if (Relays != null && Relays.Count > 0)
                                                    SelectedRelay = Relays.FirstOrDefault(r => r.Id == ScriptToEdit.ZoneId);

                                                // Assigning SearchString clears finded, so Search
                                                // builds a fresh match list and selects its first
                                                // hit, which runs the SelectedScript setup.
                                                SearchString = ScriptToEdit.Uid;
                                                Search();

                                                // Only the first 32 characters of the library Uid
                                                // are compared with the stored Uid, so the library
                                                // script counts as the edited one when that prefix
                                                // is equal.
                                                if (SelectedScript != null && SelectedScript.Uid.Substring(0, 32) == ScriptToEdit.Uid)
                                                {
                                                    bool paramFails = false;
                                                    // Parameters are restored when either side has any.
                                                    // A different leaf count marks the script as
                                                    // different without copying values; otherwise values
                                                    // are copied by name.
                                                    if ((ScriptToEdit.Parameters != null && ScriptToEdit.Parameters?.Count != 0) || (SelectedScript.Parameters != null && (!(SelectedScript.Parameters?.Count == 0))))
                                                    {
                                                        int p = SelectedScript.Parameters != null ? ParamCount(SelectedScript.Parameters) : 0;
                                                        if (p != ScriptToEdit.Parameters?.Count)
                                                            paramFails = true;
                                                        else
                                                            paramFails = FillParametersToEdit(SelectedScript.Parameters);

                                                        // Switch choices are restored by position, and only
                                                        // when both sides have rows. The item at the same
                                                        // row and item index in the stored data supplies the
                                                        // chosen text, and that text's index in the content
                                                        // list becomes the selection, or -1 when the text is
                                                        // absent.
                                                        if (ScriptToEdit.ScriptData != null && ScriptToEdit.ScriptData?.Switch?.Rows?.Count > 0 && SelectedScript.ScriptData != null && SelectedScript.ScriptData?.Switch?.Rows?.Count > 0)
                                                        {
                                                            foreach (var r in SelectedScript.ScriptData.Switch.Rows)
                                                            {
                                                                foreach (var i in r.Items)
                                                                {
                                                                    if (i.ContentList != null && i.ContentList.Count > 1)
                                                                    {
                                                                        int rowindex = SelectedScript.ScriptData.Switch.Rows.IndexOf(r);
                                                                        int itemIndex = r.Items.IndexOf(i);
                                                                        var content = ScriptToEdit.ScriptData.Switch.Rows[rowindex].Items[itemIndex].ContentStr;
                                                                        i.SelectedContentIndex = i.ContentList.IndexOf(content);
                                                                    }
                                                                }
                                                            }
                                                        }

                                                    }
                                                    // The warning is not awaited, and the form keeps
                                                    // whatever values were filled in.
                                                    if (paramFails)
                                                        MB.Show(App.StringResourcesService["scriptIsDifferent"], App.StringResourcesService["warning"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as ArmCross.Views.ScriptsLibraryWindow);
                                                }
                                            }
                                        }
                                    }
                                    );
                                }
                                else
                                {
                                    // A non-positive result means the library was not delivered;
                                    // ErrorHandler supplies the error text.
                                    MB.Show(App.StringResourcesService["scriptsNotReceived"] + " " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as ArmCross.Views.ScriptsLibraryWindow);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.LogService.Print(ex);
                        }
                        break;
                    }
                case "SCRIPT_SET":
                    {
                        try
                        {
                            // A positive result is a command result id to poll, and the polled
                            // result is assigned to CommandSetRes.
                            if (response.Id == setCommandId)
                            {
                                if (response.Result > 0)
                                {
                                    setCommandResultId = response.Result;
                                    App.CommandService.GetCommandResult(setCommandResultId, t => { CommandSetRes = t.Result; });
                                }
                                else
                                {
                                    App.ShellService.AddAction(async () =>
                                    {
                                        await MB.Show($"{App.StringResourcesService["scriptBindRequestError"]}. {App.StringResourcesService["scriptBindRequestError"]}: {ErrorHandler.GetErrorMessage(response.Result)}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as ArmCross.Views.ScriptsLibraryWindow);
                                    }
                                    );
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.LogService.Print(ex);
                        }
                        break;
                    }
                case "SCRIPT_DEL":
                    {
                        try
                        {
                            if (response.Id == delCommandId)
                            {
                                // The delete follows the same two stages: the polled result is
                                // assigned to CommandDelRes.
                                if (response.Result > 0)
                                {
                                    delCommandResultId = response.Result;
                                    App.CommandService.GetCommandResult(delCommandResultId, t => { CommandDelRes = t.Result; });
                                }
                                else
                                {
                                    App.ShellService.AddAction(async () =>
                                    {
                                        await MB.Show($"{App.StringResourcesService["deleteScriptRequestNotSended"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as ArmCross.Views.ScriptsLibraryWindow);
                                    }
                                    );
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.LogService.Print(ex);
                        }
                        break;
                    }


                // This branch handles a removal notice about any device script. It is not tied to
                // a request id, so it is matched by device and zone, and in edit mode also by
                // script id.
                case "DEVICE_SCRIPT_RMV":
                    {
                        try
                        {
                            var scriptNew = DeviceScriptRmvModel.ParseModel(packet);

                            if (ScriptToEdit != null)
                            {
                                if (Device.Id == scriptNew.DeviceId && scriptNew.ScriptId == ScriptToEdit.Id && SelectedRelay != null && scriptNew.ZoneId == SelectedRelay.Id)
                                {
                                    // In edit mode, a matching removal when this window sent no
                                    // delete means the script was removed elsewhere, and the user
                                    // is told it can no longer be edited.
                                    if (delCommandIsSended)
                                    {
                                        if (delResRecieved)
                                        {
                                            string scriptDataStr = null;
                                            if (SelectedScript.ScriptData != null)
                                            {
                                                CheckSwitchData();
                                                scriptDataStr = Newtonsoft.Json.JsonConvert.SerializeObject(SelectedScript.ScriptData, Newtonsoft.Json.Formatting.Indented);
                                            }

                                            setCommandId = App.RequestService.SetDeviceScript(Device.Id, SelectedRelay.Id, SelectedScript.Source, SelectedScript.Name, parametersToSend, SelectedScript.Uid, scriptDataStr);
                                        }
                                        delIpcRecieved = true;
                                    }
                                    else
                                    {
                                        App.ShellService.AddAction(async () =>
                                        {
                                            await MB.Show(App.StringResourcesService["scriptRemovedCantEdit"], App.StringResourcesService["info"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as ArmCross.Views.ScriptsLibraryWindow);

                                        }
                                    );
                                    }
                                }
                            }
                            else if (change)
                            {
                                // When a new binding replaces a relay's script, only the device
                                // and the zone are matched, since the id of the removed script is
                                // not kept.
                                if (Device.Id == scriptNew.DeviceId && SelectedRelay != null && scriptNew.ZoneId == SelectedRelay.Id)
                                {
                                    if (delResRecieved)
                                    {
                                        string scriptDataStr = null;
                                        if (SelectedScript.ScriptData != null)
                                        {
                                            CheckSwitchData();
                                            scriptDataStr = Newtonsoft.Json.JsonConvert.SerializeObject(SelectedScript.ScriptData, Newtonsoft.Json.Formatting.Indented);
                                        }

                                        setCommandId = App.RequestService.SetDeviceScript(Device.Id, SelectedRelay.Id, SelectedScript.Source, SelectedScript.Name, parametersToSend, SelectedScript.Uid, scriptDataStr);
                                    }
                                    delIpcRecieved = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.LogService.Print(ex);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Copies stored values into the library script's leaf parameters by Name. It returns true
        /// as soon as a leaf name is missing from ScriptToEdit.Parameters, which stops the whole
        /// walk; leaves filled before that keep their values. XFloat values are stored scaled by
        /// 100, so "125" becomes 1.25 here, the inverse of CheckParameter.
        /// </summary>
        private bool FillParametersToEdit(ObservableCollection<ScriptParameterModel> parameters)
        {
            bool paramFails = false;
            foreach (var parameter in parameters)
            {
                if (parameter.Group != null)
                {
                    if (FillParametersToEdit(parameter.Group))
                        return true;
                }
                else
                {
                    if (ScriptToEdit.Parameters.FirstOrDefault(p => p.Name == parameter.Name) == null)
                    {
                        paramFails = true;
                        return paramFails;
                    }

                    string val = ScriptToEdit.Parameters?.FirstOrDefault(p => p.Name == parameter.Name)?.Value;

                    if (parameter.Type == ParameterTypesEnum.XFloat)
                    {
                        // Parsing uses the current culture; text that does not parse yields 0, so
                        // the value becomes "0".
                        float.TryParse(val, out float v);
                        v = v / 100;
                        val = v.ToString();
                    }

                    parameter.Value = val;
                }
            }
            return paramFails;
        }
        #endregion

        #region Search script
        /// <summary>
        /// The first call after the search text changes collects all matches and starts at index 0;
        /// later calls step through them in a ring. An empty result shows the no-matches message.
        /// </summary>
        public void Search()
        {
            if (!finded)
            {
                findedItems = new List<ScriptsTreeItemModel>();
                SearchItems(LibraryScriptsTree);
                finded = true;
                ind = 0;
            }
            if (findedItems.Count != 0)
                ShowNext();
            else
                MB.Show(App.StringResourcesService["noMatches"], App.StringResourcesService["info"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as ArmCross.Views.ScriptsLibraryWindow);
        }

        /// <summary>
        /// Case-insensitive substring test on the Uid or Name of every script at any depth. A null
        /// search text becomes empty and so matches every script.
        /// </summary>
        private void SearchItems(ObservableCollection<ScriptsTreeItemModel> branch)
        {
            foreach (var item in branch)
            {
                if (item is LibraryScriptModel && ((item as LibraryScriptModel).Uid.ToLower().Contains(SearchString?.ToLower() ?? "") || (item as LibraryScriptModel).Name.ToLower().Contains(SearchString?.ToLower() ?? "")))
                {
                    ScriptsTreeItemModel due = item;
                    findedItems.Add(due);
                }

                if (item is ScriptCategoryModel && (item as ScriptCategoryModel).SubItems?.Count != 0)
                    SearchItems((item as ScriptCategoryModel).SubItems);
            }
        }

        /// <summary>
        /// Search state: finded tells whether findedItems is current, and ind is the next match to
        /// show.
        /// </summary>
        bool finded = false;
        List<ScriptsTreeItemModel> findedItems;
        int ind = 0;

        /// <summary>
        /// Example with three matches: successive calls select matches 0, 1, 2, then 0 again.
        /// SelectedInCategory expands every category on the path to the selected item.
        /// </summary>
        private void ShowNext()
        {
            SelectedTreeItem = findedItems[ind];
            SelectedInCategory(LibraryScriptsTree);
            ind++;
            if (ind == findedItems.Count)
                ind = 0;
        }

        /// <summary>
        /// Depth-first search for SelectedTreeItem. On the way back, each category containing it is
        /// expanded, so the tree opens down to the hit. Categories with no sub-items are compared
        /// like scripts.
        /// </summary>
        private bool SelectedInCategory(ObservableCollection<ScriptsTreeItemModel> category)
        {
            foreach (var item in category)
            {
                if (item is ScriptCategoryModel && item.SubItems != null && item.SubItems.Count > 0)
                {
                    if (SelectedInCategory((item as ScriptCategoryModel).SubItems))
                    {
                        (item as ScriptCategoryModel).IsExpanded = true;
                        return true;
                    }
                }
                else
                {
                    if (item == SelectedTreeItem)
                        return true;
                }
            }
            return false;
        }
        #endregion

        #region Util methods

        /// <summary>
        /// Category is a slash-separated path. Example: "Light/Outdoor" finds or creates a "Light"
        /// node at the root and an "Outdoor" node inside it, then appends the script there.
        /// Existing nodes are reused by Path, so scripts with the same category share nodes. Empty
        /// segments are dropped, so an empty category puts the script at the root.
        /// </summary>
        private void AddScriptToTree(LibraryScriptModel libraryScript)
        {
            var path = libraryScript.Category.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            var branch = LibraryScriptsTree;

            ScriptCategoryModel category = null;
            foreach (var name in path)
            {
                category = branch.FirstOrDefault(f => f is ScriptCategoryModel && (f as ScriptCategoryModel).Path == name) as ScriptCategoryModel;
                if (category == null)
                {
                    category = new ScriptCategoryModel() { Path = name, SubItems = new ObservableCollection<ScriptsTreeItemModel>() };
                    branch.Add(category);
                }
                branch = category.SubItems;
            }
            // Path holds the text a node shows, so a script node uses the script's Name.
            libraryScript.Icon = "icon_script16.png";
            libraryScript.Path = libraryScript.Name;
            branch.Add(libraryScript);
        }

        /// <summary>
        /// Turns an edited parameter into the value sent to the device, or returns null after
        /// showing an error. XFloat example: "1,25" is rewritten to "1.25" in parameter.Value,
        /// parsed with the invariant culture, scaled to 125 and truncated, giving "125". An empty
        /// XFloat becomes "10"; an empty Bool takes Default or "0"; empty zone, section and bitmask
        /// types become "0".
        /// </summary>
        private ScriptParameterValueModel CheckParameter(ScriptParameterModel parameter, string name)
        {
            string val = "";
            if (!string.IsNullOrWhiteSpace(parameter.Value))
            {
                val = parameter.Value;
            }

            switch (parameter.Type)
            {
                case ParameterTypesEnum.XFloat:
                    {
                        if (string.IsNullOrWhiteSpace(parameter.Value))
                        {
                            val = "10";
                        }

                        else
                        {
                            parameter.Value = parameter.Value.Replace(",", ".");
                            // If parsing fails, val keeps the text as first read from
                            // parameter.Value, comma included, and the Format check below decides.
                            if (float.TryParse(parameter.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                            {
                                value = value * 100;
                                val = System.Math.Truncate(value).ToString();
                            }
                        }
                        break;
                    }
                case ParameterTypesEnum.Bool:
                    {
                        if (string.IsNullOrWhiteSpace(parameter.Value))
                        {
                            if (parameter.Default != null)
                                val = parameter.Default;
                            else
                                val = "0";
                        }
                        break;
                    }
                case ParameterTypesEnum.Zone:
                case ParameterTypesEnum.Zones:
                case ParameterTypesEnum.BitMask:
                case ParameterTypesEnum.Section:
                case ParameterTypesEnum.Sections:
                    {
                        if (string.IsNullOrWhiteSpace(parameter.Value))
                            val = "0";
                        break;
                    }
            }
            App.LogService.Print(name + ": " + val, canPrint: true);
            App.LogService.Print("Parameter set " + name + ": " + val, canPrint: true);
            // After the type rules, an empty value falls back to Default. The value is rejected
            // when it is still empty, or when a Format is given and the value does not match it as
            // a regular expression. The message names the parameter by its description path.
            if (string.IsNullOrWhiteSpace(val) && !string.IsNullOrWhiteSpace(parameter.Default))
            {
                val = parameter.Default;
            }
            if (string.IsNullOrWhiteSpace(val) || !string.IsNullOrWhiteSpace(val) && !String.IsNullOrWhiteSpace(parameter.Format) && !Regex.IsMatch(val, parameter.Format))
            {
                MB.Show(string.Format(App.StringResourcesService["incorrectParam"], name), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as ArmCross.Views.ScriptsLibraryWindow);
                return null;
            }
            else
            {
                return new ScriptParameterValueModel() { Name = parameter.Name, Value = val };
            }
        }

        /// <summary>
        /// Description path of the group being walked, used to build nameForMsg, such as "Group -
        /// Item", for error messages.
        /// </summary>
        private string pathForMsg = "";
        private string nameForMsg = "";

        private int commandSetRes;

        private int commandDelRes;

        /// <summary>
        /// Validates every leaf in order and appends each result to parametersToSend, stopping with
        /// false at the first failure. A Sections parameter with no value fails before anything
        /// else, even when it is a group. pathForMsg is cleared whenever a level finishes its loop.
        /// </summary>
        private bool FillParametersToSend(ObservableCollection<ScriptParameterModel> scriptParams)
        {
            foreach (var scriptParam in scriptParams)
            {
                if (scriptParam.Type == ParameterTypesEnum.Sections && string.IsNullOrWhiteSpace(scriptParam.Value))
                {
                    MB.Show(App.StringResourcesService["chooseSection"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
                    return false;
                }

                if (scriptParam.Group == null)
                {
                    if (pathForMsg == "")
                        nameForMsg = scriptParam.Description;
                    else
                        nameForMsg = pathForMsg + " - " + scriptParam.Description;

                    var par = CheckParameter(scriptParam, nameForMsg);
                    nameForMsg = "";

                    if (par == null)
                        return false;

                    parametersToSend.Add(par);
                }
                else
                {
                    if (pathForMsg == "")
                        pathForMsg = scriptParam.Description;
                    else
                        pathForMsg = pathForMsg + " - " + scriptParam.Description;
                    if (!FillParametersToSend(scriptParam.Group))
                        return false;
                }
            }
            pathForMsg = "";
            return true;
        }
        /// <summary>
        /// async void, so callers cannot await it. The device must be disarmed, and with no
        /// selected script nothing happens. Parameters are validated before any request, so invalid
        /// input sends nothing. If the relay already has a script, a new binding asks before
        /// deleting it while an edit deletes it without asking, and the set request then follows
        /// from the delete flow. Otherwise the set request is sent at once.
        /// </summary>
        public async void BindScript()
        {
            if (Device.NotArmed)
            {
                parametersToSend = new ObservableCollection<ScriptParameterValueModel>();

                if (SelectedScript != null)
                {
                    if (SelectedRelay != null)
                    {
                        if (SelectedScript.Parameters != null && SelectedScript.Parameters.Count > 0)
                        {
                            pathForMsg = "";

                            nameForMsg = "";
                            if (!FillParametersToSend(SelectedScript.Parameters))
                                return;
                        }

                        // A device script on the selected relay with Status 1 sends the binding
                        // down the delete-first path.
                        if (DeviceScripts.Any(ds => ds.ZoneId == SelectedRelay.Id && ds.Status == 1))
                        {
                            if (ScriptToEdit == null)
                            {
                                var res = await MB.Show(App.StringResourcesService["relayAlreadyHaveScript"], App.StringResourcesService["confirmation"], MessageBoxButton.YesNo, MessageBoxImage.Question, UserControl as ArmCross.Views.ScriptsLibraryWindow);
                                if (res == MessageBoxResult.Yes)
                                {
                                    delCommandId = App.RequestService.DelDeviceScript(Device.Id, SelectedRelay.Id);
                                    // change is set only for a new binding, so the removal branch
                                    // knows to continue with the set request even though
                                    // ScriptToEdit is null.
                                    change = true;
                                    delCommandIsSended = true;
                                }
                                else
                                    return;
                            }
                            else
                            {
                                delCommandId = App.RequestService.DelDeviceScript(Device.Id, SelectedRelay.Id);
                                delCommandIsSended = true;
                            }
                        }
                        else
                        {
                            string scriptDataStr = null;
                            if (SelectedScript.ScriptData != null)
                            {
                                CheckSwitchData();
                                scriptDataStr = Newtonsoft.Json.JsonConvert.SerializeObject(SelectedScript.ScriptData, Newtonsoft.Json.Formatting.Indented);
                            }

                            setCommandId = App.RequestService.SetDeviceScript(Device.Id, SelectedRelay.Id, SelectedScript.Source, SelectedScript.Name, parametersToSend, SelectedScript.Uid, scriptDataStr);
                        }
                    }
                    else
                    {
                        MB.Show(App.StringResourcesService["relayNotSelected"], App.StringResourcesService["warning"], MessageBoxButton.OK, MessageBoxImage.Exclamation, UserControl as ArmCross.Views.ScriptsLibraryWindow);
                    }
                }
            }
            else
            {
                MB.Show(App.StringResourcesService["disarmDeviceBeforeBindScript"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as ArmCross.Views.ScriptsLibraryWindow);
            }
        }

        /// <summary>
        /// Requires SelectedScript.ScriptData to be non-null; each caller checks this. When
        /// SendSwitchData is off, the switch section is set to null; otherwise every item with more
        /// than one choice gets its Content from GetContentToSend. Both change SelectedScript in
        /// place.
        /// </summary>
        public void CheckSwitchData()
        {
            if (SelectedScript.ScriptData.Switch != null)
            {
                if (!SelectedScript.SendSwitchData)
                {
                    SelectedScript.ScriptData.Switch = null;
                }
                else
                {
                    foreach (var row in SelectedScript.ScriptData.Switch.Rows)
                    {
                        foreach (var item in row.Items)
                        {
                            if (item.ContentList != null && item.ContentList.Count > 1)
                            {
                                item.Content = item.GetContentToSend();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Assigns a DataTemplate to each parameter and prepares nested groups. A TimeUtcGroup with
        /// exactly two children becomes their Parent. Group parameters pass their DayNum to their
        /// children, and a Week parameter numbers its children by list position.
        /// </summary>
        private void SetParametersTemplate(ObservableCollection<ScriptParameterModel> parameters)
        {
            foreach (var parameter in parameters)
            {
                if (parameter.Type == ParameterTypesEnum.TimeUtcGroup)
                {
                    if (parameter.Group != null && parameter.Group.Count == 2)
                    {
                        parameter.Group[0].Parent = parameter;
                        parameter.Group[1].Parent = parameter;
                    }
                }

                if (parameter.Type == ParameterTypesEnum.Group && parameter.Group != null && parameter.Group.Count > 0)
                {
                    SetParametersTemplate(parameter.Group);

                    foreach (var g in parameter.Group)
                    {
                        g.DayNum = parameter.DayNum;
                    }

                }
                // The "group" template is used only when the type code has no template of its own
                // and there are children to show. A Group-typed parameter skips this test and
                // takes the else branch, getting the template named by its TypeCode or "default".
                if (parameter.Type != ParameterTypesEnum.Group && (UserControl as ArmCross.Views.ScriptsLibraryWindow).FindResource(parameter.TypeCode) is not DataTemplate && parameter.Group != null && parameter.Group.Count > 0)
                {
                    SetParametersTemplate(parameter.Group);
                    var groupTemplate = (UserControl as ArmCross.Views.ScriptsLibraryWindow).FindResource("group") as DataTemplate;
                    parameter.ParameterTemplate = groupTemplate;

                    foreach (var g in parameter.Group)
                    {
                        g.DayNum = parameter.DayNum;
                    }
                }
                else
                {

                    // Type codes without a matching resource fall back to the "default" template.
                    if ((UserControl as ArmCross.Views.ScriptsLibraryWindow).FindResource(parameter.TypeCode) is not DataTemplate pTemplate)
                        pTemplate = (UserControl as ArmCross.Views.ScriptsLibraryWindow).FindResource("default") as DataTemplate;

                    parameter.ParameterTemplate = pTemplate;
                    if (parameter.Group != null && parameter.Group.Count > 0)
                    {
                        // Week children get their DayNum before the recursion, so groups inside a
                        // day pass that number on. Example: seven children get 0 to 6.
                        if (parameter.Type == ParameterTypesEnum.Week)
                        {
                            foreach (var g in parameter.Group)
                            {
                                g.DayNum = parameter.Group.IndexOf(g);
                            }
                        }
                        SetParametersTemplate(parameter.Group);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a modal selector for a mask-style parameter and writes the chosen value back. Each
        /// item carries a power of two as its Value, and an existing numeric value is passed to
        /// SetMask so its bits start selected.
        /// </summary>
        public async void SelectBits(ScriptParameterModel parameter)
        {
            var bitSelector = new BitSelectorWindow();
            var bitSelectorVM = new BitSelectorViewModel(parameter.Description);
            bitSelectorVM.UserControl = bitSelector;

            DataTemplate template;

            switch (parameter.Type)
            {
                case ParameterTypesEnum.BitMask:
                    template = bitSelector.FindResource("checkBox") as DataTemplate;
                    // Max is exclusive: Min 0 and Max 8 give items 0 to 7.
                    for (int ind = parameter.Min; ind < parameter.Max; ind++)
                    {
                        bitSelectorVM.Mask.Add(new BitModel() { Index = ind.ToString(), MaskTemplate = template });
                        bitSelectorVM.IsToolbarVisible = true;
                    }
                    break;
                case ParameterTypesEnum.Section:
                case ParameterTypesEnum.Sections:
                    {
                        if (parameter.Type == ParameterTypesEnum.Section)
                        {
                            bitSelectorVM.Type = SelectorTypeEnum.Single;
                            bitSelectorVM.IsToolbarVisible = false;
                            template = bitSelector.FindResource("radioButton") as DataTemplate;
                        }
                        else
                        {
                            bitSelectorVM.Type = SelectorTypeEnum.Multiple;
                            bitSelectorVM.IsToolbarVisible = true;
                            template = bitSelector.FindResource("checkBox") as DataTemplate;
                        }

                        // An optional Extra entry "section_type" limits the list to sections whose
                        // Detector equals it. st starts at -1, but int.TryParse sets it to 0 when
                        // the text does not parse.
                        var sectionType = parameter.Extra?.FirstOrDefault(e => e.Name == "section_type");
                        int st = -1;
                        if (sectionType != null)
                        {
                            int.TryParse(sectionType.Value, out st);
                        }

                        int val = 1;
                        // Section 0 is skipped. val doubles for every other section, whether it is
                        // listed or filtered out, so a section's bit follows its position.
                        // Example: sections 1, 2 and 3 get 1, 2 and 4, and filtering out section 1
                        // still leaves section 2 with 2.
                        foreach (var sect in Device.Sections)
                        {
                            if (sect != null && sect.Id != 0)
                            {                                
                                if (sectionType != null && st != -1)
                                {
                                    if (sect.Detector == st)
                                        bitSelectorVM.Mask.Add(new BitModel() { Id = (int)sect.Id, Index = "(" + sect.Id.ToString() + ") " + sect.Name, Type = bitSelectorVM.Type, MaskTemplate = template, Value = val });
                                }                               
                                else
                                    bitSelectorVM.Mask.Add(new BitModel() { Id = (int)sect.Id, Index = "(" + sect.Id.ToString() + ") " + sect.Name, Type = bitSelectorVM.Type, MaskTemplate = template, Value = val });

                                val = val * 2;
                            }
                        }
                        break;
                    }
                case ParameterTypesEnum.Zone:
                case ParameterTypesEnum.Zones:
                    {
                        var zones = new ObservableCollection<ZoneModel>();
                        foreach (var sect in Device.Sections)
                        {
                            if (sect.Zones != null)
                            {
                                foreach (var zone in sect.Zones)
                                {
                                    zones.Add(zone);
                                }
                            }
                        }

                        if (parameter.Type == ParameterTypesEnum.Zone)
                        {
                            bitSelectorVM.Type = SelectorTypeEnum.Single;
                            bitSelectorVM.IsToolbarVisible = false;
                            template = bitSelector.FindResource("radioButton") as DataTemplate;
                        }
                        else
                        {
                            bitSelectorVM.Type = SelectorTypeEnum.Multiple;
                            bitSelectorVM.IsToolbarVisible = true;
                            template = bitSelector.FindResource("checkBox") as DataTemplate;
                        }

                        // Zone ids 1 to 32 map to bits, zone n getting 2 to the power n-1, so zone
                        // 5 has 16. Missing ids still advance the bit, so values follow the zone
                        // id and not the list position.
                        int val = 1;
                        for (int ind = 1; ind <= 32; ind++)
                        {
                            var zone = zones.FirstOrDefault(z => z.Id == ind);
                            if (zone != null)
                            {
                                bitSelectorVM.Mask.Add(new BitModel() { Id = (int)zone.Id, Index = "(" + zone.Id.ToString() + ") " + zone.Name, Type = bitSelectorVM.Type, MaskTemplate = template, Value = val });
                            }
                            val = val * 2;
                        }
                        break;
                    }

            }

            bitSelector.DataContext = bitSelectorVM;
            // A value that is not an integer leaves every item unselected.
            if (parameter.Value != null)
            {
                if (int.TryParse(parameter.Value, out int val))
                {
                    bitSelectorVM.Value = parameter.Value;
                    bitSelectorVM.SetMask(val);
                }
            }

            // The dialog is modal to the library window. When Result is false, or the view model
            // holds no value, parameter.Value is left as it was.
            await bitSelector.ShowDialog(UserControl as ArmCross.Views.ScriptsLibraryWindow);
            if (bitSelector.Result)
            {
                if (bitSelectorVM.Value != null)
                    parameter.Value = bitSelectorVM.Value;
            }
        }


        /// <summary>
        /// Must be called after UserControl is set to the window. It hooks double-tap on the
        /// "scriptsTree" TreeView, which is the only effect of this call.
        /// </summary>
        public void SetUiEvents()
        {
            if (UserControl != null)
            {
                scriptsTreeView = (UserControl as ArmCross.Views.ScriptsLibraryWindow).FindControl<TreeView>("scriptsTree");
                if (scriptsTreeView != null)
                {
                    scriptsTreeView.DoubleTapped += ScriptsTreeView_DoubleTapped;
                }
            }
        }

        /// <summary>
        /// A double-tap opens or closes the selected category; a selected script is left as it is.
        /// </summary>
        private void ScriptsTreeView_DoubleTapped(object sender, RoutedEventArgs e)
        {
            if (SelectedTreeItem is ScriptCategoryModel)
                (SelectedTreeItem as ScriptCategoryModel).IsExpanded = !(SelectedTreeItem as ScriptCategoryModel).IsExpanded;
        }

        /// <summary>
        /// Detaches from the response event before closing, so later replies no longer reach this
        /// object.
        /// </summary>
        public void Close()
        {
            Dispose();
            if (UserControl != null)
                if (UserControl is ArmCross.Views.ScriptsLibraryWindow)
                    (UserControl as ArmCross.Views.ScriptsLibraryWindow).Close();
        }
        /// <summary>
        /// Only detaches the response handler; it does not close the window.
        /// </summary>
        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
        #endregion
    }
}
