/*
 * Backs the window that creates or edits a directory resource type: a code name, its value in the
 * server's language and values in other languages. Edits are staged in local lists and sent only
 * on save, where each request id goes into waitPackets and the handler subscribed to
 * AfterResponseHandled removes it as answers arrive. Adding a type first waits for the
 * DIRECTORY_TYPE_ADD answer before the other-language values are sent. Once nothing is pending,
 * the handler unsubscribes and reports success or the collected errors, closing the window only on
 * success.
 */
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Views.Directory;
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels.Directory
{
    public class DirectoryTypesAddViewModel : ViewModelBase, IDisposable
    {
        private DirectoryResourceTypeModel? selectedData = null;
        private LocaleModel? selectedLang = null;
        private bool isAddAction = true;

        /// <summary>
        /// Pending requests keyed by request id; each tuple holds the language id, a label (the
        /// language name, or the code name for the main value) and the value sent. Responses are
        /// matched to it by id, and it being empty, with awaitingTypeAdd false, decides when saving
        /// is finished.
        /// </summary>
        private ConcurrentDictionary<uint, Tuple<int, string, string>> waitPackets =
            new ConcurrentDictionary<uint, Tuple<int, string, string>>();

        /// <summary>
        /// Messages from failed responses of the current save, shown together once nothing is
        /// pending.
        /// </summary>
        private List<string> errorList = new List<string>(10);

        /// <summary>
        /// Set by the MainLangValue setter only on a real change, so edit mode resends the main
        /// value only if the user changed it.
        /// </summary>
        private bool isEditedValue = false;
        /// <summary>
        /// Request id of the DIRECTORY_TYPE_ADD request, compared with response ids so only its own
        /// answer is acted on.
        /// </summary>
        private uint waitPacketId = 0;
        /// <summary>
        /// True from sending DIRECTORY_TYPE_ADD until its answer; keeps the completion check from
        /// firing while the other-language values are still queued unsent.
        /// </summary>
        private bool awaitingTypeAdd = false;


        /// <summary>
        /// Rows shown for other languages, with the same tuple layout as waitPackets.
        /// </summary>
        public ObservableCollection<Tuple<int, string, string>> OtherLangResources { get; set; } =
            new ObservableCollection<Tuple<int, string, string>>();

        /// <summary>
        /// Kept so AddOtherLangValueCommandHandler can close the dialog after accepting a value.
        /// </summary>
        private DirectoryTypeAddOtherLang? openedDialogAddOtherLangValue = null;

        public DirectoryTypesAddViewModel(DirectoryResourceTypeModel? data = null)
        {
            // A null model means adding a new type; otherwise the given model is edited and its
            // fields are loaded once the view is attached.
            isAddAction = data == null;
            selectedData = data;
            if (data == null)
                Title = App.StringResourcesService["resourceTypeAdding"];
            else
                Title = string.Format(App.StringResourcesService["typeEditing"], data.Value);

            var serverLanguageModel = App.DataService.LocalesAll
                                        .FirstOrDefault(i => i.Id == App.ServerOptionsService.ServerLang);
            // MainLangTitle stays empty if the server language is not among the known locales.
            if(serverLanguageModel != null) {
                MainLangTitle = string.Format(
                    App.StringResourcesService["defaultLanguageValue"],
                    serverLanguageModel.Description
                    );
            }

            // New types preselect the locale whose Iso is "en" in the other-language picker.
            if (isAddAction)
                SelectedLang = App.DataService.LocalesAll.FirstOrDefault(i => i.Iso.CompareTo("en") == 0);

            // Edit fields need the window, so they are filled when UserControl is set, not here.
            UserControlChanged += DirectoryTypesAddViewModel_UserControlChanged;
        }

        /// <summary>
        /// Runs for every handled response while subscribed, from SaveCommandHandler on. Each
        /// branch matches the answer to a pending request by id and records the outcome, and the
        /// check at the end decides whether the save is complete.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            if(response.Query.CompareTo("LANG_RESOURCE_SET") == 0) {
                Tuple<int, string, string>? _resourceTuple = null;

                // Responses whose ids are not in waitPackets return here, so they never reach the
                // completion check.
                waitPackets.TryRemove(response.Id, out _resourceTuple);
                if (_resourceTuple == null) return;

                // A non-negative Result is the stored resource's id, used to update the local
                // directory cache with the saved value.
                if (response.Result >= 0) {
                    App.DataService.AddOrSetDirectoryTypeFromResponseOnAction(new DirectoryResourceTypeModel {
                        Id = (uint)response.Result,
                        CodeName = CodeName, 
                        Lang = _resourceTuple.Item1,
                        Value = _resourceTuple.Item3,
                    });
                } else {
                    errorList.Add(string.Format(App.StringResourcesService["errorWhileSavingResource"], 
                        _resourceTuple.Item3, getLangString(_resourceTuple.Item1)));
                }
            }
            else if (response.Query.CompareTo("LANG_RESOURCE_DEL") == 0) {
                Tuple<int, string, string>? _resourceTuple = null;
                waitPackets.TryRemove(response.Id, out _resourceTuple);
                if (_resourceTuple == null) return;

                if (response.Result >= 0) {
                    App.DataService.RemoveDirectoryTypeFromResponseOnAction(_resourceTuple.Item1, CodeName);
                } else {
                    errorList.Add(string.Format(App.StringResourcesService["errorWhileDeletingResource"],
                        _resourceTuple.Item3, getLangString(_resourceTuple.Item1)));
                }
            }
            else if (response.Query.CompareTo("DIRECTORY_TYPE_ADD") == 0) {
                if(response.Id == waitPacketId) {
                    awaitingTypeAdd = false;
                    if (response.Result > 0) {
                        // The other-language values were queued under positions 0, 1, ... before
                        // the type existed; now each is sent as LANG_RESOURCE_SET and re-keyed by
                        // its real request id. For example, two queued values become two new
                        // requests, and the save finishes when both answers arrive.
                        var _pending = waitPackets.Values.ToArray();
                        waitPackets.Clear();
                        foreach (var _w in _pending) { 
                            waitPackets.TryAdd(App.RequestService.LangResourceSetRequest(_w.Item1, CodeName, _w.Item3), _w);
                        }
                    } else {
                        // Without the type the queued values are dropped, so the completion check
                        // below reports this single error.
                        waitPackets.Clear();
                        errorList.Add(App.StringResourcesService["errorWhileSavingResourceType"]);
                    }
                }
            }
            else if (response.Query.CompareTo("DIRECTORY_TYPE_DEL") == 0) 
            {
                if (response.Id == waitPacketId) {
                    Console.WriteLine();
                }
            }
            


            // Saving is complete when no request is pending and no type-add answer is awaited. The
            // follow-up is queued through ShellService and first unhooks this handler, so later
            // responses are ignored.
            if (waitPackets.Count == 0 && !awaitingTypeAdd) {
                App.ShellService.AddAction(() => {
                    App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;

                    if (errorList.Count == 0) {
                        // A newly added type triggers a DirectoryTypes request to refresh the
                        // list.
                        if (isAddAction)
                            App.RequestService.DirectoryTypes();

                        MB.ShowAsync(App.StringResourcesService["successfullyDone"],
                            App.StringResourcesService["success"], MessageBoxButton.OK, MessageBoxImage.Information);
                        (UserControl as Window)?.Close();
                    } else {
                        // On errors the window stays open; each message is listed with its index
                        // in errorList.
                        var _errorsStr = "";
                        foreach (var err in errorList) {
                            _errorsStr += $"{errorList.IndexOf(err)} {err} \n\r";
                        }
                        MB.ShowAsync(App.StringResourcesService["completedWithErrors"] +": \n\r " + _errorsStr,
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                });
            }
        }

        /// <summary>
        /// Fires on every UserControl change; fields are loaded only in edit mode and when a view
        /// is present.
        /// </summary>
        private void DirectoryTypesAddViewModel_UserControlChanged(object? sender, EventArgs e)
        {
            if (UserControl != null && isAddAction == false) {
                loadEditFields();
            }
        }

        private int mainLangId => App.ServerOptionsService.ServerLang;

        /// <summary>
        /// Locks the code name input, copies the main value and code name, and lists the cached
        /// values for that code name in every language other than the server's.
        /// </summary>
        private void loadEditFields()
        {
            var _w = (UserControl as Window);
            if (_w == null) return;

            var _codeNameInput = (_w.Find<TextBox?>("input_codeName"));
            if (_codeNameInput != null)
                _codeNameInput.IsEnabled = false;
            // The old value is still empty here, so the setter leaves isEditedValue false and
            // loading does not count as an edit.
            MainLangValue = selectedData?.Value;

            // selectedData is non-null here because this runs only in edit mode.
            CodeName = selectedData!.CodeName;

            var otherLangResources = App.DataService.DirectoryTypes
                .Where(it => it.Lang != App.ServerOptionsService.ServerLang && it.CodeName.CompareTo(CodeName) == 0);
            foreach (var olr in otherLangResources)
                OtherLangResources.Add(new Tuple<int, string, string>(olr.Lang, getLangString(olr.Lang), olr.Value));
        }

        ~DirectoryTypesAddViewModel()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }

        /// <summary>
        /// Falls back to the localized unknown-language text when the id matches no locale.
        /// </summary>
        private string getLangString(int lang) => 
            App.DataService.LocalesAll.FirstOrDefault(l => l.Id == lang)?.Description ?? App.StringResourcesService["unknownLanguage"];


        private string _title = "";
        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        private string _mainLangTitle = "";
        public string MainLangTitle
        {
            get => _mainLangTitle;
            set => this.RaiseAndSetIfChanged(ref _mainLangTitle, value);
        }

        private string _mainLangValue = "";
        public string MainLangValue
        {
            get => _mainLangValue;
            set
            {
                // Only a change from one non-blank value to a different non-blank one counts as an
                // edit: "" to "Car" does not, "Car" to "Cars" does, and clearing to blank does
                // not.
                if (isEditedValue == false && !string.IsNullOrWhiteSpace(_mainLangValue) 
                    && !string.IsNullOrWhiteSpace(value) && _mainLangValue.CompareTo(value) != 0)
                    isEditedValue = true;
                this.RaiseAndSetIfChanged(ref _mainLangValue, value);
            }
        }

        private string _codeName = "";
        public string CodeName
        {
            get => _codeName;
            set => this.RaiseAndSetIfChanged(ref _codeName, value);
        }

        public LocaleModel? SelectedLang
        {
            get => selectedLang;
            set => this.RaiseAndSetIfChanged(ref selectedLang, value);
        }

        /// <summary>
        /// Choices for the other-language picker: every locale except the server's, whose value is
        /// held in MainLangValue.
        /// </summary>
        public List<LocaleModel> Langs { get; } =
            App.DataService.LocalesAll.Where(i => i.Id != App.ServerOptionsService.ServerLang).ToList();

        private string otherLangValue = "";
        public string OtherLangValue
        {
            get => otherLangValue;
            set => this.RaiseAndSetIfChanged(ref otherLangValue, value);
        }

        /// <summary>
        /// Opens the other-language dialog modally over this window, sharing this view model so the
        /// dialog's bindings fill SelectedLang and OtherLangValue.
        /// </summary>
        public void AddOtherLangValueWindowCommandHandler()
        {
            var window = new DirectoryTypeAddOtherLang();
            window.DataContext = this;
            openedDialogAddOtherLangValue = window;
            window.ShowDialog(UserControl as Window);
        }

        /// <summary>
        /// Changes staged since opening, sent only on save.
        /// </summary>
        readonly List<Tuple<int, string, string>> addedOtherLangResources = new List<Tuple<int, string, string>>();
        readonly List<Tuple<int, string, string>> removedOtherLangResources = new List<Tuple<int, string, string>>();

        /// <summary>
        /// Ignores the input unless both a language and a non-blank value are given. An existing
        /// row for the same language is replaced, so adding a second value for one language leaves
        /// only the newer row in the list.
        /// </summary>
        public void AddOtherLangValueCommandHandler()
        {
            if (SelectedLang == null || string.IsNullOrWhiteSpace(OtherLangValue)) return;

            openedDialogAddOtherLangValue?.Close();
            openedDialogAddOtherLangValue = null;

            var _oldLangResVal = OtherLangResources.FirstOrDefault(i => i.Item1 == SelectedLang.Id);
            OtherLangResources.Remove(_oldLangResVal);

            var _newLangResVal = new Tuple<int, string, string>(SelectedLang.Id, SelectedLang.Description, OtherLangValue);
            OtherLangResources.Add(_newLangResVal);

            // Cancels a staged deletion of the same language, since a value is set for it again.
            removedOtherLangResources.RemoveAll(it => it.Item1 == _newLangResVal.Item1);
            addedOtherLangResources.Add(_newLangResVal);
        }
        public void RemoveOtherLangValue()
        {
            if (SelectedOtherLangResource == null) return;
            // A value staged in this session is simply unstaged; one loaded from the server is
            // staged for deletion.
            if (addedOtherLangResources.Contains(SelectedOtherLangResource))
                addedOtherLangResources.Remove(SelectedOtherLangResource);
            else
                removedOtherLangResources.Add(SelectedOtherLangResource);
            OtherLangResources.Remove(SelectedOtherLangResource);
        }

        /// <summary>
        /// Row chosen in the list; RemoveOtherLangValue acts on it.
        /// </summary>
        private Tuple<int, string, string> SelectedOtherLangResource { get; set; }


        public void SaveCommandHandler()
        {
            // answers are awaited from the save on (as in DirectoryResourceAddViewModel): earlier packets would close the window
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            // Only this save's errors are reported.
            errorList.Clear();
            if (isAddAction) {
                awaitingTypeAdd = true;
                waitPacketId = App.RequestService.DirectoryTypeAdd(CodeName, MainLangValue);

                // Except drops values that were later removed, and duplicates. The rest are keyed
                // by position because no request exists for them until the type is added.
                var _resVals = addedOtherLangResources.Except(removedOtherLangResources);
                foreach (var _resourceVal in _resVals) {
                    var _result = waitPackets.TryAdd((uint)waitPackets.Count, _resourceVal);
                }
            } else {
                if(isEditedValue) {
                    // The main value is resent only if it was edited; its tuple carries the code
                    // name as the label.
                    var _editResourceMain = App.RequestService.LangResourceSetRequest(mainLangId, CodeName, MainLangValue);
                    var _itemAdded = waitPackets.TryAdd(_editResourceMain, new Tuple<int, string, string>(mainLangId, CodeName, MainLangValue));
                }

                var resVals = addedOtherLangResources.Except(removedOtherLangResources);
                foreach(var resourceVal in resVals) {
                    var _reqId = App.RequestService.LangResourceSetRequest(resourceVal.Item1, CodeName, resourceVal.Item3);
                    var _itemAdded = waitPackets.TryAdd(_reqId, resourceVal);
                }   

                // Removed languages get LANG_RESOURCE_DEL; a successful answer removes the cache
                // entry.
                foreach(var remRes in removedOtherLangResources) {
                    var _reqId = App.RequestService.LangResourceDelRequest(remRes.Item1, CodeName);
                    var _itemAdded = waitPackets.TryAdd(_reqId, remRes);
                }
                // When nothing changed, no answer will come, so the handler is unhooked and the
                // window closes without a message.
                if (waitPackets.Count == 0)
                {
                    App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
                    (UserControl as Window)?.Close();
                }
            }
        }

        public void CancelCommandHandler()
        {
            (UserControl as Window)?.Close();
        }

        /// <summary>
        /// Clears the view bindings and unhooks both handlers.
        /// </summary>
        public void Dispose()
        {
            Title = null;
            UserControl = null;
            UserControlChanged -= DirectoryTypesAddViewModel_UserControlChanged;
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
