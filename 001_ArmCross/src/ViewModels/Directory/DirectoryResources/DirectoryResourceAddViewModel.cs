/*
 * Backs a window that creates or edits one directory resource: a value in the server language, a
 * generated code name and optional values in other languages. Setup waits until the view is
 * attached. It then fills the fields and, when editing, loads the other-language rows that share
 * the type and code name. Changes to those rows are kept as pending add and remove lists. Saving
 * sends set and delete requests, records each request id and matches replies from
 * App.ResponseService against them; once nothing is outstanding it either shows the collected
 * errors or reloads resources and closes the window.
 */
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.StringHelper;
using ArmCross.Views.Directory;
using Avalonia.Controls;
using Avalonia.Threading;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels.Directory.DirectoryResources;

public class DirectoryResourceAddViewModel : ViewModelBase
{
    /// <summary>
    /// Offers every known locale except the server language, which is edited through MainLangValue
    /// instead; the list is fixed when the model is constructed.
    /// </summary>
    public List<LocaleModel> Langs { get; } = new(App.DataService.LocalesAll.Where(l => l.Id != App.ServerOptionsService.ServerLang));
    /// <summary>
    /// Rows are (id, language description, value); rows loaded for editing carry the stored
    /// resource id as the first item, rows added in this window carry the locale id.
    /// </summary>
    public ObservableCollection<Tuple<int, string, string>> OtherLangResources { get; set; } = new();

    private DirectoryResourceTypeModel selectedType;
    private DirectoryResourceModel selectedDirectory;

    /// <summary>
    /// Set by the MainLangValue setter; in edit mode the server-language value is resent only when
    /// this is true.
    /// </summary>
    private bool isEditValue = false;
    private string title = "";
    private string codeName = "";

    private string mainLangTitle = "";
    private string mainLangValue = "";
    private string serverLangDescription;

    private bool isAddAction = true;

    private LocaleModel selectedLang;
    public Tuple<int, string, string> SelectedOtherLangResource { get; set; }
    private string otherLangValue = "";

    /// <summary>
    /// Add mode only: other-language rows held back, keyed 0, 1, 2 in insertion order, until the
    /// server-language value has been accepted.
    /// </summary>
    ConcurrentDictionary<uint, Tuple<int, string, string>> waitSendPackets = new ConcurrentDictionary<uint, Tuple<int, string, string>>();
    /// <summary>
    /// Each entry is (request id, language description, value) for a request still awaiting its
    /// reply; the value goes into the error message if it fails.
    /// </summary>
    List<Tuple<int, string, string>> waitReceivePackets = new List<Tuple<int, string, string>>();
    /// <summary>
    /// Collects the error messages of one save and also serves as the lock that keeps
    /// SaveCommandHandler and the response handler from interleaving.
    /// </summary>
    List<string> erroList = new List<string>();

    /// <summary>
    /// Edit-mode pending changes; Tuple equality is structural, so Except in SaveCommandHandler
    /// cancels a row that appears in both lists with identical items.
    /// </summary>
    List<Tuple<int, string, string>> addedOtherLangResources = new List<Tuple<int, string, string>>();
    List<Tuple<int, string, string>> removedOtherLangResources = new List<Tuple<int, string, string>>();

    private Window? openedDialogAddOtherLangValue;

    /// <summary>
    /// Request id of the server-language set in add mode; 0 means no such request is outstanding.
    /// </summary>
    UInt32 waitPacketId = 0;
    /// <summary>
    /// A null dir selects add mode; setup is deferred to the UserControlChanged handler because it
    /// needs the attached view.
    /// </summary>
    public DirectoryResourceAddViewModel(DirectoryResourceTypeModel type, DirectoryResourceModel? dir = null)
    {
        selectedDirectory = dir;
        selectedType = type;
       
        this.UserControlChanged += DirectoryResourceAddViewModel_UserControlChanged;
    }

