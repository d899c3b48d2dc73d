/*
 * Builds an HTML table showing the GSM and Ethernet channel state of every device at the sites the
 * operator ticks, then saves it as html, xls or pdf. Sites wraps each site of DataService.Sites
 * once. FilteredSites is rebuilt from Sites whenever SearchString changes, and the tick, untick
 * and report methods act only on that filtered subset. CreateReport disables CanCreateReport,
 * builds the HTML and passes it to SaveFileAsync. SaveFileAsync queues a UI action that re-enables
 * the button, writes the file (through CreatePDF for pdf, otherwise the HTML text as is), opens
 * the folder and closes the window.
 */
using Avalonia.Controls;
using ArmCross.Models;
using ArmCross.Models.SelectableItemModel;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.HtmlUtils;
using ArmCross.Views.Reports;
using System.Diagnostics;
using ArmCross.Models.ReportFileModel;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Отчёт о состоянии каналов связи (GSM, Ethernet) устройств выбранных объектов на текущий момент
    /// </summary>
    public class ChannelStatusReportViewModel : ViewModelBase
    {
        private ObservableCollection<SelectableItemModel<SiteModel>> filteredSites;
        private ReportFileModel selectedFormat;
        private bool canCreateReport;
        private string searchString;
        public ObservableCollection<SelectableItemModel<SiteModel>> Sites { get; set; }
        /// <summary>
        /// Raises SitesCount here as well, because that count is computed from this collection and
        /// has no setter of its own to raise it.
        /// </summary>
        public ObservableCollection<SelectableItemModel<SiteModel>> FilteredSites { get => filteredSites; set { this.RaiseAndSetIfChanged(ref filteredSites, value); this.RaisePropertyChanged(nameof(SitesCount)); } }
        /// <summary>
        /// Counts the filtered sites, not the ticked ones.
        /// </summary>
        public string SitesCount => FilteredSites.Count.ToString();
        public ReportFileModel SelectedFormat { get => selectedFormat; set => this.RaiseAndSetIfChanged(ref selectedFormat, value); }
        public bool CanCreateReport { get => canCreateReport; set => this.RaiseAndSetIfChanged(ref canCreateReport, value); }
        public string SearchString
        {
            get => searchString;
            set
            {
                // Search runs on every set, even when the value is unchanged; a null value
                // searches for "", which matches every site.
                this.RaiseAndSetIfChanged(ref searchString, value);
                Search(value);
            }
        }

        /// <summary>
        /// Each entry pairs a display name with the extension that SaveFileAsync uses for the file
        /// name, the dialog filter and the choice of the pdf branch.
        /// </summary>
        public ObservableCollection<ReportFileModel> Format { get; set; } = new ObservableCollection<ReportFileModel>(new List<ReportFileModel>()
        {
            new ReportFileModel(App.StringResourcesService["htmlFormat"], "html"),
            new ReportFileModel(App.StringResourcesService["xlsFormat"], "xls"),
            new ReportFileModel(App.StringResourcesService["pdfFormat"], "pdf"),
        });

        public ChannelStatusReportViewModel()
        {
            // The wrappers are created once and FilteredSites holds these same objects, so ticks
            // survive a search that hides and then shows a site again.
            Sites = new ObservableCollection<SelectableItemModel<SiteModel>>(App.DataService.Sites
                .Select(site => new SelectableItemModel<SiteModel> { IsSelected = false, Item = site, IsVisible = true }));
            FilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>(Sites);
            SelectedFormat = Format.FirstOrDefault();
            CanCreateReport = true;
        }

        private void Search(string searchLine)
        {
            // The name is compared case-insensitively; the id and the device account numbers are
            // compared as their ToString text, so typing "12" matches site 4123 and a device with
            // account 120.
            var lowSearchLine = searchLine?.ToLower() ?? "";
            FilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>(Sites.Where(site => site.Item.Name.ToLower().Contains(lowSearchLine)
                || site.Item.Id.ToString().Contains(lowSearchLine) || site.Item.Devices.Any(d => d.Account.ToString().Contains(lowSearchLine))));
        }

        /// <summary>
        /// Ticks only the sites the current search shows.
        /// </summary>
        public void CheckAllSites()
        {
            foreach (var site in FilteredSites)
                site.IsSelected = true;
        }

        /// <summary>
        /// Unticks only the sites the current search shows; hidden ones keep their ticks.
        /// </summary>
        public void UncheckAllSites()
        {
            foreach (var site in FilteredSites)
                site.IsSelected = false;
        }

        // потеря канала (класс 7, причина 1, датчик 0x15 GSM / 0x16 Ethernet) или устройство не в сети, как в карточке объекта
        private static string ChannelState(DeviceModel device, int detector, string channel)
        {
            // An offline device counts as lost on both channels. The resource key is the channel
            // plus the state, e.g. "gsm" and a lost channel give "gsmOffline".
            var lost = !device.IsOnline || device.Affects.Any(a => a.Class == 0x7 && a.Reason == 0x1 && a.Detector == detector && a.Active == 1);
            return App.StringResourcesService[channel + (lost ? "Offline" : "Online")];
        }

        public void CreateReport()
        {
            // Only ticked sites still in the current filter are reported; a ticked site hidden by
            // the search is left out.
            var selectedSites = FilteredSites.Where(s => s.IsSelected).ToList();
            // Returns before CanCreateReport is cleared, so the button stays enabled after this
            // message.
            if (selectedSites.Count == 0)
            {
                MessageBoxControl.MB.ShowAsync(App.StringResourcesService["selectAtLeastOneSite"], App.StringResourcesService["channelStatusReport"],
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Stays false until the queued action in SaveFileAsync finishes the dialog step, where
            // it is set back to true.
            CanCreateReport = false;
            var style = new HtmlStyle();
            style.ElementsStyles.Add("th", "background-color: lightgray; word-break: break-word; padding: 3pt;");
            style.ElementsStyles.Add("td", "padding: 3pt;");
            style.ElementsStyles.Add("caption", "margin-bottom: 10;");
            style.ClassesStyles.Add("total", "background-color: lightgray; font-weight: bold;");
            string html = HtmlGenerator.InitHtml(App.StringResourcesService["channelStatusReport"], style.GetHtmlStyle());
            // The caption carries the current local time in the general "G" format.
            var table = new HtmlTable { Border = 1, Caption = "<strong>" + string.Format(App.StringResourcesService["channelStatusReportForDate"], DateTime.Now.ToString("G")) + "</strong>" };
            var row = new HtmlTableRow(true);
            // Six header columns, in the same order as the cells of each data row below.
            foreach (var key in new[] { "sequentialNumberShort", "cnSlash", "designation", "device", "gsmChannel", "lanChannel" })
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService[key], false));
            table.Rows.Add(row);

            // The number grows once per device, not per site: a site with three devices takes
            // three consecutive numbers, and a site with no devices adds no row.
            var siteNum = 0;
            foreach (var site in selectedSites)
                foreach (var device in site.Item.Devices)
                    table.AddRow(new List<string> { ++siteNum + "", site.Item.IndividualNumber, site.Item.Name, device.Name,
                        ChannelState(device, 0x15, "gsm"), ChannelState(device, 0x16, "lan") }, false);
            // The total counts the selected sites, including those without devices, so it can
            // differ from the last row number.
            table.AddRow(new List<HtmlTableCell>{
                new HtmlTableCell(App.StringResourcesService["totlSites"], 5, "total"),
                new HtmlTableCell(selectedSites.Count.ToString(), false, 0, "total") });
            table.Style = "border-collapse: collapse; width: 100%;";
            html += table.GetHtmlTable();
            html += HtmlGenerator.CloseHtml();
            // Saving is queued on ShellService, so CreateReport returns before the file is
            // written.
            SaveFileAsync(html);
        }

        public void SaveFileAsync(string text)
        {
            App.ShellService.AddAction(new Action(async () =>
            {
                // Replaces ':' and '/' in the current time so the text fits in a file name, e.g.
                // "10:05:00" becomes "10_05_00".
                string initFileName = $"{App.StringResourcesService["channelStatusReport"]}_{DateTime.Now.ToString().Replace(':', '_').Replace('/', '_')}.{SelectedFormat.FormatString}";
                string result;
                if (App.ConfigurationService.Report_ShowSaveDialog)
                {
                    var saveDialog = new SaveFileDialog
                    {
                        Title = App.StringResourcesService["channelStatusReportSaving"],
                        InitialFileName = initFileName
                    };
                    saveDialog.Filters.Add(new FileDialogFilter
                    {
                        Name = SelectedFormat.FormatString + " report file (*." + SelectedFormat.FormatString + ")",
                        Extensions = { SelectedFormat.FormatString ?? "" }
                    });
                    try
                    {
                        // The window is passed as the dialog's owner. A cancelled dialog gives
                        // null, which skips saving below but still re-enables the button.
                        result = await saveDialog.ShowAsync(UserControl as Window);
                    }
                    catch
                    {
                        // If the dialog throws, the button is re-enabled here, because the line
                        // that re-enables it after the dialog is not reached.
                        CanCreateReport = true;
                        MessageBoxControl.MB.ShowAsync(App.StringResourcesService["cantSaveInWindows"], App.StringResourcesService["error"],
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                    result = Path.GetFullPath(App.StringResourcesService["reports"] + "/") + initFileName;
                CanCreateReport = true;
                if (result != null)
                {
                    // Removes the file name from the path to get the folder, which is created if
                    // missing and opened after saving.
                    var folderPath = result.Replace(Path.GetFileName(result), "");
                    try
                    {
                        System.IO.Directory.CreateDirectory(folderPath);
                        // Only pdf goes through the converter; html and xls both receive the HTML
                        // text.
                        if (SelectedFormat.FormatString == "pdf")
                            CreatePDF(result, text);
                        else
                            File.WriteAllText(result, text);
                    }
                    catch (Exception ex)
                    {
                        // Logs the error and returns without closing, so the window stays open for
                        // another try.
                        App.LogService.Print(ex);
                        MessageBoxControl.MB.ShowAsync(ex.Message, App.StringResourcesService["error"],
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    MessageBoxControl.MB.ShowAsync(App.StringResourcesService["reportSaved"], App.StringResourcesService["channelStatusReport"],
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    try
                    {
                        // Opens the folder with the shell; a failure here is only logged, since
                        // the file is already saved.
                        Process.Start(new ProcessStartInfo(folderPath) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        App.LogService.Print(ex);
                    }
                    // Reached only after a successful save; after a cancel (null result) the
                    // window stays open.
                    Close();
                }
            }));
        }

        public void CreatePDF(string result, string text)
        {
            // An exception from Convert or from the write reaches the catch in SaveFileAsync,
            // which logs it and shows it.
            var converter = new WkHtmlToPdfDotNet.BasicConverter(new WkHtmlToPdfDotNet.PdfTools());
            var doc = new WkHtmlToPdfDotNet.HtmlToPdfDocument
            {
                GlobalSettings = {
                    ColorMode = WkHtmlToPdfDotNet.ColorMode.Color,
                    Orientation = WkHtmlToPdfDotNet.Orientation.Landscape,
                    PaperSize = WkHtmlToPdfDotNet.PaperKind.A4Plus,
                },
                Objects =
                {
                    new WkHtmlToPdfDotNet.ObjectSettings
                    {
                        // The page count is what the header's [toPage] placeholder shows.
                        PagesCount = true,
                        HtmlContent = text,
                        WebSettings = { DefaultEncoding = "utf-8" },
                        HeaderSettings = { FontSize = 9, Right = "Page [page] of [toPage]", Line = true, Spacing = 2.812 }
                    }
                }
            };

            // The whole PDF is built in memory, then written in one call.
            byte[] pdf = converter.Convert(doc);
            converter.Dispose();
            File.WriteAllBytes(result, pdf);
        }

        /// <summary>
        /// Does nothing when the view is not a ChannelStatusReportWindow.
        /// </summary>
        public void Close()
        {
            (UserControl as ChannelStatusReportWindow)?.Close();
        }
    }
}
