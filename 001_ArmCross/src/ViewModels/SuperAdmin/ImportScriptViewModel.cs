/*
 * Lets the user pick several script files and imports them one at a time, checking each locally
 * and waiting for the server's reply before moving to the next. AddScripts resets the shared state
 * (Files, FilesCount, FileInd, errorFiles) and calls CheckFile on the first file. CheckFile either
 * rejects a file and moves on at once, or sends it and returns. When the LIBRARY_SCRIPT_IMPORT
 * response arrives, the handler records any server error and moves on. After the last file,
 * ImportDone adds error rows to the grid and shows a summary.
 */
using Avalonia.Controls;
using ArmCross.Services;
using ArmCross.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using System;
using System.Collections.Generic;
using System.IO;
using ReactiveUI;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using Avalonia.Controls.Primitives;
using System.Linq;
using ArmCross.Services.ResponseService;
using ArmCross.ViewModels;
using ArmCross.Models.FileModel;
using ArmCross.Utils.ErrorHandler;

namespace ArmCross.ViewModels.SuperAdmin
{
    public class ImportScriptViewModel : ViewModelBase
    {
        /// <summary>
        ///      Основное: возможность открыть файлы и импортировать скрипты в базу данных
        /// </summary>
        private int fileInd;
        private int filesCount;
        private List<string> files;

        private string message;

        /// <summary>
        /// Null until the first AddScripts. Entries are plain paths, or a path followed by the
        /// server's error text for files the server rejected.
        /// </summary>
        private List<string> errorFiles;

        private int importProgress = 0;

        private ObservableCollection<FileModel> _fileItems = new ObservableCollection<FileModel>();
        private bool sendingVisibility = false;

        private bool buttonActivity = true;

        public ImportScriptViewModel()
        {
            UserControlChanged += ImportScriptViewModel_UserControlChanged;
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        /// <summary>
        /// Only unsubscribes itself once a view is attached; no other setup happens here.
        /// </summary>
        private void ImportScriptViewModel_UserControlChanged(object sender, EventArgs e)
        {
            if ((sender as ImportScriptViewModel)?.UserControl != null)
            {
                UserControlChanged -= ImportScriptViewModel_UserControlChanged;
            }
        }

        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case "LIBRARY_SCRIPT_IMPORT":
                    App.ShellService.AddAction(() =>
                    {
                        // Ignores responses that arrive before any import has started, and
                        // responses after ImportDone has moved FileInd past the last file.
                        if (errorFiles == null || FileInd >= FilesCount)
                            return;
                        // A negative Result is a server error. Its text comes from ErrorHandler,
                        // and the import still moves past that file.
                        if (response.Result < 0)
                        {
                            errorFiles.Add(Files[FileInd] + " - " + ErrorHandler.GetErrorMessage(response.Result));
                        }
                        // Example with three files: a response at FileInd 2 finishes the import,
                        // while at 0 or 1 the next file is checked, which sends the next request.
                        if (FileInd <= FilesCount - 1)
                        {
                            if (FileInd == FilesCount - 1)
                                ImportDone();
                            else
                            {
                                FileInd++;
                                CheckFile(Files[FileInd]);
                            }
                        }
                        
                    });
                    break;
                default: break;
            }
        }