    /// <summary>
    /// Runs for every handled response while subscribed. In add mode a successful reply to
    /// waitPacketId releases the queued other-language sets, each then tracked in
    /// waitReceivePackets, and a failed one drops the queue and records an error. Other set or
    /// delete replies are matched by id, removed from the waiting list and recorded as errors when
    /// Result is zero or less; unknown ids are ignored.
    /// </summary>
    private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
    {
        lock (erroList) {
        if (response.Query.CompareTo("DIRECTORY_RES_SET") == 0)
        {
            if(response.Id == waitPacketId)//Если текущий ответ - ответ на добавление в LANG_GDB
            {
                if (response.Result > 0)
                {
                    waitPacketId = 0;
                    foreach (var packetInfo in waitSendPackets)//Отправляем сообщения, адресованные в SYS_SPEACH
                    {
                        Int32 id = (Int32)App.RequestService.DirectoryResSet(selectedType.Id, CodeName, packetInfo.Value.Item3, packetInfo.Value.Item1);
                        this.waitReceivePackets.Add(new Tuple<int, string, string>(id, packetInfo.Value.Item2, packetInfo.Value.Item3));
                    }
                    waitSendPackets.Clear();
                }
                else
                {
                    waitSendPackets.Clear();
                    waitPacketId = 0;
                    erroList.Add(string.Format(App.StringResourcesService["errorWhileCreation"], MainLangValue));
                }
            }
            else//Текущий ответ адресован в SYS_SPEACH
            {
                var waitResponse = this.waitReceivePackets.FirstOrDefault(rp => rp.Item1 == response.Id);
                if (waitResponse != null) this.waitReceivePackets.Remove(waitResponse);
                if (waitResponse != null && response.Result <= 0) erroList.Add(string.Format(App.StringResourcesService["errorWhileCreation"], waitResponse.Item3));
            }
        }
        else if (response.Query.CompareTo("LANG_RESOURCE_DEL") == 0)
        {
            var waitResponse = this.waitReceivePackets.FirstOrDefault(p => p.Item1 == response.Id);
            if (waitResponse != null) this.waitReceivePackets.Remove(waitResponse);
            if (waitResponse != null && response.Result <= 0) erroList.Add(string.Format(App.StringResourcesService["errorWhileCreation"], waitResponse.Item3));
        }


        // This check runs after any response while subscribed, whatever its query, so a save that
        // sent no requests completes on the next response that arrives.
        if (waitPacketId == 0 && waitSendPackets.Count == 0 && waitReceivePackets.Count == 0)//Если мы наконец-то дождались и передачи и получения всех сообщений или наоборот
        {
            if (erroList.Count > 0)//Возникли ошибки
            {
                string errors = "";
                foreach (string er in erroList) errors += er + " \n\r";//Строка с сообщением об ошибках

                // The error dialog, owned by this window, and the close below are handed to
                // App.ShellService.AddAction rather than run here.
                App.ShellService.AddAction(() => 
                MB.Show(
                    String.Format(App.StringResourcesService["errorWhileSaving"], errors),
                    App.StringResourcesService["error"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    UserControl as Window));
            }
            else//Изменения были успешно сохранены
            {
                App.RequestService.DirectoryResources(0, 0);//Снова запрашиваем весь SYS_SPEACH
                App.ShellService.AddAction(() =>
                (UserControl as Window)?.Close());
            }
            // Unsubscribing ends this save; SaveCommandHandler subscribes again on the next one,
            // and the pending lists are left as they are.
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
        }
    }

    /// <summary>
    /// Runs once, after the view is attached; add mode is chosen by whether an existing resource
    /// was passed, and the code name box is disabled in both modes.
    /// </summary>
    private void initVariables()
    {

        this.isAddAction = this.selectedDirectory == null;
        this.Title = this.isAddAction ? App.StringResourcesService["resourceAdding"] : App.StringResourcesService["resourceEditing"];

        this.serverLangDescription = App.DataService.LocalesAll.FirstOrDefault(l => l.Id == this.serverLangValue).Description;
        this.MainLangTitle = $"{App.StringResourcesService["valueOnServerLanguage"]} ({this.serverLangDescription})";

        this.Title += $" ({this.selectedType.Value})";

        if (!this.isAddAction)//Если происходит редактирование
        {
            // Assigning from the empty initial value does not set isEditValue, because the setter
            // needs a non-blank previous value.
            this.MainLangValue = selectedDirectory.Value;
            this.CodeName = selectedDirectory.CodeName;

            // Other-language rows are the stored resources with the same type and code name in any
            // language other than the server's.
            IEnumerable<DirectoryResourceModel> otherLangsResources = App.DataService.Directories.Where(od =>
            od.Type == selectedDirectory.Type &&
            od.CodeName.CompareTo(selectedDirectory.CodeName) == 0 && od.Lang != this.serverLangValue);

            OtherLangResources.Clear();

            foreach (DirectoryResourceModel drm in otherLangsResources) OtherLangResources.Add(new Tuple<int, string, string>(drm.Id, getLangString(drm.Lang), drm.Value));
        }
        var codeNameInput = (this.UserControl as DirectoryResourceAddWindow)?.FindControl<TextBox>("input_codeName");
        if (codeNameInput != null) codeNameInput.IsEnabled = false;
    }

    /// <summary>
    /// Falls back to the unknownLanguage string when no locale has this id.
    /// </summary>
    private string getLangString(int lang)
    {
        return App.DataService.LocalesAll.FirstOrDefault(l => l.Id == lang)?.Description ?? App.StringResourcesService["unknownLanguage"];
    }

    /// <summary>
    /// Calls initVariables on the first change that leaves a UserControl set, then unsubscribes so
    /// later changes do not reset the fields.
    /// </summary>
    private void DirectoryResourceAddViewModel_UserControlChanged(object? sender, EventArgs e)
    {
        if ((sender as DirectoryResourceAddViewModel)?.UserControl != null)
        {
            initVariables();
            this.UserControlChanged -= DirectoryResourceAddViewModel_UserControlChanged;
        }
    }

    public string Title { get => title; set => this.RaiseAndSetIfChanged(ref title, value); }

    public string CodeName { get => codeName; set => this.RaiseAndSetIfChanged(ref codeName, value); }

    public string MainLangTitle { get => mainLangTitle; set => this.RaiseAndSetIfChanged(ref mainLangTitle, value); }
    
    public string MainLangValue
    {
        get => this.mainLangValue;
        set
        {
            // Only a change between two different non-blank values counts as an edit: going from
            // "" to "Door" does not, "Door" to "Gate" does.
            if (!this.isEditValue && !String.IsNullOrWhiteSpace(mainLangValue) && !String.IsNullOrWhiteSpace(value) && mainLangValue.CompareTo(value) != 0) isEditValue = true;

            this.RaiseAndSetIfChanged(ref this.mainLangValue, value);
            if (this.isAddAction)
            {
                // When the type code name length plus the transliteration length is 32 or less,
                // the code name becomes type code, underscore, transliteration; a 5-character type
                // code and a 20-character transliteration give a 26-character name. Over 32, a
                // numbered name from CreateId is used only if the current name is longer than 32,
                // otherwise the previous name is kept.
                if (selectedType.CodeName.Length + value.TranslitFromRus(0).Length <= 32) this.CodeName = $"{this.selectedType.CodeName}_{value.TranslitFromRus(0)}";
                else if (CodeName.Length > 32)
                {
                    this.CodeName = $"{this.selectedType.CodeName}_0{CreateId()}";
                }
            }
        }
    }

    /// <summary>
    /// Counts stored resources whose code name starts with "alarm_close_comments_" and adds one,
    /// whatever the selected type; with 3 such rows it returns 4, giving a name ending in "_04".
    /// </summary>
    public int CreateId()
    {
        var myCount = App.DataService.Directories.Where(od => od.CodeName.StartsWith("alarm_close_comments_"))?.Count()!;
        myCount++;
        return (int)myCount;
    }

    /// <summary>
    /// Read from the server options on every access, not cached.
    /// </summary>
    private int serverLangValue { get => App.ServerOptionsService.ServerLang; }

    public string OtherLangValue { get => otherLangValue; set => this.RaiseAndSetIfChanged(ref otherLangValue, value); }
    public LocaleModel SelectedLang { get => selectedLang; set => this.RaiseAndSetIfChanged(ref selectedLang, value); }

    /// <summary>
    /// Opens the other-language dialog modally over this window with this model as data context,
    /// keeping a reference so AddOtherLangValueCommandHandler can close it.
    /// </summary>
    public void AddOtherLangValueWindowCommandHandler()
    {
        var otherLangValueWindow = new DirectoryTypeAddOtherLang
        {
            DataContext = this
        };
        this.openedDialogAddOtherLangValue = otherLangValueWindow;

        otherLangValueWindow.ShowDialog(this.UserControl as Window);
    }

    /// <summary>
    /// Does nothing, leaving the dialog open, until a language and a non-blank value are chosen.
    /// </summary>
    public void AddOtherLangValueCommandHandler()
    {
        if (this.SelectedLang == null || String.IsNullOrWhiteSpace(this.OtherLangValue)) return;

        this.openedDialogAddOtherLangValue?.Close();
        this.openedDialogAddOtherLangValue = null;

        var _drop = OtherLangResources.FirstOrDefault(i => i.Item2 == SelectedLang.Description);//Удаляем из коллекции привязанных значений те, что относятся к выбранному языку
        OtherLangResources.Remove(_drop);

        var _newLangResVal = new Tuple<int, string, string>(SelectedLang.Id, SelectedLang.Description, OtherLangValue);//Создаем новый набор привязанных значений, который относится к выбранному языку
        OtherLangResources.Add(_newLangResVal);

        this.removedOtherLangResources.RemoveAll(it => it.Item1 == _newLangResVal.Item1);//Если данный ресурс был помечен на удаление - то удаляем
        this.addedOtherLangResources.Add(_newLangResVal);//Перепривязываем к новому языку
    }

    /// <summary>
    /// A row added in this session is just forgotten; any other row, including one loaded from
    /// storage, is queued for deletion on save.
    /// </summary>
    public void RemoveOtherLangValue()
    {
        if (SelectedOtherLangResource == null) return;
        if (addedOtherLangResources.Contains(SelectedOtherLangResource)) addedOtherLangResources.Remove(SelectedOtherLangResource);
        else removedOtherLangResources.Add(SelectedOtherLangResource);

        OtherLangResources.Remove(SelectedOtherLangResource);
    }

    public void SaveCommandHandler()
    {
        // Holding the lock while sending means a reply handled on another thread waits until every
        // request id is recorded, so the completion check cannot see empty lists too early.
        lock (erroList) {
        this.waitSendPackets.Clear();
        waitReceivePackets?.Clear();
        erroList.Clear();
        
        // Subscribed before any request goes out so no reply is missed.
        App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

        if (isAddAction)
        {

            // Only the server-language value is sent now; the other rows wait in waitSendPackets
            // for its reply.
            this.waitPacketId = App.RequestService.DirectoryResSet(this.selectedType.Id, this.CodeName, this.MainLangValue, serverLangValue);
            foreach (var r in OtherLangResources) //В этой коллекции значения сохраняются даже после нажатия на отмену
            {
                waitSendPackets.TryAdd((uint)waitSendPackets.Count, r);
            }
            Console.WriteLine();
        }
        else
        {
            // In edit mode every request goes out at once and each id is tracked in
            // waitReceivePackets; waitPacketId stays 0.
            if (isEditValue)
            {
                uint id = App.RequestService.DirectoryResSet(this.selectedType.Id, this.CodeName, this.MainLangValue, serverLangValue);
                waitReceivePackets.Add(new Tuple<int, string, string>((int)id, getLangString(serverLangValue), MainLangValue));
            }

            var except1 = addedOtherLangResources.Except(removedOtherLangResources);//Исключаем из пакетов для добавления собранные для удаления
            foreach (var ia in except1)
            {
                uint id = App.RequestService.DirectoryResSet(this.selectedType.Id, this.CodeName, ia.Item3, ia.Item1);
                waitReceivePackets.Add(new Tuple<int, string, string>((int)id, getLangString(ia.Item1), ia.Item3));
            }

            var except2 = removedOtherLangResources.Except(addedOtherLangResources);//Исключаем из пакетов для удаления собранные для добавления
            foreach (var _it in except2)
            {
                // Deletion needs a language id, found by looking up the row's first item among
                // stored resources; if none matches, no request is sent and nothing is tracked.
                Int32? langId = App.DataService.Directories.FirstOrDefault(i => i.Id == _it.Item1)?.Lang;
                if (langId != null)
                {
                    uint id = App.RequestService.LangResourceDelRequest(langId.Value!, CodeName);
                    waitReceivePackets.Add(new Tuple<int, string, string>((int)id, getLangString(_it.Item1), _it.Item3));
                }
            }
        }
        }
    }

    /// <summary>
    /// Closes without sending anything; the pending lists and rows stay on this model.
    /// </summary>
    public void CancelCommandHandler()
    {
        (UserControl as Window)?.Close();
    }
}
