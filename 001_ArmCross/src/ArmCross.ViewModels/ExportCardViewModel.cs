/*
 * Builds a site card PDF from a DataSet. The constructor keeps the data and restores the last
 * compiler and checker from authors.json. The window then edits those names, two footer lines,
 * opt-in device and domain user lists, and a hand-made list of responsibles. On OK, CreateReport
 * saves the authors, rebuilds a working copy of the data and writes the authors, responsibles and
 * footer into its SiteCard and Responsibles tables. It then fills the FastReport template and asks
 * where to save the PDF. Add, Delete and Cancel edit that list or close whichever Window the view
 * assigned to UserControl.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using Avalonia.Controls;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Services.ConfigurationService;
using ArmCross.Services.ConfigurationService.ISavers;
using ArmCross.Views.SiteCard;
using FastReport.Export.PdfSimple;
using DynamicData;
using FastReport;
using ReactiveUI;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ArmCross.ViewModels
{
    public class ExportCardViewModel : ViewModelBase
    {
        /// <summary>
        /// Working data handed to the report. CreateReport rebuilds it from _DSSource before every
        /// export.
        /// </summary>
        private DataSet _DS;
        /// <summary>
        /// Copy of the data as first received, taken on the first export so that later exports
        /// start from it rather than from rows added earlier.
        /// </summary>
        private DataSet _DSSource;
        /// <summary>
        /// Site name, inserted into the suggested PDF file name.
        /// </summary>
        private string name;

        private string _BottomString1;
        public string BottomString1
        {
            get => _BottomString1;
            set => this.RaiseAndSetIfChanged(ref _BottomString1, value);
        }

        private string _BottomString2;
        public string BottomString2
        {
            get => _BottomString2;
            set => this.RaiseAndSetIfChanged(ref _BottomString2, value);
        }

        private string checkerPosition;
        public string CheckerPosition
        {
            get => checkerPosition;
            set => this.RaiseAndSetIfChanged(ref checkerPosition, value);
        }

        private string checkerName;
        public string CheckerName
        {
            get => checkerName;
            set => this.RaiseAndSetIfChanged(ref checkerName, value);
        }

        private string compilerPosition;
        public string CompilerPosition
        {
            get => compilerPosition;
            set => this.RaiseAndSetIfChanged(ref compilerPosition, value);
        }

        private string compilerName;
        public string CompilerName
        {
            get => compilerName;
            set => this.RaiseAndSetIfChanged(ref compilerName, value);
        }

        /// <summary>
        /// When set, CreateReport appends every entry of deviceUsers as a Responsibles row.
        /// </summary>
        private bool addDeviceUsers;

        public bool AddDeviceUsers
        {
            get => addDeviceUsers;
            set => this.RaiseAndSetIfChanged(ref addDeviceUsers, value);
        }

        /// <summary>
        /// When set, CreateReport appends every entry of domainUsers as a Responsibles row.
        /// </summary>
        private bool addDomainUsers;

        public bool AddDomainUsers
        {
            get => addDomainUsers;
            set => this.RaiseAndSetIfChanged(ref addDomainUsers, value);
        }

        private Responsible _SelectedResponsible;

        public Responsible SelectedResponsible
        {
            get { return _SelectedResponsible; }
            set { this.RaiseAndSetIfChanged(ref _SelectedResponsible, value); }
        }

        private ObservableCollection<Responsible> _Responsibles;
        public ObservableCollection<Responsible> Responsibles
        {
            get { return _Responsibles; }
            set { this.RaiseAndSetIfChanged(ref _Responsibles, value); }
        }

        /// <summary>
        /// Reads and writes authors.json for both LoadAuthors and SaveAuthors.
        /// </summary>
        private IFileSaver fileSaver;

        public IReactiveCommand OkCommand { get; set; }
        public IReactiveCommand CancelCommand { get; set; }
        public IReactiveCommand AddCommand { get; set; }
        public IReactiveCommand DeleteCommand { get; set; }

        /// <summary>
        /// Read by FillDomainUsers, and only when AddDomainUsers is on.
        /// </summary>
        public List<UserModel> domainUsers;

        /// <summary>
        /// Read by FillDeviceUsers, and only when AddDeviceUsers is on.
        /// </summary>
        public ObservableCollection<DeviceUserModel> deviceUsers;

        public ExportCardViewModel(DataSet ds, string siteName)
        {
            // The saver must exist before LoadAuthors, which reads through it. Loaded names land
            // in the author properties before the view binds. Responsibles starts empty for each
            // window.
            fileSaver = new TextFileSaver("authors.json");
            LoadAuthors();
            _DS = ds;
            name = siteName;
            Responsibles = new ObservableCollection<Responsible>();

            OkCommand = ReactiveCommand.Create(CreateReport);
            CancelCommand = ReactiveCommand.Create(Cancel);
            AddCommand = ReactiveCommand.Create(AddAsync);
            DeleteCommand = ReactiveCommand.Create(Delete);
        }

        /// <summary>
        /// Overwrites the author columns of the first SiteCard row, so that table must hold at
        /// least one row with these four columns.
        /// </summary>
        private void FillAuthors(DataSet ds)
        {
            DataTable table = ds.Tables["SiteCard"];
            table.Rows[0]["CompilerName"] = CompilerName;
            table.Rows[0]["CompilerPosition"] = CompilerPosition;
            table.Rows[0]["CheckerName"] = CheckerName;
            table.Rows[0]["CheckerPosition"] = CheckerPosition;
        }

        /// <summary>
        /// Adds one Responsibles row per device user, putting its Comment into the Contacts column.
        /// </summary>
        private void FillDeviceUsers(DataSet ds)
        {
            DataTable table = ds.Tables["Responsibles"];
            foreach (var item in deviceUsers)
            {
                DataRow row = table.NewRow();
                row["Name"] = item.Name;
                row["Phone"] = item.Phone;
                row["Contacts"] = item.Comment;
                table.Rows.Add(row);
            }
        }

        /// <summary>
        /// Works like FillDeviceUsers for domain users, taking the phone text from PhoneStr.
        /// </summary>
        private void FillDomainUsers(DataSet ds)
        {
            DataTable table = ds.Tables["Responsibles"];
            foreach (var item in domainUsers)
            {
                DataRow row = table.NewRow();
                row["Name"] = item.Name;
                row["Phone"] = item.PhoneStr;
                row["Contacts"] = item.Contacts;
                table.Rows.Add(row);
            }
        }

        /// <summary>
        /// Stores the current compiler and checker as JSON so the next window opens with them. Null
        /// names or positions are left out by the Author attributes.
        /// </summary>
        private void SaveAuthors()
        {
            Authors authors = new Authors();
            authors.Checker = new Author { Name = CheckerName, Position = CheckerPosition };
            authors.Compiler = new Author { Name = CompilerName, Position = CompilerPosition };

            string jsonString = JsonConvert.SerializeObject(authors);
            fileSaver.SaveData(jsonString);
        }

        private void LoadAuthors()
        {
            // Without the file nothing is loaded and the four author properties stay null.
            if (!File.Exists("authors.json"))
                return;
            string jsonString = fileSaver.GetData();
            var settings = new JsonSerializerSettings
            {
                DefaultValueHandling = DefaultValueHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore
            };
            // Null and default JSON values are skipped. A missing Compiler or Checker leaves its
            // pair unchanged, and a malformed file is only logged, so the window still opens.
            try
            {
                var authors = JsonConvert.DeserializeObject<Authors>(jsonString, settings);
                if (authors != null)
                {
                    if (authors.Compiler != null)
                    {
                        CompilerName = authors.Compiler.Name;
                        CompilerPosition = authors.Compiler.Position;

                    }
                    if (authors.Checker != null)
                    {
                        CheckerName = authors.Checker.Name;
                        CheckerPosition = authors.Checker.Position;
                    }
                }
            }
            catch(Exception e)
            {
                App.LogService.Print($"Exception on export card: {e}", canPrint: true);
            }
        }

        private async void CreateReport()
        {
            try
            {
                // Authors are saved first, so they persist even if the export later fails or the
                // save dialog is cancelled.
                SaveAuthors();

                // The first run keeps an unmodified copy, and every run starts _DS from it.
                // Pressing OK again after cancelling the dialog therefore does not duplicate the
                // responsibles added the first time.
                _DSSource ??= _DS.Copy();
                _DS = _DSSource.Copy();
                if (AddDeviceUsers)
                    FillDeviceUsers(_DS);
                if (AddDomainUsers)
                    FillDomainUsers(_DS);
                // Rows.Add with values fills columns by position, so the Responsibles table's
                // first three columns must be name, phone and contacts in that order.
                foreach (var r in Responsibles)
                    _DS.Tables["Responsibles"].Rows.Add(r.Name, r.Phone, r.Contacts);

                Report rep = new Report();
                FillAuthors(_DS);
                FillBottomString(_DS);

                rep.RegisterData(_DS);
                rep.Load("Assets/ReportTemplates/CardTemplate.frx");
                // Prepare builds the pages from the registered tables, and the prepared report is
                // also written to prepared.fpx in the working directory.
                rep.Prepare();
                rep.SavePrepared("prepared.fpx");
                PDFSimpleExport pdfExport = new PDFSimpleExport();

                SaveFileDialog saveDialog = new SaveFileDialog();
                saveDialog.Title = "Сохранить карточку ...";
                saveDialog.Filters.Add(new FileDialogFilter() { Name = "PDF report file (*.pdf)", Extensions = { "pdf" } });

                // The dialog opens in a localized subfolder of the working directory, which is
                // created on first use.
                string path = Path.Combine(System.IO.Directory.GetCurrentDirectory(), App.StringResourcesService["card"]);
                if (!System.IO.Directory.Exists(path))
                    System.IO.Directory.CreateDirectory(path);
                saveDialog.Directory = path;

                // The current DateTime's text form can contain ':' and '/'. For example, a time
                // part of 10:15:00 becomes 10_15_00 after the replacements below.
                saveDialog.InitialFileName = $"{string.Format(App.StringResourcesService["siteXunderscore"], name)}_{DateTime.Now}.pdf";

                // Заменяет необходимые символы на пустой символ, чтобы можно было его сохранить.
                saveDialog.InitialFileName = saveDialog.InitialFileName.Replace(':', '_').Replace('/', '_').Replace("\"", "''")
                    .Replace("*", "").Replace("<", "").Replace(">", "").Replace("|", "").Replace("?", "");
                // A null result means the user closed the dialog. Nothing is exported and the
                // window stays open for another try.
                var result = await saveDialog.ShowAsync(UserControl as Window);
                if (result != null)
                {
                    // An empty path falls back to the localized card name plus .pdf, which is
                    // relative to the working directory.
                    if (result == "")
                        result = App.StringResourcesService["card"] + ".pdf";
                    pdfExport.Export(rep, result);
                    await MessageBoxControl.MB.Show(App.StringResourcesService["exportComplete"], App.StringResourcesService["info"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as ExportCardWindow);
                    // The window closes only after a successful export and the confirmation box.
                    if (UserControl is Window w)
                        w.Close();
                }
            }
            catch(Exception e)
            {
                // Any failure, from a missing table to the PDF write, shows an error box without
                // waiting for it and logs the exception. The window stays open.
                _ = MessageBoxControl.MB.Show(App.StringResourcesService["errorWhileCardExport"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as ExportCardWindow);
                App.LogService.Print($"Exception on export card: {e}", canPrint: true);
            }
        }


        private bool _AddTextEnabled;
        public bool AddTextEnabled
        {
            get { return _AddTextEnabled; }
            set { this.RaiseAndSetIfChanged(ref _AddTextEnabled, value); }
        }

        /// <summary>
        /// Joins the two footer lines with a newline into the first SiteCard row. A null line adds
        /// no text.
        /// </summary>
        private void FillBottomString(DataSet dS)
        {
            dS.Tables["SiteCard"].Rows[0]["BottomString"] = BottomString1 + "\n" + BottomString2;
        }

        /// <summary>
        /// Opens the add dialog modally over this window and appends its Result only when the
        /// dialog reports Success.
        /// </summary>
        private async Task AddAsync()
        {
            var AddResponsibleViewModel = new AddResponsibleViewModel();
            var AddResponsibleWindow = new AddResponsibleWindow();
            AddResponsibleWindow.DataContext = AddResponsibleViewModel;
            AddResponsibleViewModel.UserControl = AddResponsibleWindow;

            await AddResponsibleWindow.ShowDialog(UserControl as Window);
            if (AddResponsibleWindow.Success)
            {
                Responsibles.Add(AddResponsibleWindow.Result);
            }
        }

        private void Delete()
        {
            // With no selection, nothing is removed.
            if (SelectedResponsible != null)
            {
                Responsibles.Remove(SelectedResponsible);
            }
        }

        private void Cancel()
        {
            // Closes only when the view assigned a Window to UserControl.
            if (UserControl is Window w)
            {
                w.Close();
            }
        }
    }

    /// <summary>
    /// JSON shape of authors.json. Null members are omitted on write, and LoadAuthors skips them on
    /// read.
    /// </summary>
    public class Authors
    {
        [JsonProperty("Compiler", NullValueHandling = NullValueHandling.Ignore)]
        public Author? Compiler { get; set; }

        [JsonProperty("Checker", NullValueHandling = NullValueHandling.Ignore)]
        public Author? Checker { get; set; }
    }

    public class Author
    {
        [JsonProperty("Name", NullValueHandling = NullValueHandling.Ignore)]
        public string? Name { get; set; }

        [JsonProperty("Position", NullValueHandling = NullValueHandling.Ignore)]
        public string? Position { get; set; }
    }
}
