/*
 * Builds a report of users. Cached users load in the background and are wrapped as selectable
 * items; role and activity filters and a search box then narrow them. The ticked users that remain
 * visible are rendered as an HTML table and saved as html, xls or pdf. State moves through three
 * collections: Users holds everything loaded, onlyFilteredUsers holds the result of the role and
 * activity filters, and FilteredUsers holds that result narrowed by the search text and is what
 * the view shows. AcceptFilter rebuilds onlyFilteredUsers and then hands off to Search, so filters
 * are always applied before the search text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using TextCopy;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using ReactiveUI;
using Avalonia.Controls;
using Avalonia.Input;
using ArmCross.Models.SiteFilterModels;
using ArmCross.Models.SelectableItemModel;
using ArmCross.Models;
using ArmCross.Extentions.EnumExtensions;
using ArmCross.Views.Reports;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.HtmlUtils;

namespace ArmCross.ViewModels
{
    public class UsersReportViewModel : ViewModelBase
    {
        public ObservableCollection<SelectableItemModel<UserModel>> Users { get; set; }
        private ObservableCollection<SelectableItemModel<UserModel>> filteredUsers;
        public ObservableCollection<SelectableItemModel<UserModel>> FilteredUsers
        {
            get => filteredUsers;
            // UsersCount is derived from whichever collection is current, so replacing the
            // collection must also announce a new count.
            set
            {
                this.RaiseAndSetIfChanged(ref filteredUsers, value);
                this.RaisePropertyChanged("UsersCount");
            }
        }
        public string UsersCount => FilteredUsers.Count.ToString();
        public ObservableCollection<SelectableItemModel<UserModel>> SelectedUsers { get; set; }

        private Models.ReportFileModel.ReportFileModel selectedFormat;
        public Models.ReportFileModel.ReportFileModel SelectedFormat
        {
            get => selectedFormat; 
            set => this.RaiseAndSetIfChanged(ref selectedFormat, value);
        }
        /// <summary>
        /// Each entry pairs a localized label with the extension used for the file name and for
        /// choosing how the file is written. The constructor selects the first, html.
        /// </summary>
        public ObservableCollection<Models.ReportFileModel.ReportFileModel> Format { get; set; } = new ObservableCollection<Models.ReportFileModel.ReportFileModel>() {
            new Models.ReportFileModel.ReportFileModel(App.StringResourcesService["htmlFormat"], "html"),
            new Models.ReportFileModel.ReportFileModel(App.StringResourcesService["xlsFormat"], "xls"),
            new Models.ReportFileModel.ReportFileModel(App.StringResourcesService["pdfFormat"], "pdf")
        };

        private bool isUsersRoleFilterVisible;
        public bool IsUsersRoleFilterVisible { get => isUsersRoleFilterVisible; set => this.RaiseAndSetIfChanged(ref isUsersRoleFilterVisible, value); }
        private bool isUsersActiveFilterVisible;
        public bool IsUsersActiveFilterVisible { get => isUsersActiveFilterVisible; set => this.RaiseAndSetIfChanged(ref isUsersActiveFilterVisible, value); }
        private ObservableCollection<SiteFilterModel> rolesFilters;
        public ObservableCollection<SiteFilterModel> RolesFilters { get => rolesFilters; set => this.RaiseAndSetIfChanged(ref rolesFilters, value); }
        private ObservableCollection<SiteFilterModel> activeFilters;
        public ObservableCollection<SiteFilterModel> ActiveFilters { get => activeFilters; set => this.RaiseAndSetIfChanged(ref activeFilters, value); }
        private ObservableCollection<SiteFilterModel> selectedFilters;
        public ObservableCollection<SiteFilterModel> SelectedFilters { get => selectedFilters; set => this.RaiseAndSetIfChanged(ref selectedFilters, value); }

        private bool canCreateReport;
        public bool CanCreateReport { get => canCreateReport; set => this.RaiseAndSetIfChanged(ref canCreateReport, value); }

        private string searchString;
        public string SearchString
        {
            get => searchString;
            set
            {
                this.RaiseAndSetIfChanged(ref searchString, value);
                Search(value);
            }
        }
        /// <summary>
        /// Null until AcceptFilter or the first Search runs. It is the base that Search narrows, so
        /// clearing the search restores it rather than Users.
        /// </summary>
        private ObservableCollection<SelectableItemModel<UserModel>> onlyFilteredUsers;

        /// <summary>
        /// True only when every loaded user is ticked and no filter chip is active. Hidden users
        /// count too.
        /// </summary>
        public bool AllUsers
        {
            get
            {
                if (Users.All(s => s.IsSelected) && SelectedFilters.Count == 0)
                    return true;
                return false;
            }
        }

        public UsersReportViewModel()
        {
            this.Users = new ObservableCollection<SelectableItemModel<UserModel>>();
            this.FilteredUsers = new ObservableCollection<SelectableItemModel<UserModel>>();
            this.RolesFilters = new ObservableCollection<SiteFilterModel>();
            this.ActiveFilters = new ObservableCollection<SiteFilterModel>();
            this.SelectedFilters = new ObservableCollection<SiteFilterModel>();
            this.SelectedFormat = Format.FirstOrDefault();

            CanCreateReport = true;

            // The values 1 and 0 are compared with user Active through Convert.ToBoolean, so 1
            // matches active users and 0 matches inactive ones.
            ActiveFilters.Add(new SiteFilterModel { Name = App.StringResourcesService["activeM"], SiteFilterType = SiteFilterTypes.Delegation, Value = 1 });
            ActiveFilters.Add(new SiteFilterModel { Name = App.StringResourcesService["inactiveM"], SiteFilterType = SiteFilterTypes.Delegation, Value = 0 });
            // Fetches users inside a cache controller action, then adds them through a shell
            // action. The same wrapper instance goes into both Users and FilteredUsers, so ticking
            // a user in the view is seen by both.
            App.CacheService.CacheController.AddAction(() =>
            {
                var users = App.CacheService.CacheController.GetUsers();
                App.ShellService.AddAction(() =>
                {
                    foreach (var user in users)
                    {
                        var newUser = new SelectableItemModel<UserModel>() { IsSelected = false, Item = user, IsVisible = true };
                        Users.Add(newUser);
                        FilteredUsers.Add(newUser);
                    }
                    this.RaisePropertyChanged("UsersCount");
                });
            });

            // One role filter for each RolesEnum value except SuperAdmin and SuperIXTEREN. Value
            // stores the enum's GetHashCode, which AcceptFilter casts back to RolesEnum.
            foreach (var role in Enum.GetValues(typeof(RolesEnum)))
            {
                if(role is RolesEnum roleToEnum)
                {
                    if(roleToEnum != RolesEnum.SuperAdmin && roleToEnum != RolesEnum.SuperIXTEREN)
                    {
                        var roleStr = App.StringResourcesService[roleToEnum.GetEnumDescription()];
                        RolesFilters.Add(new SiteFilterModel { Name =  roleStr, SiteFilterType = SiteFilterTypes.Channel, Value = roleToEnum.GetHashCode() });
                    }
                }
            }
        }

        public void HideAllFilters()
        {
            IsUsersActiveFilterVisible = false;
            IsUsersRoleFilterVisible = false;
        }
        /// <summary>
        /// Opening one filter panel always hides the other; a second call toggles the same panel
        /// closed.
        /// </summary>
        public void ShowRolesFilter()
        {
            IsUsersActiveFilterVisible = false;
            IsUsersRoleFilterVisible = !IsUsersRoleFilterVisible;
        }
        public void ShowActiveFilter()
        {
            IsUsersRoleFilterVisible = false;
            IsUsersActiveFilterVisible = !IsUsersActiveFilterVisible;
        }

        /// <summary>
        /// Clearing IsSelected is what actually drops the filter, because AcceptFilter reads
        /// IsSelected on RolesFilters and ActiveFilters, not SelectedFilters.
        /// </summary>
        public void DeleteFilter(SiteFilterModel filter)
        {
            filter.IsSelected = false;
            SelectedFilters.Remove(filter);
            AcceptFilter();
        }

        /// <summary>
        /// Expects filter.IsSelected to already hold its new state and only mirrors it into
        /// SelectedFilters, which backs the chips and AllUsers.
        /// </summary>
        public void ChangeFilterSelection(SiteFilterModel filter)
        {
            if (filter.IsSelected)
                SelectedFilters.Add(filter);
            else
                SelectedFilters.Remove(filter);
            AcceptFilter();
        }

        /// <summary>
        /// Within a group the selected filters combine with OR, the groups combine with AND, and a
        /// group with nothing selected does not restrict. With roles A and B plus "active"
        /// selected, an active user with role B passes, while an inactive user with role A does
        /// not.
        /// </summary>
        public void AcceptFilter()
        {
            onlyFilteredUsers = new ObservableCollection<SelectableItemModel<UserModel>>();
            foreach (var user in Users)
            {
                bool addUser = true;
                if (RolesFilters.Any(stf => stf.IsSelected))
                {
                    // HasFlag lets a user holding several roles match when any one selected role's
                    // flag is present.
                    if (!RolesFilters.Any(stf => user.Item.Roles.HasFlag((RolesEnum)stf.Value) && stf.IsSelected))
                        addUser = false;
                    else
                        addUser = true;
                }
                if (addUser)
                {
                    if (ActiveFilters.Any(scf => scf.IsSelected))
                    {
                        if (!ActiveFilters.Any(scf => (Convert.ToBoolean(scf.Value) == user.Item.Active) && scf.IsSelected))
                            addUser = false;
                        else
                            addUser = true;
                    }
                }
                if (addUser)
                    onlyFilteredUsers.Add(user);
            }
            // A non-empty search is reapplied to the new filtered set; otherwise the filtered set
            // is shown as is.
            if (!string.IsNullOrWhiteSpace(SearchString))
                Search(SearchString);
            else
                FilteredUsers = onlyFilteredUsers;
        }

        /// <summary>
        /// If no filter has run yet, it first snapshots the current FilteredUsers as the base.
        /// Matching is a case-insensitive substring test on Name, Login and, when not null,
        /// DomainName, so "adm" matches the login "Admin2".
        /// </summary>
        private void Search(string searchLine)
        {
            if (onlyFilteredUsers == null)
            {
                onlyFilteredUsers = new ObservableCollection<SelectableItemModel<UserModel>>();
                foreach (var item in FilteredUsers)
                    onlyFilteredUsers.Add(item);
            }
            // The new empty collection is assigned before it is filled, so its setter announces a
            // count of 0. That is why UsersCount is raised again at the end.
            FilteredUsers = new ObservableCollection<SelectableItemModel<UserModel>>();
            if (string.IsNullOrWhiteSpace(searchLine))
            {
                foreach (var user in onlyFilteredUsers)
                    FilteredUsers.Add(user);
            }
            else
            {
                var searchLineF = searchLine.ToLower();
                foreach (var user in onlyFilteredUsers)
                {
                    if (user.Item.Name.ToLower().Contains(searchLineF) || user.Item.Login.ToLower().Contains(searchLineF) || (user.Item.DomainName != null && user.Item.DomainName.ToLower().Contains(searchLineF)))
                        FilteredUsers.Add(user);
                }
            }
            this.RaisePropertyChanged("UsersCount");
        }

        public void CreateReport()
        {
            // Only ticked users that are still visible go into the report; a ticked user hidden by
            // a filter or the search is left out.
            SelectedUsers = new ObservableCollection<SelectableItemModel<UserModel>>(FilteredUsers.Where(s => s.IsSelected == true));

            if (SelectedUsers.Count != 0)
            {
                var reportDate = DateTime.Now;
                var text = "";

                // The styles grey the header and total cells and add cell padding. The caption
                // carries the report time in the general "G" format.
                var style = new HtmlStyle();
                style.ElementsStyles.Add("th", "background-color: lightgray; word-break: break-word; padding: 3pt;");
                style.ElementsStyles.Add("td", "padding: 3pt;");
                style.ElementsStyles.Add("caption", "margin-bottom: 10;");
                style.ClassesStyles.Add("total", "background-color: lightgray; font-weight: bold;");
                text += HtmlGenerator.InitHtml(App.StringResourcesService["usersReport"], style.GetHtmlStyle());
                var table = new HtmlTable()
                {
                    Border = 1,
                    Caption = $"<strong>{string.Format(App.StringResourcesService["usersReportForDate"], reportDate.ToString("G"))}</strong>"
                };
                HtmlTableRow row = new HtmlTableRow(true);
                row.Cells.Add(new HtmlTableCell("№"));
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["name"]));
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["login"]));
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["domain"]));
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["roles"]));
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["activity"]));
                table.Rows.Add(row);
                int i = 0;
                foreach (var user in SelectedUsers)
                {
                    // Row numbers start at 1 and follow the order of FilteredUsers; activity uses
                    // the same localized words as the activity filters.
                    var newRow = new List<string>
                    {
                        (++i).ToString(),
                        user.Item.Name,
                        user.Item.Login,
                        user.Item.DomainName,
                        user.Item.RolesStr,
                        user.Item.Active ? App.StringResourcesService["activeM"] : App.StringResourcesService["inactiveM"]
                    };
                    table.AddRow(newRow, false);
                }
                // The closing row holds the total label and the number of selected users, both
                // with the bold grey "total" class.
                table.AddRow(new List<HtmlTableCell>()
                {
                    new HtmlTableCell(App.StringResourcesService["totlUsers"], 6, "total"),
                    new HtmlTableCell(SelectedUsers.Count.ToString(), styleClass: "total")
                });
                table.Style = "border-collapse: collapse; width: 100%;";
                text += table.GetHtmlTable();
                text += HtmlGenerator.CloseHtml();
                // The save is queued on the shell service, so CreateReport returns before any
                // dialog appears or any file is written.
                SaveFileAsync(text);
            }
            else
            {
                // Every ending path of report creation, including this one, restores the arrow
                // cursor and sets CanCreateReport back to true.
                UserControl.Cursor = new Cursor(StandardCursorType.Arrow);
                CanCreateReport = true;
                MB.ShowAsync(App.StringResourcesService["selectAtLeastOneUser"], App.StringResourcesService["usersReport"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The assignment inside All evaluates to true, so All never stops early and every visible
        /// user gets ticked; hidden users are untouched.
        /// </summary>
        public void CheckAllUsers() => FilteredUsers.All(s => s.IsSelected = true);

        public void UncheckAllUsers()
        {
            foreach (var user in FilteredUsers)
                user.IsSelected = false;
        }

        public void SaveFileAsync(string text)
        {
            App.ShellService.AddAction(async () =>
            {
                // The name joins the localized title, the current time with ':' and '/' replaced
                // by '_', and the chosen extension, so a time of 10:05:00 becomes 10_05_00.
                string initFileName = $"{App.StringResourcesService["usersReport"]}_{DateTime.Now.ToString().Replace(':', '_').Replace('/', '_')}.{SelectedFormat.FormatString}";
                string result;
                // With the dialog turned off, the file goes to a folder named by the "reports"
                // resource, resolved against the current directory.
                if (App.ConfigurationService.Report_ShowSaveDialog)
                {
                    SaveFileDialog saveDialog = new SaveFileDialog()
                    {
                        Title = App.StringResourcesService["usersReport"],
                        InitialFileName = initFileName
                    };
                    saveDialog.Filters.Add(new FileDialogFilter
                    {
                        Name = SelectedFormat.FormatString + " report file (*." + SelectedFormat.FormatString + ")",
                        Extensions = { SelectedFormat.FormatString ?? "" }
                    });
                    // result stays null if the dialog throws, and a null result skips writing, the
                    // messages and Close.
                    result = null;
                    try
                    {
                        result = await saveDialog.ShowAsync(App.MainWindow);
                    }
                    catch { UserControl.Cursor = new Cursor(StandardCursorType.Arrow); CanCreateReport = true; MB.ShowAsync(App.StringResourcesService["cantSaveInWindows"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error); }

                }
                else
                {
                    result = App.StringResourcesService["reports"] + "/";
                    result = System.IO.Path.GetFullPath(result) + initFileName;
                }
                if (result != null)
                {
                    // Strips the file name from the full path to leave the folder, which is
                    // created when missing.
                    string folderPath = result.Replace(Path.GetFileName(result), "");
                    try
                    {
                        if (!System.IO.Directory.Exists(folderPath))
                            System.IO.Directory.CreateDirectory(folderPath);
                        // Only pdf goes through a conversion; html and xls both write the HTML
                        // text unchanged.
                        if (SelectedFormat.FormatString == "pdf")
                            CreatePDF(result, text);
                        else
                            File.WriteAllText(result, text);
                    }
                    catch (Exception ex)
                    {
                        App.LogService.Print(ex);
                        UserControl.Cursor = new Cursor(StandardCursorType.Arrow);
                        CanCreateReport = true;
                        MB.ShowAsync(ex.Message, App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    UserControl.Cursor = new Cursor(StandardCursorType.Arrow);
                    CanCreateReport = true;
                    MB.ShowAsync(App.StringResourcesService["reportSaved"], App.StringResourcesService["usersReport"], MessageBoxButton.OK, MessageBoxImage.Information);
                    // On Windows, Explorer opens with the saved file highlighted. Elsewhere it
                    // tries to start the folder path, and a failure there is only logged.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        string argument = @" /select, """ + result + @"""";
                        Process.Start("explorer.exe", argument);
                    }
                    else
                    {
                        try
                        {
                            Process.Start(folderPath);
                        }
                        catch (Exception e)
                        {
                            App.LogService.Print(e);
                        }
                    }
                    // The window closes only after a successful save.
                    Close();
                }
            });
        }
        /// <summary>
        /// Renders the HTML as a colour, landscape A4Plus PDF with a page-number header. The
        /// converter is disposed only after a successful Convert, and conversion or write errors
        /// reach the catch in SaveFileAsync.
        /// </summary>
        public void CreatePDF(string result, string text)
        {
            var converter = new WkHtmlToPdfDotNet.BasicConverter(new WkHtmlToPdfDotNet.PdfTools());
            var doc = new WkHtmlToPdfDotNet.HtmlToPdfDocument()
            {
                GlobalSettings =
                {
                    ColorMode = WkHtmlToPdfDotNet.ColorMode.Color,
                    Orientation = WkHtmlToPdfDotNet.Orientation.Landscape,
                    PaperSize = WkHtmlToPdfDotNet.PaperKind.A4Plus
                },
                Objects =
                {
                    new WkHtmlToPdfDotNet.ObjectSettings()
                    {
                        PagesCount = true,
                        HtmlContent = text,
                        WebSettings = { DefaultEncoding = "utf-8" },
                        HeaderSettings =
                        {
                            FontSize = 9,
                            Right = "Page [page] of [toPage]",
                            Line = true,
                            Spacing = 2.812
                        }
                    }
                }
            };
            byte[] pdf = converter.Convert(doc);
            converter.Dispose();
            File.WriteAllBytes(result, pdf);
        }

        /// <summary>
        /// Assumes UserControl, when set, is a UsersReportWindow.
        /// </summary>
        public void Close()
        {
            if (UserControl != null)
                (UserControl as UsersReportWindow).Close();
        }
    }
}
