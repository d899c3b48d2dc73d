/*
 * Builds an operator activity report and saves it as a file. The constructor fills a login-sorted
 * operator list from the user cache, with an "all" entry first. Apply sends an activity request
 * and stores its id. The response handler matches the ACTIONS_LOG reply to that id and parses the
 * activities. If any are COMMAND_SET, it first asks for command references and waits for the
 * matching REFERENCES reply. CreateReport then renders an HTML table, and SaveFileAsync writes it
 * as text or PDF, opens the folder and closes the window. The handler shares requestId, refId,
 * commands and activities across these steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using Avalonia.Controls;
using ArmCross.Models;
using ArmCross.Models.ReportFileModel;
using ArmCross.Services.ClassesService.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Utils.HtmlUtils;
using ArmCross.Views;
using Newtonsoft.Json;
using ReactiveUI;
using ArmCross.Services.ReferenceService;
using ArmCross.Services.ResponseService;
using ArmCross.Utils.TimeUtils;
using WkHtmlToPdfDotNet;
using WkHtmlToPdfDotNet.Contracts;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ArmCross.Views.Reports;

namespace ArmCross.ViewModels
{
    public class OperatorsActivityReportViewModel : ViewModelBase, IDisposable
    {
        private DateTime startDate;
        private DateTime endDate;
        private ReportFileModel selectedFormat;

        /// <summary>
        /// Id returned by the last Apply call; ACTIONS_LOG responses carrying any other id are
        /// ignored.
        /// </summary>
        public uint requestId;
        private List<KeyValueListItemModel> _Operators;
        private List<KeyValueListItemModel> _FilteredOperators;
        private KeyValueListItemModel _SelectedOperator;
        private string searchOperatorString;
        private bool canCreateReport;

        public OperatorsActivityReportWindow ui { get; set; }
        public DateTime StartDate { get => startDate; set => this.RaiseAndSetIfChanged(ref startDate, value); }
        /// <summary>
        /// Every assignment adds one day and subtracts one second, so midnight of a day is stored
        /// as 23:59:59 of that same day and the range covers the whole end day.
        /// </summary>
        public DateTime EndDate { get => endDate; set { value = value.AddDays(1); value = value.AddSeconds(-1); this.RaiseAndSetIfChanged(ref endDate, value); } }
        public ReportFileModel SelectedFormat { get => selectedFormat; set => this.RaiseAndSetIfChanged(ref selectedFormat, value); }

        public List<KeyValueListItemModel> Operators
        {
            get
            {
                return _Operators;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Operators, value);
            }
        }

        public List<KeyValueListItemModel> FilteredOperators { get => _FilteredOperators; set => this.RaiseAndSetIfChanged(ref _FilteredOperators, value); }

        public KeyValueListItemModel SelectedOperator
        {
            get
            {
                return _SelectedOperator;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedOperator, value);
            }
        }

        /// <summary>
        /// The filter is queued before the new text is stored and raised.
        /// </summary>
        public string SearchOperatorString { get => searchOperatorString; set { SearchOperator(value); this.RaiseAndSetIfChanged(ref searchOperatorString, value); } }
        /// <summary>
        /// 0 sorts rows by time ascending, 1 descending; any other value keeps the order the
        /// activities were parsed in.
        /// </summary>
        public int OrderIndex { get; set; }
        public bool CanCreateReport { get => canCreateReport; set => this.RaiseAndSetIfChanged(ref canCreateReport, value); }
        /// <summary>
        /// FormatString is used both as the file extension and, when it is "pdf", to pick PDF
        /// conversion instead of a plain text write.
        /// </summary>
        public ObservableCollection<ReportFileModel> Format { get; set; } = new ObservableCollection<ReportFileModel>(
            new List<ReportFileModel>
            {
                new ReportFileModel(App.StringResourcesService["htmlFormat"], "html"),
                new ReportFileModel(App.StringResourcesService["xlsFormat"], "xls"),
                new ReportFileModel(App.StringResourcesService["pdfFormat"], "pdf")
            });

        /// <summary>
        /// Pairs of command id and reference text: COMMAND_SET results are added with null text and
        /// replaced once the reference reply supplies the text.
        /// </summary>
        List<(int, string)?> commands = new List<(int, string)?>();
        /// <summary>
        /// Id of the pending reference request; it is zeroed when its reply is handled.
        /// </summary>
        long refId = 0;
        /// <summary>
        /// Last parsed activity list, kept so the REFERENCES branch can build the report after the
        /// references arrive.
        /// </summary>
        List<OperatorActivityModel> activities = new List<OperatorActivityModel>();

        public OperatorsActivityReportViewModel()
        {
            // Dispose removes this subscription, so Close must run to stop this instance receiving
            // responses.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

            // Yesterday at midnight through today at 23:59:59, because the EndDate setter extends
            // the value.
            StartDate = DateTime.Today.AddDays(-1);
            EndDate = DateTime.Today;
            Operators = new List<KeyValueListItemModel>();
            SelectedFormat = Format.FirstOrDefault();
            CanCreateReport = true;
            // Users are read inside the cache controller's action, and the list is changed only
            // inside the shell action that it queues.
            App.CacheService.CacheController.AddAction(() =>
            {
                UserModel[] ops = App.CacheService.CacheController.GetUsers();
                App.ShellService.AddAction(() =>
                {
                    foreach (var d in ops)
                    {
                        Operators.Add(new KeyValueListItemModel()
                        {
                            Id = (int)d.Id,
                            Value = d.Login,
                            BindedItem = d
                        });
                    }
                    // Sorting by login makes a new list, and "all" is inserted afterwards so it
                    // stays at index 0; Id 0 means every operator, which Apply sends as -1.
                    Operators = Operators.OrderBy(t => t.Value).ToList();
                    Operators.Insert(0, new KeyValueListItemModel()
                    {
                        Id = 0,
                        Value = App.StringResourcesService["all"],
                        BindedItem = null
                    });

                    // The filtered list starts as the same instance as Operators, not a copy.
                    FilteredOperators = Operators;
                    SelectedOperator = Operators.FirstOrDefault(t => t.Id == 0);
                });
            });
        }

        /// <summary>
        /// Receives every handled response; only ACTIONS_LOG and REFERENCES replies are acted on.
        /// </summary>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case "ACTIONS_LOG":
                    try
                    {
                        if (requestId == response.Id)
                        {
                            // A positive Result means success; zero or negative is turned into a
                            // message by ErrorHandler.
                            if (response.Result > 0)
                            {
                                activities = OperatorActivityModel.ParseModels(packet);

                                if (activities != null && activities.Count > 0)
                                {
                                    // Login entries are dropped before the check for COMMAND_SET
                                    // and before rendering.
                                    activities.RemoveAll(a => a.Command == "LOG_IN");
                                    if (activities.Any(t => t.Command == "COMMAND_SET"))
                                    {
                                        foreach (var c in activities)
                                        {
                                            if (c.Command == "COMMAND_SET")
                                            {
                                                // For COMMAND_SET the Result field holds the command
                                                // id, the same value CreateReport reads as commId.
                                                commands.Add((c.Result, null));
                                            }
                                        }

                                        // The report is not built here; it is built when the
                                        // REFERENCES reply with this id arrives.
                                        refId = App.RequestService.MultipleReferenceRequest(commands.Where(t=>t!=null).Select(t=>t.Value.Item1).ToList(), "command");
                                    }
                                    else
                                    {
                                        CreateReport(activities);
                                    }

                                }
                                else
                                {
                                    // An empty list re-enables the button and shows an information
                                    // box on the shell thread.
                                    CanCreateReport = true;
                                    App.ShellService.AddAction(() => MB.ShowAsync(App.StringResourcesService["listEmpy"], App.StringResourcesService["operatorsActivityReport"], MessageBoxButton.OK, MessageBoxImage.Information));
                                }
                            }
                            else
                            {
                                CanCreateReport = true;
                                App.ShellService.AddAction(() => MB.ShowAsync(ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        App.LogService.Print(e);
                    }
                    break;
                case "REFERENCES":
                    try
                    {
                        if (refId == response.Id)
                        {
                            // Clearing the id keeps a repeated reply from building the report
                            // twice.
                            refId = 0;
                            VallalinResponseModel<ReferenceResponseModel> respRef = JsonConvert.DeserializeObject<VallalinResponseModel<ReferenceResponseModel>>(packet);
                            foreach (var _ref in respRef.Data.Data)
                            {
                                if (_ref.Type == ReferenceType.Command)
                                {
                                    // The placeholder entry for this id is replaced by one with
                                    // the resolved text; references of other types are skipped.
                                    commands.RemoveAll(t => t.Value.Item1 == _ref.Id);
                                    commands.Add((_ref.Id, _ref.Data));
                                }
                            }
                            CreateReport(activities);
                        }
                    }
                    catch(Exception e)
                    {
                        App.LogService.Print(e);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds the whole report as one HTML string on the thread that handled the response, then
        /// hands saving to the shell thread.
        /// </summary>
        private void CreateReport(List<OperatorActivityModel> activities)
        {
            string htmlReport = "";
            HtmlStyle style = new HtmlStyle();
            style.ElementsStyles.Add("th", "background-color: lightgray; word-break: break-word; padding: 3pt;");
            style.ElementsStyles.Add("td", "padding: 3pt;");
            style.ElementsStyles.Add("caption", "margin-bottom: 10;");
            htmlReport += HtmlGenerator.InitHtml(App.StringResourcesService["operatorsActivityReport"], style.GetHtmlStyle());
            

            HtmlTable table = new HtmlTable($"<strong>Отчет о действиях операторов{App.StringResourcesService["operatorsActivityReport"]} {string.Format(App.StringResourcesService["fromDateToDate"], StartDate.ToString("G"), EndDate.ToString("G"))}</strong>", 1);
            HtmlTableRow titleRow = new HtmlTableRow(true);
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["sequentialNumberShort"], false));
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["operator"], false));
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["login"], false));
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["dateTime"], false));
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["command"], false));
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["domain"], false));
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["result"], false));
            table.Rows.Add(titleRow);

            // A specific operator narrows the activities again locally; Id 0 keeps them all.
            if (SelectedOperator.Id != 0)
                activities = activities.Where(t => t.OperatorId == SelectedOperator.Id).ToList();

            int i = 0;
            if (OrderIndex == 0) activities = activities.OrderBy(a => a.TimeUnix).ToList();
            if (OrderIndex == 1) activities = activities.OrderByDescending(a => a.TimeUnix).ToList();

            // Users already looked up are kept here so each operator is fetched from the cache
            // once; negative operator ids skip the lookup and leave the name and login cells
            // empty.
            List<UserModel> users = new List<UserModel>();
            foreach (var act in activities)
            {
                // Skipped entries get no row and no number, because the counter only increments
                // inside this block.
                if (act.Command != "OPERATOR_SAFE_SESSION")
                {
                    string commAffix = "";
                    List<string> row = new List<string>();
                    row.Add((++i).ToString());
                    var usr = users.FirstOrDefault(u => u.Id == act.OperatorId);
                    if (usr is null)
                    {
                        usr = act.OperatorId < 0 ? null : App.CacheService.CacheController.GetUser((uint)act.OperatorId);
                        if (usr is not null)
                            users.Add(usr);
                    }
                    if (usr is not null)
                    {
                        row.Add(usr.Name);
                        row.Add(usr.Login);
                    }
                    else
                    {
                        row.Add("");
                        row.Add("");
                    }
                    DateTime time = TimeUtils.UnixTimestampToDateTime(act.TimeUnix);
                    row.Add(time.ToString("G"));

                    if (act.Command == "COMMAND_SET")
                    {
                        int commId = act.Result;
                        // The reference service is tried first, and the commands list filled from
                        // the reference reply is the fallback.
                        commAffix = App.ReferenceService.GetReferenceValue(commId, ReferenceType.Command);
                        if (commAffix == null)
                        {
                            var cmdRefValue = commands.FirstOrDefault(t => t.Value.Item1 == commId);
                            commAffix = cmdRefValue == null ? null : cmdRefValue?.Item2;
                        }
                        string commSource = commAffix;
                        int? firstQuote = null;
                        int? secondQuote = null;
                        // Takes the text between the first two double quotes. For set "Reboot"
                        // now, firstQuote is 4, secondQuote is 11, quoteCount is 11-4-1=6, and
                        // Substring(5,6) gives Reboot. With no quote both indexes are -1 and the
                        // count is -1; adjacent quotes give 0. Either case falls to the
                        // unknown-command text.
                        firstQuote = commAffix?.IndexOf('\"');
                        if (firstQuote != null)
                            secondQuote = commAffix?.IndexOf('\"', (int)(firstQuote + 1));
                        else
                            secondQuote = null;
                        int? quoteCount = (firstQuote != null && secondQuote != null) 
                            ? (int?)((int)secondQuote - (int)firstQuote - 1) 
                            : null;
                        if(quoteCount != null && quoteCount > 0)
                        {
                            if(firstQuote != null && secondQuote != null)
                                commAffix = commAffix.Substring((int)firstQuote + 1, (int)quoteCount);
                            // The quoted name is looked up among the DeviceCommands constants. A
                            // found value is used, otherwise the full reference text, and the
                            // result is prefixed with ": ".
                            ConstModel? constModel = App.ClassesService.Classes.Const.GetConst("DeviceCommands");
                            commAffix = constModel?.Values?.FirstOrDefault(t => t.Name == commAffix)?.Value;
                            if (commAffix != null)
                                commAffix = $": " + commAffix;
                            else if (commSource != null)
                                commAffix = $": " + commSource;
                            else
                                commAffix = $": #" + commId.ToString();
                        }
                        else
                        {
                            commAffix = ": " + App.StringResourcesService["unknownCommand"];
                        }
                    }

                    // The raw command name, or its DisplayName when GetAttribute returns one, is
                    // passed to the description service for the displayed text.
                    string curCommandName = act.Command.GetAttribute<DisplayNameAttribute>() ?? act.Command;
                    string translatedCommandValue = App.CommandsDescriptionService.GetDescription(curCommandName);
                    row.Add(translatedCommandValue + commAffix);
                    // Domain 0 marks a user outside any domain; negative ids and ids missing from
                    // the cache show the unknown-domain text.
                    if (act.DomainId == 0) row.Add(App.StringResourcesService["nonDomainUser"]);
                    else
                    {
                        DomainModel? dom = act.DomainId < 0 ? null : App.CacheService.CacheController.GetDomain((uint)act.DomainId);
                        if (dom != null) row.Add(dom.Name);
                        else row.Add(App.StringResourcesService["unknownDomain"]);
                    }
                    // Same rule as the response: a positive Result is success, anything else goes
                    // to ErrorHandler for a message.
                    if (act.Result > 0) row.Add(App.StringResourcesService["successfully"]);
                    else
                    {
                        row.Add(ErrorHandler.GetErrorMessage(act.Result));
                    }
                    table.AddRow(row, false);
                }
            }

            table.Style = "border-collapse: collapse; width: 100%;";
            htmlReport += table.GetHtmlTable();
            htmlReport += HtmlGenerator.CloseHtml();

            // Saving touches dialogs and message boxes, so it is queued to the shell thread.
            App.ShellService.AddAction(() => SaveFileAsync(htmlReport));
        }

        /// <summary>
        /// The file name joins the localized report title and the current time, with ':' and '/'
        /// replaced by '_', plus the format extension. The path comes either from a save dialog or
        /// from the reports folder, resolved against the current working directory.
        /// </summary>
        public async void SaveFileAsync(string text)
        {
            string initFileName = $"{App.StringResourcesService["operatorsActivityReport"]}_{DateTime.Now.ToString().Replace(':', '_').Replace('/', '_')}.{SelectedFormat.FormatString}";
            string result;
            if (App.ConfigurationService.Report_ShowSaveDialog)
            {
                SaveFileDialog saveDialog = new SaveFileDialog
                {
                    Title = "Сохранение отчета по действиям операторов",
                    InitialFileName = initFileName
                };
                saveDialog.Filters.Add(new FileDialogFilter()
                {
                    Name = SelectedFormat.FormatString + " report file (*." + SelectedFormat.FormatString + ")",
                    Extensions = new System.Collections.Generic.List<string>() { SelectedFormat.FormatString ?? "" }
                });
                // Stays null if the dialog is cancelled or throws, which leads to the else branch
                // that only re-enables the button.
                result = null;
                try
                {
                    result = await saveDialog.ShowAsync(App.MainWindow);
                }
                catch
                {
                    CanCreateReport = true;
                    MB.ShowAsync(App.StringResourcesService["cantSaveInWindows"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                result = App.StringResourcesService["reports"] + "/";
                result = Path.GetFullPath(result) + initFileName;
            }
            
            if (result is not null)
            {
                try
                {
                    // The folder is the path with the file name removed, and it is created if
                    // missing.
                    string folderPath = result.Replace(Path.GetFileName(result), "");
                    if (!System.IO.Directory.Exists(folderPath))
                        System.IO.Directory.CreateDirectory(folderPath);

                    // Only pdf is converted; html and xls both receive the same HTML text,
                    // differing only in extension.
                    if (SelectedFormat.FormatString == "pdf")
                        CreatePDF(result, text);
                    else
                        File.WriteAllText(result, text);
                    CanCreateReport = true;
                    MB.ShowAsync(App.StringResourcesService["reportSaved"], App.StringResourcesService["operatorsActivityReport"], MessageBoxButton.OK, MessageBoxImage.Information);
                    // On Windows, Explorer opens with the saved file selected; elsewhere the
                    // folder is opened through the shell.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        var args = $" /select, {result}";
                        Process.Start("explorer.exe", args);
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo(folderPath) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    App.LogService.Print(ex);
                }
                // Runs after any write attempt, including one whose exception was only logged, so
                // the window closes either way.
                Close();
            }
            else
            {
                CanCreateReport = true;
            }
        }

        /// <summary>
        /// Converts the HTML to a landscape A4Plus PDF with wkhtmltopdf. The [page] and [toPage]
        /// placeholders in the header are replaced by the converter with the page numbers.
        /// </summary>
        public void CreatePDF(string result, string text)
        {
            var converter = new BasicConverter(new PdfTools());
            var doc = new HtmlToPdfDocument()
            {
                GlobalSettings = {
                            ColorMode = ColorMode.Color,
                            Orientation = Orientation.Landscape,
                            PaperSize = PaperKind.A4Plus,
                        },
                Objects = {
                            new ObjectSettings() {
                                PagesCount = true,
                                HtmlContent = text,
                                WebSettings = { DefaultEncoding = "utf-8"},
                                HeaderSettings = { FontSize = 9, Right = "Page [page] of [toPage]", Line = true, Spacing = 2.812 }
                            }
                        }
            };
            var pdf = converter.Convert(doc);
            // The converter is disposed before the bytes are written; the file write does not need
            // it.
            converter.Dispose();
            File.WriteAllBytes(result, pdf);
        }

        /// <summary>
        /// Runs on the shell thread. Blank input restores the full list. Otherwise it keeps
        /// operators whose lowercased login contains the lowercased text or whose Id digits contain
        /// it, so "12" matches Id 12 and 120. With no match it falls back to the first operator,
        /// the "all" entry once the list has loaded.
        /// </summary>
        private void SearchOperator(string searchLine)
        {
            App.ShellService.AddAction(() =>
            {
                FilteredOperators = new List<KeyValueListItemModel>();
                if (string.IsNullOrWhiteSpace(searchLine))
                {
                    FilteredOperators = Operators;
                }
                else
                {
                    List<KeyValueListItemModel> list = new List<KeyValueListItemModel>();
                    string searchString = searchLine.ToLower();
                    foreach (KeyValueListItemModel operat in Operators)
                    {
                        if (operat.Value.ToLower().Contains(searchString) || operat.Id.ToString().Contains(searchString))
                            list.Add(operat);
                    }
                    FilteredOperators = list;
                    if (FilteredOperators.Count == 0 && Operators.Count > 0)
                    {
                        FilteredOperators.Add(Operators.First());
                    }
                }

                // Each change of the search text resets the selection to the first filtered entry.
                SelectedOperator = FilteredOperators.FirstOrDefault();
            });
        }

        /// <summary>
        /// Disables report creation until a response path re-enables it; the "all" entry (Id 0) is
        /// sent to the request service as -1.
        /// </summary>
        public void Apply()
        {
            CanCreateReport = false;
            if (SelectedOperator.Id != 0)
                requestId = App.RequestService.OperatorsActivity(StartDate, EndDate, SelectedOperator.Id);
            else
                requestId = App.RequestService.OperatorsActivity(StartDate, EndDate, -1);
        }

        /// <summary>
        /// Unsubscribes first, then closes the window if one was attached.
        /// </summary>
        public void Close()
        {
            Dispose();
            if (ui != null) ui.Close();
        }

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
