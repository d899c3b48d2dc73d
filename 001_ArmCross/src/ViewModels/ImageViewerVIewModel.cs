/*
 * Drives a window that shows, adds, saves and deletes the images or plans of one site. The
 * constructor subscribes to the response service, asks for a web token through Init and requests
 * the site's files. Replies reach ResponseService_AfterResponseHandled, which fills Images, Names
 * and ImageFiles side by side so that one index refers to the same picture in all three. A FILES
 * result of -11 switches the instance to URL mode: Load then fetches bitmaps by URL from the
 * site's ExtraModel, and Save and Delete use the images service's site database calls instead of
 * file commands. Dispose detaches both event handlers.
 */
using ArmCross.Models;
using ArmCross.Models.FileModel;
using ArmCross.Utils.CustomControls;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Views;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using LibVLCSharp.Shared;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using static ArmCross.Services.ImagesService.ImagesService;
using ArmCross.Services.ResponseService;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Модель представления для просмотра изображений.
    /// </summary>
    public class ImageViewerVIewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Интерфейс сайта.
        /// </summary>
        private SiteModel? _site;

        /// <summary>
        /// Интерфейс сайта.
        /// </summary>
        public SiteModel? Site
        {
            get { return _site; }
            set
            {
                // The setter raises no change notification, so bindings to Title, which reads
                // Site.Name, are not refreshed when Site is replaced.
                _site = value;
            }
        }

        /// <summary>
        /// Признак того, что страница сайта - это планы.
        /// </summary>
        private bool _plans;

        /// <summary>
        /// Разрешено ли отображение.
        /// </summary>
        public Subject<bool>? CanWork { get; set; }

        /// <summary>
        /// Разрешено ли отображение.
        /// </summary>
        public bool _canWork { get; set; } = false;

        /// <summary>
        /// Состояние.
        /// </summary>
        public string? Status { get; set; }


        /// <summary>
        /// Изображения.
        /// </summary>
        public ObservableCollection<Image> Images { get; set; } = new ObservableCollection<Image>();

        /// <summary>
        /// Имена изображений.
        /// </summary>
        public ObservableCollection<string> Names { get; set; } = new ObservableCollection<string>();
        /// <summary>
        /// Файлы изображений.
        /// </summary>
        private ObservableCollection<IdNameTypeEntryModel<Avalonia.Controls.Image>>? imageFiles;

        /// <summary>
        /// Файлы изображений.
        /// </summary>
        public ObservableCollection<IdNameTypeEntryModel<Avalonia.Controls.Image>>? ImageFiles
        {
            get { return imageFiles; }
            // RaiseAndSetIfChanged notifies only when a different collection reference is
            // assigned, which happens when the FILES reply builds a new collection.
            set => this.RaiseAndSetIfChanged(ref imageFiles, value);
        }

        /// <summary>
        /// Изображения на удаление.
        /// </summary>
        public Dictionary<uint, int> ImagesToDel { get; set; } = new Dictionary<uint, int>();

        /// <summary>
        /// Источник изображения.
        /// </summary>
        public Bitmap? ImageSource { get; set; }

        /// <summary>
        /// Команда для загрузки изображений.
        /// </summary>
        public IReactiveCommand? LoadImage { get; set; }

        /// <summary>
        /// Команда для перелистывания на следующее изображение.
        /// </summary>
        public IReactiveCommand? NextCommand { get; set; }

        /// <summary>
        /// Команда для перелистывания на предыдущее изображение.
        /// </summary>
        public IReactiveCommand? PrevCommand { get; set; }

        /// <summary>
        /// Команда для сохранения изображения.
        /// </summary>
        public IReactiveCommand? SaveCommand { get; set; }

        /// <summary>
        /// Команда для удаления изображения.
        /// </summary>
        public IReactiveCommand? DeleteCommand { get; set; }

        /// <summary>
        /// Заголовок окна.
        /// </summary>
        public string Title => string.Format(App.StringResourcesService["imagesOfSiteX"], Site!.Name);
        /// <summary>
        /// Имя текущего файла.
        /// </summary>
        public string Name => getName();

        /// <summary>
        /// Получить имя текущего файла.
        /// </summary>
        /// <returns>Имя текущего файла.</returns>
        private string? getName()
        {
            // With no images the name is empty. Otherwise Names is indexed by SelectedImage, so
            // Names must stay index-aligned with Images. In URL mode Load fills Images only, which
            // leaves Names empty and the name empty.
            if (Images == null || Images?.Count == 0) return "";
            string? name = "";
            // A selection of -1 yields an empty name instead of indexing Names with it.
            if (Names != null && Names.Count > 0) name = (_selectedImage == -1) ? "" : Names![SelectedImage];

            return name;
        }

        /// <summary>
        /// Проверка коллекции изображений.
        /// </summary>
        /// <param name="coll">Коллекция изображений.</param>
        /// <returns>Коллекция существует и не пуста.</returns>
        private bool isListValid(List<SiteImage>? coll)
        {
            // Delete uses this check before it indexes the plan or image list by SelectedImage.
            return coll != null && coll.Count > 0;
        }

        /// <summary>
        /// Выбранное изображение.
        /// </summary>
        public int SelectedImage
        {
            get
            {
                return this._selectedImage;
            }
            set
            {
                // Position and Name are computed from the selection, so the setter raises change
                // notifications for both of them and none for SelectedImage itself.
                this._selectedImage = value;
                this.RaisePropertyChanged(nameof(Position));
                this.RaisePropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Позиция на экране.
        /// </summary>
        public string Position => getPosition();

        /// <summary>
        /// Токен.
        /// </summary>
        private string? _token;

        /// <summary>
        /// Выбранное изображение.
        /// </summary>
        private int _selectedImage;

        /// <summary>
        /// Состояние загрузки.
        /// </summary>
        private bool Loading = false;

        /// <summary>
        /// Режим работы URL?.
        /// </summary>
        private bool urlMode = false;
        /// <summary>
        /// Id команды добавления файла на бэкенд.
        /// </summary>
        private uint? addFileCommandId = null;

        /// <summary>
        /// Добавляемый файл.
        /// </summary>
        private string? fileToAdd = null;

        /// <summary>
        /// Имя добавляемого файла.
        /// </summary>
        private string? fileNameToAdd = null;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="site">Отображаемый сайт.</param>
        /// <param name="plans">Параметр того, что это окно используется как окно выгрузки планов.</param>
        public ImageViewerVIewModel(SiteModel? site, bool plans = false)
        {
            _site = site;
            _plans = plans;
            // The handler is attached before GetFiles is sent, so the FILES reply to that request
            // can be received.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            Init();
            Loading = true;
            if (Images != null) Images.Clear();
            // Site is dereferenced here, so this constructor requires a non-null site.
            App.RequestService.GetFiles(Site!.Id);
            Status = $"{App.StringResourcesService["loading"]}..";
        }

        /// <summary>
        /// Обработчик событий завершения обработки ответов.
        /// </summary>
        /// <param name="response">Ответ</param>
        /// <param name="packet">Пакет</param>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            try
            {
                // Each reply is dispatched on its query name. Replies for other query names are
                // ignored.
                switch(response.Query)
                {
                    case "SITE_UPD":

                        var res = JsonConvert.DeserializeObject<VallalinResponseModel<SiteModel>>(packet);
                        int? id = res?.Data.Id;
                        // Replies about other sites are ignored. Only an update of the shown site
                        // triggers Load.
                        if (id == Site!.Id)
                        {
                            Load();
                        }
                        break;

                    case "FILES":
                        // A positive Result marks success. Zero and negative values are handled
                        // below as distinct outcomes.
                        if (response.Result > 0)
                        {
                            List<FileModel> files = FileModel.ParseModels(packet);

                            // The collection and status changes are passed to
                            // ShellService.AddAction instead of being made directly in this
                            // handler.
                            App.ShellService.AddAction(() =>
                            {
                                // ImageFiles is replaced with a new collection, while Images and
                                // Names are appended to.
                                ImageFiles = new ObservableCollection<IdNameTypeEntryModel<Avalonia.Controls.Image>>();
                                if (files != null)
                                {
                                    foreach (FileModel f in files)
                                    {
                                        // Each file becomes one Image control. It is stored in
                                        // ImageFiles under its file id as a string and in Images,
                                        // and its name is added to Names, all at the same
                                        // position.
                                        var fBitmap = App.ImagesService.GetBitmapFromFile(f);
                                        var image = new Avalonia.Controls.Image() { Source = fBitmap };
                                        ImageFiles.Add(new IdNameTypeEntryModel<Avalonia.Controls.Image>()
                                        {
                                            Id = f.Id.ToString(),
                                            Name = f.FileName,
                                            Value = image
                                        });
                                        Images.Add(image);
                                        Names.Add(f.FileName);
                                    }
                                }
                                // The status depends on whether any entry was created. An empty or
                                // null file list shows the noImages text.
                                if (ImageFiles.Count > 0) Status = App.StringResourcesService["imagesLoaded"];
                                else Status = App.StringResourcesService["noImages"];
                                this.RaisePropertyChanged(nameof(Position));
                                this.RaisePropertyChanged(nameof(Images));
                                this.RaisePropertyChanged(nameof(Status));
                                this.RaisePropertyChanged(nameof(Name));
                                Loading = false;
                            });
                        }
                        else
                        {
                            if (response.Result == -11)
                            {
                                // Result -11 turns on URL mode for the rest of this instance's
                                // life, and images are then loaded from the site's ExtraModel
                                // lists instead.
                                urlMode = true;
                                Load();
                            }
                            else if (response.Result == -0)
                            {
                                // A result of zero shows the imagesNotLoaded text. Unlike the
                                // success path, the status here is changed directly and not
                                // through AddAction.
                                Status = App.StringResourcesService["imagesNotLoaded"];
                                this.RaisePropertyChanged(nameof(Status));
                                Loading = false;
                            }
                            else
                            {
                                // Any other non-positive result is formatted into the message. For
                                // example, -5 produces the errorWhileLoadingImages text with -5
                                // inserted.
                                Status = string.Format(App.StringResourcesService["errorWhileLoadingImages"], response.Result);
                                this.RaisePropertyChanged(nameof(Status));
                                Loading = false;
                            }
                        }
                        break;

                    case "FILE_DEL": //Если удаление файла происходит в Vallalin
                        if (response.Result > 0)
                        {
                            App.ShellService.AddAction(() =>
                            {
                                // response.Id is the command id returned by DelFile. ImagesToDel
                                // maps it to the file id, so only deletions issued by Delete are
                                // applied.
                                if (ImagesToDel.Any(i => i.Key == response.Id))
                                {
                                    int imId = ImagesToDel[response.Id];
                                     var im = ImageFiles.FirstOrDefault(i => i.Id == imId.ToString());
                                    // The entry's position in Images is used to remove the
                                    // matching item from Names as well, which keeps the two
                                    // collections aligned.
                                    int pos = Images.IndexOf(im.Value);
                                    Images.RemoveAt(pos);
                                    Names.RemoveAt(pos);
                                    ImageFiles.Remove(im);
                                    MB.Show(App.StringResourcesService["imageDeleted"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as Window);
                                }

                            });
                        }
                        break;

                    case "FILE_ADD":
                        // Only the reply whose Id equals the pending add command is accepted.
                        // Since Save overwrites addFileCommandId, at most one add is tracked at a
                        // time.
                        if (response.Id == addFileCommandId && response.Result > 0)
                        {
                            App.ShellService.AddAction(() =>
                            {
                                if (fileToAdd != null)
                                {
                                    Bitmap? fBitmap = null;
                                    // The bitmap is read from the local path chosen in the save
                                    // dialog. The using block closes the stream once the Bitmap
                                    // has been constructed.
                                    using (FileStream fs = new FileStream(fileToAdd, FileMode.Open))
                                    {
                                        fBitmap = new Bitmap(fs);
                                    }
                                    var image = new Avalonia.Controls.Image() { Source = fBitmap };
                                    ImageFiles.Add(new IdNameTypeEntryModel<Avalonia.Controls.Image>()
                                    {
                                        Id = response.Result.ToString(),
                                        Name = fileNameToAdd,
                                        Value = image
                                    });
                                    Images.Add(image);
                                    Names.Add(fileNameToAdd);
                                    this.RaisePropertyChanged(nameof(Images));
                                    this.RaisePropertyChanged(nameof(Name));
                                    this.RaisePropertyChanged(nameof(Position));
                                    // The pending add state is cleared, so a later FILE_ADD reply
                                    // no longer matches the null command id.
                                    fileToAdd = null;
                                    addFileCommandId = null;
                                    fileNameToAdd = null;
                                    MB.Show(App.StringResourcesService["imageAdded"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as Window);
                                }
                            });
                        }
                        break;
                }
            }
            catch(Exception ex)
            {
                // Exceptions thrown while this handler runs, such as a failed deserialization, are
                // logged and not rethrown.
                App.LogService.Print(ex);
            }
        }

        /// <summary>
        /// Инициализация.
        /// </summary>
        void Init()
        {
            CanWork = new Subject<bool>();
            // A Subject does not replay values, so this false reaches no subscriber. The Load,
            // Save and Delete commands become usable once the token handler pushes true.
            CanWork.OnNext(false);

#pragma warning disable CS8603 // Возможно, возврат ссылки, допускающей значение NULL.
            Images = new ObservableCollection<Avalonia.Controls.Image>();
#pragma warning restore CS8603 // Возможно, возврат ссылки, допускающей значение NULL.

            // Next and Prev have no CanWork condition, so they work before a token is received.
            LoadImage = ReactiveCommand.Create(Load, this.CanWork);
            NextCommand = ReactiveCommand.Create(Next);
            PrevCommand = ReactiveCommand.Create(Prev);
            SaveCommand = ReactiveCommand.Create(Save, this.CanWork);
            DeleteCommand = ReactiveCommand.Create(Delete, this.CanWork);
            // The token is delivered through the WebTokenReceived event that is attached on the
            // following line.
            App.ImagesService.GetToken();
            App.ImagesService.WebTokenReceived += ImagesService_WebTokenReceived;
            Status = App.StringResourcesService["gainingAccess"];
        }

        /// <summary>
        /// Конструктор для дизайнера.
        /// </summary>
        public ImageViewerVIewModel()
        {
            // This constructor only sets up the commands and the token request. It attaches no
            // response handler and requests no files, and Site stays null.
            Init();
        }

        /// <summary>
        /// Деструктор.
        /// </summary>
        ~ImageViewerVIewModel()
        {

        }

        /// <summary>
        /// Обработчик события получения токена.
        /// </summary>
        /// <param name="token">Токен.</param>
        private void ImagesService_WebTokenReceived(string? token)
        {
            // On a null token CanWork never becomes true, so the guarded commands stay disabled.
            if (token == null)
            {
                App.ShellService.AddAction(() =>
                {
                    Status = App.StringResourcesService["tokenGettingFailed"];
                });
            }
            else App.ShellService.AddAction(() =>
            {
                // Enabling CanWork unlocks Load, Save and Delete. The token is stored for use by
                // Load, and the accessed text is shown only in URL mode.
                CanWork!.OnNext(true);
                if (urlMode) Status = App.StringResourcesService["accessed"];
                this.RaisePropertyChanged(nameof(Status));
                _token = token;
            });
        }

        /// <summary>
        /// Получить позицию.
        /// </summary>
        /// <returns>Позиция.</returns>
        private string getPosition()
        {
            if (Images.Count == 0) return "*/*";
            else return (SelectedImage + 1).ToString() + "/" + Images.Count.ToString();
        }

        /// <summary>
        /// Загрузить.
        /// </summary>
        public void Load()
        {
            
                App.ShellService.AddAction(async () =>
                {
                    // Without ExtraModel there is nothing to load, so only the loading flag is
                    // reset.
                    if (_site!.ExtraModel == null) { Loading = false; return; }
                    // In URL mode a reload replaces the images. In file mode Load appends to
                    // whatever the FILES reply already added.
                    if (urlMode) Images.Clear();
                    List<SiteImage>? images;
                    // The plans flag chooses between the Plans list and the Images list of
                    // ExtraModel.
                    if (_plans) images = _site?.ExtraModel?.Plans;
                    else images = _site?.ExtraModel?.Images;
                    if (images != null)
                        foreach (var image in images)
                        {
                            var uid = image.URL;
                            // Loading stops at the first entry that has no URL, so none of the
                            // entries after it are shown.
                            if (uid == null) break;
                            // Each bitmap is awaited in turn, so images are added in list order.
                            // The stored token, which can still be null, is passed along.
                            Bitmap? imageBitmap = await App.ImagesService?.LoadFile(_site.Id, uid, _token);
                            Images.Add(new Avalonia.Controls.Image() { Source = imageBitmap});
                        }
                    this.RaisePropertyChanged(nameof(Position));
                    this.RaisePropertyChanged(nameof(Images));
                    Loading = false;
                });
            
        }

        /// <summary>
        /// Следующее.
        /// </summary>
        public void Next()
        {
            // The carousel is found by the name carousel in the window. Nothing happens if
            // UserControl is not a Window or if the control is not found.
            var carousel = (UserControl as Window)?.FindControl<Avalonia.Controls.Carousel>("carousel");
            if (carousel != null) carousel.Next();
        }

        /// <summary>
        /// Предыдущее.
        /// </summary>
        public void Prev()
        {
            var carousel = (UserControl as Window)?.FindControl<Avalonia.Controls.Carousel>("carousel");
            if (carousel != null) carousel.Previous();
        }

        /// <summary>
        /// Сохранить.
        /// </summary>
        public async void Save()
        {
            var nfd = new NamedFileSaveDialog();
            // The dialog returns a pair: Item1 is used as the display name and Item2 as the local
            // file path.
            var res = await nfd.ShowDialog<Tuple<string, string>?>(UserControl as Window);
            if (res != null && res.Item1 != null && res.Item2 != null)
            {
                if (urlMode)
                {
                    // In URL mode the file is uploaded first. The returned string is then recorded
                    // in the site's plan or image list under the chosen name, so the upload alone
                    // does not add anything to this view.
                    string? response = await App.ImagesService.SaveFile(res.Item2);
                    if (response != null)
                    {
                        if (_plans) App.ImagesService.AddPlanToSiteDB(_site!.Id, response, res.Item1);
                        else App.ImagesService.AddImageToSiteDB(_site!.Id, response, res.Item1);
                    }
                    else
                    {
                        MB.Show(App.StringResourcesService["imageNotRecieved"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    // In file mode SaveFile returns a command id. The name and path are stored
                    // only when an id was returned, so that the FILE_ADD handler can build the new
                    // entry.
                    addFileCommandId = App.ImagesService.SaveFile(res.Item2, Site!.Id, res.Item1);
                    if (addFileCommandId != null)
                    {
                        fileNameToAdd = res.Item1;
                        fileToAdd = res.Item2;
                    }
                }
            }
        }

        /// <summary>
        /// Удалить.
        /// </summary>
        public async void Delete()
        {
            if (urlMode)
            {
                string? URL = null;
                // In URL mode the URL is taken from the ExtraModel list at SelectedImage, which
                // relies on that list matching the order Load used to build Images.
                List<SiteImage>? col = (_plans) ? Site?.ExtraModel?.Plans : Site?.ExtraModel?.Images;

                // A selection of -1 gives an empty URL. With a missing or empty list, URL stays
                // null and nothing is deleted even after confirmation.
                if (isListValid(col)) URL = (_selectedImage == -1) ? "" : ((_plans) ? col![SelectedImage].URL : col![SelectedImage].URL);

                MessageBoxResult mbres = await MB.Show(App.StringResourcesService["qRealyDeleteImage"], App.StringResourcesService["confirmation"], MessageBoxButton.YesNo, MessageBoxImage.Question, UserControl as Window);

                if (mbres == MessageBoxResult.Yes && URL != null)
                {
                    if (_plans)
                    {
                        App.ImagesService.DeletePlanFromSiteDB(Site!.Id, URL);
                    }
                    else
                    {
                        App.ImagesService.DeleteImageFromSiteDB(Site!.Id, URL);
                    }
                }
            }
            else
            {
                MessageBoxResult mbres = await MB.Show(App.StringResourcesService["qRealyDeleteImage"], App.StringResourcesService["confirmation"], MessageBoxButton.YesNo, MessageBoxImage.Question, UserControl as Window);
                if (mbres == MessageBoxResult.Yes)
                {
                    // In file mode the entry at SelectedImage is taken from ImageFiles, which
                    // shares its index with Images. It is only removed later, when the matching
                    // FILE_DEL reply arrives.
                    var toDel = ImageFiles[SelectedImage];
                    int id;
                    // An id that does not parse as an int sends no delete request.
                    if (int.TryParse(toDel.Id, out id))
                    {
                        uint commandId = App.RequestService.DelFile(id);
                        // The DelFile command id is recorded with the file id, so the FILE_DEL
                        // reply can be matched back to this entry.
                        ImagesToDel.Add(commandId, id);
                    }
                }
            }

        }

        public void Dispose()
        {
            // The application's services hold these handlers, so without Dispose they stay
            // attached and keep reacting to replies and tokens after the window closes.
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
            App.ImagesService.WebTokenReceived -= ImagesService_WebTokenReceived;
        }
    }

}