        public int FileInd
        {
            get
            {
                return fileInd;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref fileInd, value);
            }
        }

        public int ImportProgress
        {
            get => importProgress;
            set => this.RaiseAndSetIfChanged(ref importProgress, value);
        }

        public int FilesCount
        {
            get
            {
                return filesCount;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref filesCount, value);
            }
        }

        public List<string> Files
        {
            get
            {
                return files;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref files, value);
            }
        }

        public ObservableCollection<FileModel> FileItems
        {
            get => _fileItems;
            set => this.RaiseAndSetIfChanged(ref _fileItems, value);
        }

        private DataGrid DataGrid
        {
            // Looks up the control named DataGrid on every access, so UserControl must already be
            // set and be a Control.
            get => ((Control)UserControl).FindControl<DataGrid>("DataGrid");
        }

        public bool SendingVisibility
        {
            get
            {
                return sendingVisibility;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref sendingVisibility, value);

                // Buttons are disabled for exactly as long as sending is shown.
                ButtonActivity = !sendingVisibility;
            }
        }

        public bool ButtonActivity
        {
            get
            {
                return buttonActivity;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref buttonActivity, value);
            }
        }

        /// <summary>
        /// Returns the chosen paths, or null when nothing is chosen or an exception occurs. A
        /// dialog failure shows an error box that is not awaited.
        /// </summary>
        private async Task<string[]> OpenScriptFile()
        {

            try
            {
                OpenFileDialog openDlg = new OpenFileDialog();
                openDlg.Title = App.StringResourcesService["fileSelection"];
                // Several files may be chosen; the first filter lists .sc files and the second
                // allows any file.
                openDlg.AllowMultiple = true;
                openDlg.Filters.Add(new FileDialogFilter { Name = "Script files (*.sc)", Extensions = { "sc" } });
                openDlg.Filters.Add(new FileDialogFilter { Name = "All files (*.*)", Extensions = { "*" } });

                string[] result = null;

                try
                {
                   result = await openDlg.ShowAsync(UserControl as Window);
                }
                catch
                {
                    MB.Show(
                        App.StringResourcesService["couldNotOpenFile"],
                        App.StringResourcesService["error"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Error,
                        UserControl as Window);
                }
                if (result != null && result.Length != 0)
                    return result;

                return null;
            }
            catch (Exception ex)
            {
                await MB.Show(
                    ex.Message,
                    App.StringResourcesService["error"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    UserControl as Window);
            }
            return null;

        }

        public async void AddScripts()
        {
            string[] path = await OpenScriptFile();

            if (path != null)
            {
                // All per-run state is replaced here, so a new selection starts again from the
                // first file with an empty error list; FileItems rows from earlier runs are kept.
                Files = path.ToList();
                FilesCount = Files.Count;
                FileInd = 0;
                ImportProgress = 0;

                errorFiles = new List<string>();

                if (FilesCount != 0)
                {
                    SendingVisibility = true;
                    CheckFile(Files[FileInd]);
                }
            }
        }


        /// <summary>
        /// Handles Files[FileInd]. Unreadable or non-JSON files, and scripts missing Uid, Source or
        /// a non-empty NameLang, go into errorFiles, and the next file is checked at once by a
        /// recursive call. A valid script is sent and the method returns, leaving the next step to
        /// the response handler.
        /// </summary>
        private void CheckFile(string file)
        {
            string json = string.Empty;
            string actual = App.StringResourcesService["isComplete"];
            JObject o = new JObject();
            try
            {
                using (FileStream fs = File.Open(@file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        json = sr.ReadToEnd();
                    }
                // Parsing into a JObject only checks that the text is a JSON object; the parsed
                // result is not used afterwards.
                o = JObject.Parse(json);
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex);
                errorFiles.Add(file);
                if (FileInd == FilesCount - 1)
                    ImportDone();
                else
                {
                    FileInd++;
                    CheckFile(Files[FileInd]);
                }
                return;
            }

            LibraryScriptModel script = JsonConvert.DeserializeObject<LibraryScriptModel>(json);

            if (string.IsNullOrWhiteSpace(script.Uid) || string.IsNullOrWhiteSpace(script.Source) || script.NameLang == null || script.NameLang?.Count == 0)
            {
                errorFiles.Add(file);
                if (FileInd == FilesCount - 1)
                    ImportDone();
                else
                {
                    FileInd++;
                    CheckFile(Files[FileInd]);
                }
            }

            else
            {
                // Tabs become spaces only in the sent text; the file on disk is unchanged.
                json = json.Replace("\t", " ");
                App.RequestService.AddScript(json);

                // The row gets the isComplete text as soon as the request is sent, before the
                // server has replied.
                CreateFileModel(file, actual);

                // Progress is the zero-based index of the sent file, for example 2 while the third
                // file is in flight.
                ImportProgress = fileInd;

                ScrollView();
            }
        }

        private void ImportDone()
        {
            // Moving FileInd to FilesCount makes the response handler ignore any later
            // LIBRARY_SCRIPT_IMPORT response.
            FileInd++;
            if (errorFiles.Count == 0)
            {
                if (FilesCount == 1)
                    message = App.StringResourcesService["importAllSuccess"];
                else
                    message = App.StringResourcesService["importFileSuccess"];
            }
            else // error
            {
                //для создания объектов, но необходим scrollview
                foreach (string file in errorFiles)
                {
                    // Error rows are added only here, after all files are done, with one row
                    // carrying the error text for each entry.
                    string actual = App.StringResourcesService["error"];
                    CreateFileModel(file, actual);
                    ScrollView();
                }

                message = App.StringResourcesService["importFileError"];
                // Each entry is prepended, so the list reads in reverse: errors a then b give "b"
                // :, then "a" :, then the importFileError text, each on its own line.
                foreach (var file in errorFiles)
                {
                    message = "\"" + file + "\" : \n" + message;
                }
            }

            // The summary box is queued through App.ShellService.AddAction, and SendingVisibility
            // is cleared without waiting for it.
            App.ShellService.AddAction(() => MB.Show(message, App.StringResourcesService["result"],
                       MessageBoxButton.OK, MessageBoxImage.Information, UserControl as Window));
            SendingVisibility = false;
        }

        private void CreateFileModel(string Name, string Actual)
        {
            int count = FileItems.Count;

            FileModel fileModel = new FileModel();
            // Id is the row count before adding, so ids run 0, 1, 2 in the order rows are added.
            fileModel.Id = (uint)count;
            fileModel.FileName = Name;
            fileModel.FileData = Actual;

            FileItems.Add(fileModel);
        }

        private void ScrollView()
        {
            // Copies the items into a list to find the last one and scrolls it into view at column
            // index 1; an empty grid is left alone.
            var view = new List<object>(DataGrid.ItemsSource.OfType<object>());

            if (view.Count != 0)
                DataGrid.ScrollIntoView(view.Last(), DataGrid.Columns[1]);
        }
    }
}
