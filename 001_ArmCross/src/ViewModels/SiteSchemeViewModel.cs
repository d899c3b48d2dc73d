/*
 * Drives the site scheme editor and viewer. It builds a SchemeManager.Manager from the site's
 * devices, sections and zones, then loads the scheme SVG either from a passed model or from a
 * server request. Page substrate images are resolved from web URLs, the local .cache folder or the
 * server file list. Server replies arrive through App.ResponseService.AfterResponseHandled and are
 * matched by query name and by stored command ids. The tool flags act as a radio group: each
 * setter first clears the flag of the outgoing tool, then switches SchemeManager.CurrentTool. Role
 * flags and EditMode decide which tools, page editing and saving are allowed.
 */
using ArmCross.Models;
using ArmCross.Models.FileModel;
using ArmCross.Models.SiteSchemeGetModel;
using ArmCross.Services.ImagesService;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Views;
using ArmCross.Views.SiteScheme;
using ArmCross.Views.SiteScheme.SiteSchemeControl;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Threading;
using DynamicData;
using Mapsui.Geometries;
using Newtonsoft.Json.Linq;
using SchemeManager;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using SchemeManager.Models;
using SchemeManager.Models.InfoModels;
using SchemeManager.Models.Tools;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using ReactiveUI;

namespace ArmCross.ViewModels;

/// <summary>
/// Holds the scheme state that the page control and the hosting window bind to. UserControl and
/// UserControlChanged come from ViewModelBase. Dialogs are parented to UserControl when it is a
/// SiteSchemeWindow, and to App.MainWindow otherwise.
/// </summary>
public class SiteSchemeViewModel : ViewModelBase
{
    #region Prop

    #region RealProps
    /// <summary>
    /// Created once in the constructor from the site's zones. Every tool method and most derived
    /// properties read it directly, so they rely on it being set once construction ends.
    /// </summary>
    public SchemeManager.Manager SchemeManager { get; set; }
    /// <summary>
    /// Объект контрола, на котором отображается текущая выбранная страница
    /// </summary>
    public PageControl PageControl { get; set; }
    /// <summary>
    /// Stored only when the scheme opens with IsEditMode false. The FILES reply then rebuilds the
    /// pages from its SVG once ImageFiles is filled.
    /// </summary>
    public SiteSchemeGetModel GetModel { get; set; }
    PagePresenter selectedPage;
    /// <summary>
    /// Текущая выбранная страница
    /// </summary>
    public PagePresenter SelectedPage
    {
        get => selectedPage;
        // The selection tool is switched while SchemeManager.CurrentPage still points at the old
        // page, so UntoggleTools clears the old page's selection. A null EditMode counts as edit
        // mode here, just as in IsEngineerOnEditMode.
        set
        {
            //если страница выбрана, а пользователь - инженер в режиме редактирования, то включить инструмент выделения
            if (value != null)
                if (App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) ||
                    App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer))
                    if ((!EditMode.HasValue || (EditMode.HasValue && EditMode.Value)))
                        SelectionToolSelected = true;
            //Если уже какая-то страница была выбрана, то оповещения об изменении страницы больше выдаваться не должно
            if (selectedPage != null)
                selectedPage.OnSelectedObjectChanged -= Value_OnSelectedObjectChanged;
            //А вот у новой страницы удаления выбора, наоборот, вернуть
            if (value != null)
                value.OnSelectedObjectChanged += Value_OnSelectedObjectChanged;
            this.RaiseAndSetIfChanged(ref selectedPage, value);
            // Keeps the manager in step with the binding. Tools, IsAnyObjectSelected and
            // DeleteCurrentPage read SchemeManager.CurrentPage rather than selectedPage.
            SchemeManager.CurrentPage = value;

            // These values are derived from the selected page and have no setter of their own, so
            // their change notifications are raised here by hand.
            this.RaisePropertyChanged(nameof(PageSelected));
            this.RaisePropertyChanged(nameof(HaveBuilding));
            this.RaisePropertyChanged(nameof(IsHaveSubstrateOnEditMode));
        }
    }
    /// <summary>
    /// Raised by the selected page when its selection changes. The page itself holds the selection,
    /// so this only refreshes the derived flag.
    /// </summary>
    private void Value_OnSelectedObjectChanged()
    {
        this.RaisePropertyChanged(nameof(IsAnyObjectSelected));
    }

    /// <summary>
    /// Отражает, в режиме какого окна открылась схема. True - в режиме забора информации. False - в режиме только просмотра.
    /// </summary>
    public bool? EditMode { get; set; }
    IObject selectedObject;
    /// <summary>
    /// Текущий выделенный объект на схеме
    /// </summary>
    public IObject SelectedObject
    {
        get => selectedObject;
        // Copied once in the constructor from the current page. UntoggleTools clears the page's
        // own SelectedObject, not this field.
        set => this.RaiseAndSetIfChanged(ref selectedObject, value);
    }
    IObject objectToManage;
    /// <summary>
    /// Объект, на который наведена мышь - тот, которым сейчас можно управлять
    /// </summary>
    public IObject ObjectToManage
    {
        get => objectToManage;
        // Copied once in the constructor. IsArmVisible, Description, Arm, Disarm and DoubleTapped
        // read the live SchemeManager.ObjectToManage instead.
        set => this.RaiseAndSetIfChanged(ref objectToManage, value);
    }

    bool canSaveOnServer;
    /// <summary>
    /// Запрет на сохранение схемы на сервере
    /// </summary>
    public bool CanSaveOnServer
    {
        get => canSaveOnServer;
        // Set true for Engineer and NotDomainEngineer roles in the constructor. It is set false
        // for other roles, and for everyone when the scheme opens with IsEditMode false.
        set => this.RaiseAndSetIfChanged(ref canSaveOnServer, value);
    }
    bool canMovedElementsOnScheme = true;
    /// <summary>
    /// Запрет на выделение и перемещение объектов на схеме
    /// </summary>
    public bool CanSelectedObjects
    {
        get => canMovedElementsOnScheme;
        // Forwards the flag to the manager so that selecting and moving are blocked there as well.
        // The forward is skipped while no manager is assigned.
        set
        {
            this.RaiseAndSetIfChanged(ref canMovedElementsOnScheme, value);
            if (SchemeManager != null)
                SchemeManager.CanSelectedObjects = value;
        }

    }
    bool canCreateNewScheme;
    /// <summary>
    /// Запрет на создание новой схемы
    /// </summary>
    public bool CanCreateNewScheme
    {
        get => canCreateNewScheme;
        set => this.RaiseAndSetIfChanged(ref canCreateNewScheme, value);
    }
    bool canCreatePage;
    /// <summary>
    /// Запрет на создание новой страницы
    /// </summary>
    public bool CanCreatePage
    {
        get => canCreatePage;
        set => this.RaiseAndSetIfChanged(ref canCreatePage, value, nameof(CanCreateNewScheme));
    }
    /// <summary>
    /// Filled in the constructor from the localized xSiteScheme format string with the site name.
    /// </summary>
    string title;
    public string Title
    {
        get => title;
        set => this.RaiseAndSetIfChanged(ref title, value);
    }
    /// <summary>
    /// Starts as the localized schemeLoading text. It becomes noScheme once loading ends, whether
    /// the scheme arrived, failed or was passed in.
    /// </summary>
    string? fieldText;
    public string? FieldText
    {
        get => fieldText;
        set => this.RaiseAndSetIfChanged(ref fieldText, value);
    }

    /// <summary>
    /// Server-side images of this site, built from the FILES reply and extended after a successful
    /// FILE_ADD. SchemeManager_OnSvgLoaded matches substrate URLs starting with Substrate| against
    /// Name. Stays null until the first FILES reply arrives.
    /// </summary>
    ObservableCollection<IdNameTypeEntryModel<Avalonia.Controls.Image>>? imageFiles;
    public ObservableCollection<IdNameTypeEntryModel<Avalonia.Controls.Image>>? ImageFiles
    {
        get => imageFiles;
        set => this.RaiseAndSetIfChanged(ref imageFiles, value);
    }

    #endregion

    #region ButtonProps

    bool selectionToolSelected;
    public bool SelectionToolSelected
    {
        get => selectionToolSelected;
        // Turning this flag off leaves no tool at all, whereas turning any other tool flag off
        // falls back to SelectSelectionTool. UntoggleTools must run first because it inspects the
        // tool that is still active before the switch.
        set
        {
            UntoggleTools();
            if (value)
            {
                SelectSelectionTool();
            }
            else
            {
                ClearTool();
            }
            this.RaiseAndSetIfChanged(ref selectionToolSelected, value);
        }
    }
    bool buildingToolSelected;
    public bool BuildingToolSelected
    {
        get => buildingToolSelected;
        set
        {
            // Same pattern as every tool flag: clear the flag of the outgoing tool, switch tools,
            // then store the new value. Setting false returns to SelectSelectionTool, which picks
            // the manage tool for non-engineers.
            UntoggleTools();
            if (value)
            {
                SelectBuildingTool();
            }
            else
            {
                SelectSelectionTool();
            }
            this.RaiseAndSetIfChanged(ref buildingToolSelected, value);
        }
    }
    bool wallsToolSelected;
    public bool WallsToolSelected
    {
        get => wallsToolSelected;
        set
        {
            // Walls map to WallTool. UntoggleTools resets this flag whenever the active tool is a
            // WallTool.
            UntoggleTools();
            if (value)
            {
                SelectWallTool();
            }
            else
            {
                SelectSelectionTool();
            }
            this.RaiseAndSetIfChanged(ref wallsToolSelected, value);
        }
    }
    bool aperturesToolSelected;
    public bool AperturesToolSelected
    {
        get => aperturesToolSelected;
        set
        {
            // The apertures flag is tied to WallUnitTool, both here and in UntoggleTools.
            UntoggleTools();
            if (value)
            {
                SelectAperureTool();
            }
            else
            {
                SelectSelectionTool();
            }
            this.RaiseAndSetIfChanged(ref aperturesToolSelected, value);
        }
    }
    bool sectionToolSelected;
    public bool SectionToolSelected
    {
        get => sectionToolSelected;
        set
        {
            // The section flag is tied to PathTool, which SelectPathTool also selects.
            // UntoggleTools therefore clears this flag for either way of selecting it.
            UntoggleTools();
            if (value)
            {
                SelectSectionTool();
            }
            else
            {
                SelectSelectionTool();
            }
            this.RaiseAndSetIfChanged(ref sectionToolSelected, value);
        }
    }
    bool deviceToolSelected;
    public bool DeviceToolSelected
    {
        get => deviceToolSelected;
        set
        {
            // Switches to DeviceTool when true. When false it falls back to the selection tool
            // like the other flags.
            UntoggleTools();
            if (value)
            {
                SelectDeviceTool();
            }
            else
            {
                SelectSelectionTool();
            }
            this.RaiseAndSetIfChanged(ref deviceToolSelected, value);
        }
    }
    bool textToolSelected;
    public bool TextToolSelected
    {
        get => textToolSelected;
        set
        {
            // Switches to TextTool when true. When false it falls back to the selection tool.
            UntoggleTools();
            if (value)
            {
                SelectTextTool();
            }
            else
            {
                SelectSelectionTool();
            }
            this.RaiseAndSetIfChanged(ref textToolSelected, value);
        }
    }
    bool manageToolSelected;
    public bool ManageToolSelected
    {
        get => manageToolSelected;
        set
        {
            // SelectManageTool runs after UntoggleTools has hidden the menu, so setting this true
            // leaves IsMenuVisible true.
            UntoggleTools();
            if (value)
            {
                SelectManageTool();
            }
            else
            {
                SelectSelectionTool();
            }
            this.RaiseAndSetIfChanged(ref manageToolSelected, value);
        }
    }

    /// <summary>
    /// Hidden by every UntoggleTools call and shown only by SelectManageTool.
    /// </summary>
    bool isMenuVisible;
    public bool IsMenuVisible
    {
        get => isMenuVisible;
        set => this.RaiseAndSetIfChanged(ref isMenuVisible, value);
    }
    #endregion

    public bool IsAnyObjectSelected
    {
        // Reads the manager's current page rather than SelectedPage. It is refreshed from the
        // page's selection event, from AddNewPage and from DeleteCurrentPage.
        get => SchemeManager.CurrentPage != null && SchemeManager.CurrentPage.SelectedObject != null;
    }

    public bool IsArmVisible
    {
        // True only when the object under the pointer is a PathObject with at least one section
        // model, which is what Arm and Disarm iterate over.
        get => SchemeManager.ObjectToManage is PathObject && (SchemeManager.ObjectToManage as PathObject).Models != null &&
            (SchemeManager.ObjectToManage as PathObject).Models.Count > 0;
    }

    public bool IsHaveSubstrateOnEditMode
    {
        // Needs a selected page that has a substrate, plus engineer rights in edit mode. It is
        // refreshed on page change, on substrate change and after OpenFile.
        get => SelectedPage != null && SelectedPage.Substrate != null && IsEngineerOnEditMode;
    }

    public bool IsEngineerOnEditMode
    {
        // A null EditMode counts as edit mode. For example, an Engineer with EditMode null or true
        // gets true, an Engineer with EditMode false gets false, and a user with neither engineer
        // flag always gets false.
        get => (App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer)) &&
            (!EditMode.HasValue || (EditMode.HasValue && EditMode.Value));
    }

    bool blockZooming;
    public bool BlockZooming
    {
        get => blockZooming;
        set
        {
            // Pushes the lock to the page control when one exists, then sets ZoomingStatus to the
            // localized locked or unlocked text. It is set by role whenever UserControl changes.
            this.RaiseAndSetIfChanged(ref blockZooming, value);
            if (PageControl != null)
                PageControl.SetZoomingBlocking(value);
            if (!value)
                ZoomingStatus = App.StringResourcesService["unlocked"];
            else
                ZoomingStatus = App.StringResourcesService["locked"];
        }
    }

    string zoomingStatus;
    public string ZoomingStatus
    {
        get => zoomingStatus;
        set => this.RaiseAndSetIfChanged(ref zoomingStatus, value);
    }

    public bool IsToolTipOpen
    {
        // Computed from the manager on each read: true while an object is under the pointer.
        get => SchemeManager.ObjectToManage != null;
    }

    public string Description
    {
        get
        {
            // Each section model produces a blank line, the localized section label with the name,
            // then one line per affect class. For example, a model named 2 with classes A and B
            // gives a newline, then the section label followed by 2, then A, a newline and B, with
            // no trailing newline after the last class.
            if (SchemeManager.ObjectToManage is PathObject)
            {
                var psched = (SchemeManager.ObjectToManage as PathObject);
                var text = "";
                foreach (var m in psched.Models)
                {
                    text += $"\n{App.StringResourcesService["section"]} {m.Name}\n";
                    for (int i = 0; i < m.AffectClasses.Count; i++)
                    {
                        text += m.AffectClasses[i];
                        if (i != (m.AffectClasses.Count - 1))
                            text += "\n";
                    }
                }
                return text;
            }
            else
                return "";
        }
    }
    #endregion

    #region Public

    /// <summary>
    /// Удаление выделенного элемента на схеме
    /// </summary>
    void RemoveSelectedObject()
    {
        // Only the selection tool can remove objects. With any other tool active the call does
        // nothing.
        if ((SchemeManager.CurrentTool is SelectTool))
        {
            (SchemeManager.CurrentTool as SelectTool).RemoveSelectedObject();
        }
    }

    /// <summary>
    /// Очищает информацию живых/необходимых компонентов в свойствах
    /// </summary>
    void UntoggleTools()
    {
        // Clears only the flag that matches the tool active right now. The backing field is
        // written directly and the change is raised by hand, so the property setter is not
        // re-entered and no tool is switched again.
        if (SchemeManager.CurrentTool is SelectTool)
        {
            selectionToolSelected = false;
            this.RaisePropertyChanged(nameof(SelectionToolSelected));
        }
        if (SchemeManager.CurrentTool is BuildingTool)
        {
            buildingToolSelected = false;
            this.RaisePropertyChanged(nameof(BuildingToolSelected));
        }
        if (SchemeManager.CurrentTool is WallTool)
        {
            wallsToolSelected = false;
            this.RaisePropertyChanged(nameof(WallsToolSelected));
        }
        if (SchemeManager.CurrentTool is WallUnitTool)
        {
            aperturesToolSelected = false;
            this.RaisePropertyChanged(nameof(AperturesToolSelected));
        }
        if (SchemeManager.CurrentTool is DeviceTool)
        {
            deviceToolSelected = false;
            this.RaisePropertyChanged(nameof(DeviceToolSelected));
        }
        if (SchemeManager.CurrentTool is ManageTool)
        {
            manageToolSelected = false;
            this.RaisePropertyChanged(nameof(ManageToolSelected));
        }
        if (SchemeManager.CurrentTool is TextTool)
        {
            textToolSelected = false;
            this.RaisePropertyChanged(nameof(TextToolSelected));
        }
        if (SchemeManager.CurrentTool is PathTool)
        {
            sectionToolSelected = false;
            this.RaisePropertyChanged(nameof(SectionToolSelected));
        }
        // Every tool change starts with nothing selected on the current page and the manage menu
        // hidden.
        if (SchemeManager.CurrentPage != null)
            SchemeManager.CurrentPage.SelectedObject = null;
        IsMenuVisible = false;
    }

    /// <summary>
    /// Sends one arm command per section model of the PathObject under management. The device is
    /// found in Site.Devices by the model's DeviceId, the section by the model's Id, and the
    /// section id is sent inside ArmData.
    /// </summary>
    public void Arm()
    {
        if (SchemeManager.ObjectToManage != null)
        {
            var psched = (SchemeManager.ObjectToManage as PathObject);
            foreach (var model in psched.Models)
            {
                var dev = Site.Devices.FirstOrDefault(d => d.Id == model.DeviceId);
                var sect = dev.Sections.FirstOrDefault(s => s.Id == model.Id);
                App.RequestService.DeviceCommand(dev.Id, new ArmModel<ArmData<uint>>(new ArmData<uint>(sect.Id)));
            }
        }
    }
    /// <summary>
    /// Mirror of Arm that sends a DisarmModel for each section model of the object under
    /// management.
    /// </summary>
    public void Disarm()
    {
        if (SchemeManager.ObjectToManage != null)
        {
            var psched = (SchemeManager.ObjectToManage as PathObject);
            foreach (var model in psched.Models)
            {
                var dev = Site.Devices.FirstOrDefault(d => d.Id == model.DeviceId);
                var sect = dev.Sections.FirstOrDefault(s => s.Id == model.Id);
                App.RequestService.DeviceCommand(dev.Id, new DisarmModel<ArmData<uint>>(new ArmData<uint>(sect.Id)));
            }
        }
    }

    public bool PageSelected
    {
        // Gates page editing: it needs engineer rights, a selected page and object selection
        // allowed.
        get => (App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer)) &&
            SelectedPage != null && CanSelectedObjects;
    }

    public bool ManageVisible
    {
        // Requires engineer rights, at least one page and object selection allowed. It is raised
        // by hand after pages are loaded, added or deleted.
        get => (App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer))
            && HavePages && CanSelectedObjects;
    }

    public bool HavePages
    {
        // Counts pages directly on the manager. Its change is raised by hand after pages are
        // loaded, added or deleted.
        get => SchemeManager.Pages.Count > 0;
    }

    public bool HaveBuilding
    {
        // Looks only at the layer with index 1 of the selected page for a BuildingObject.
        // Objects_CollectionChanged re-raises this value whenever that layer's contents change.
        get => (App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer))
            && SelectedPage != null && SelectedPage.ObjectsLayers[1].Objects.Any(o => o is BuildingObject) && CanSelectedObjects;
    }

    SiteModel site;
    /// <summary>
    /// Source of devices for Arm, Disarm and DoubleTapped, and of the id used for file requests and
    /// the cache folder. SaveOnServer writes the converted scheme into its SitePlan.
    /// </summary>
    public SiteModel Site
    {
        get => site;
        set => this.RaiseAndSetIfChanged(ref site, value);
    }

    /// <summary>
    /// Builds one SectionModel per device section, each carrying its zones and the affects current
    /// at call time. It also subscribes to the live affect collections so later changes are
    /// mirrored by the two handlers below.
    /// </summary>
    List<SchemeManager.Models.InfoModels.SectionModel> CreateSchemeZones(SiteModel site)
    {
        var res = new List<SchemeManager.Models.InfoModels.SectionModel>();

        foreach (var p in site.Devices)
        {
            foreach (var s in p.Sections)
            {
                SchemeManager.Models.InfoModels.SectionModel b = new SchemeManager.Models.InfoModels.SectionModel(s.Id);
                // The device id is narrowed to int because SectionModel and ZoneModel store
                // DeviceId as int. The handlers match on this stored value.
                b.DeviceId = (int)p.Id;
                b.Name = s.Name;

                foreach (var z in s.Zones)
                {
                    // The zone's state colour string comes from the zone's current
                    // AffectColorMemory value.
                    SchemeManager.Models.InfoModels.ZoneModel ch = new SchemeManager.Models.InfoModels.ZoneModel(z.Id){DeviceId=(int)p.Id,SectionId=s.Id,Name=z.Name, StateColorString = z.AffectColorMemory.Value };
                    foreach (var a in z.Affects)
                    {
                        ch.AffectClasses.Add(new AffectInfoModel()
                        {Id=a.Id,Class = a.Class, Description=a.Description });
                    }
                    // Zone-level affects feed Affects_CollectionChanged1, while section-level
                    // affects feed Affects_CollectionChanged.
                    z.Affects.CollectionChanged += Affects_CollectionChanged1;
                    b.Zones.Add(ch);
                }
                foreach (var a in s.Affects)
                {
                    b.AffectClasses.Add(new AffectInfoModel()
                    { Id = a.Id, Class = a.Class, Description = a.Description });
                }
                // Subscribed once per section at construction. The handler looks sections up in
                // SchemeManager.Sections, so it relies on the manager having kept the models built
                // here.
                s.Affects.CollectionChanged += Affects_CollectionChanged;
                res.Add(b);
            }
        }

        return res;
    }

    /// <summary>
    /// Mirrors changes of a zone's affect collection into the matching SchemeManager zone, found by
    /// DeviceId and ZoneId. Removed affects are taken out by Id first, then added affects are
    /// copied in, so a replace event swaps the entry.
    /// </summary>
    void Affects_CollectionChanged1(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (var o in e.OldItems)
            {
                // The hard cast assumes the collection holds EventModel items. Any other item type
                // throws here.
                var affect = (EventModel)o;
                if (affect.JData != null)
                {
                    foreach (var sectId in affect.JData.Sections)
                    {
                        var zone = SchemeManager.Zones.FirstOrDefault(z => z.DeviceId == affect.DeviceId 
                        && z.Id==affect.ZoneId);
                        if(zone != null)
                        {
                            var inf = zone.AffectClasses.FirstOrDefault(a => a.Id == affect.Id);
                            // Removes only the first entry with this Id, once per pass through the
                            // loop.
                            if (inf != null)
                                zone.AffectClasses.Remove(inf);
                        }
                    }
                }
                else
                {
                    var zone = SchemeManager.Zones.FirstOrDefault(z => z.DeviceId == affect.DeviceId
                        && z.Id == affect.ZoneId);
                    if (zone != null)
                    {
                        var inf = zone.AffectClasses.FirstOrDefault(a => a.Id == affect.Id);
                        if (inf != null)
                            zone.AffectClasses.Remove(inf);
                    }
                }
            }
        }
        // Each added affect is copied into a new AffectInfoModel with Id, Class and Description.
        // The zone then owns the copy, not the EventModel.
        if (e.NewItems != null)
        {
            foreach (var o in e.NewItems)
            {
                var affect = (EventModel)o;
                if (affect.JData != null)
                {
                    foreach (var sectId in affect.JData.Sections)
                    {
                        var zone = SchemeManager.Zones.FirstOrDefault(z => z.DeviceId == affect.DeviceId
                        && z.Id == affect.ZoneId);
                        if(zone != null)
                        {
                            var inf = new AffectInfoModel()
                            {
                                Id = affect.Id,
                                Class = affect.Class,
                                Description = affect.Description
                            };
                            zone.AffectClasses.Add(inf);
                        }
                    }
                }
                else
                {
                    var zone = SchemeManager.Zones.FirstOrDefault(z => z.DeviceId == affect.DeviceId
                        && z.Id == affect.ZoneId);
                    if (zone != null)
                    {
                        var inf = new AffectInfoModel()
                        {
                            Id = affect.Id,
                            Class = affect.Class,
                            Description = affect.Description
                        };
                        zone.AffectClasses.Add(inf);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Mirrors changes of a section's affect collection into SchemeManager.Sections. When JData is
    /// present, every listed section id of the same device gets the change. For example, an affect
    /// from device 7 with JData sections 2 and 5 lands in sections (7,2) and (7,5). Without JData,
    /// only affect.SectionId is used.
    /// </summary>
    void Affects_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (var o in e.OldItems)
            {
                var affect = (EventModel)o;
                if (affect.JData != null)
                {
                    foreach (var sectId in affect.JData.Sections)
                    {
                        // An id that has no matching section on this device is skipped silently.
                        var sect = SchemeManager.Sections.FirstOrDefault(s => s.DeviceId == affect.DeviceId && s.Id==sectId);
                        if(sect != null)
                        {
                            var inf = sect.AffectClasses.FirstOrDefault(a => a.Id == affect.Id);
                            if (inf != null)
                                sect.AffectClasses.Remove(inf);
                        }
                    }
                }
                else
                {
                    // Without JData, the section is taken from the affect's own SectionId.
                    var sect = SchemeManager.Sections.FirstOrDefault(s => s.DeviceId == affect.DeviceId && s.Id == affect.SectionId);
                    if (sect != null)
                    {
                        var inf = sect.AffectClasses.FirstOrDefault(a => a.Id == affect.Id);
                        if (inf != null)
                            sect.AffectClasses.Remove(inf);
                    }
                }
            }
        }
        // Additions run after removals, so a replace event leaves only the new entry for that Id.
        if (e.NewItems != null)
        {
            foreach (var o in e.NewItems)
            {
                var affect = (EventModel)o;
                if (affect.JData != null)
                {
                    foreach (var sectId in affect.JData.Sections)
                    {
                        var sect = SchemeManager.Sections.FirstOrDefault(s => s.DeviceId == affect.DeviceId && s.Id == sectId);
                        if (sect != null)
                        {
                            var inf = new AffectInfoModel()
                            {
                                Id = affect.Id,
                                Class = affect.Class,
                                Description= affect.Description
                            };
                            sect.AffectClasses.Add(inf);
                        }
                    }
                }
                else
                {
                    var sect = SchemeManager.Sections.FirstOrDefault(s => s.DeviceId == affect.DeviceId && s.Id == affect.SectionId);
                    if (sect != null)
                    {
                        var inf = new AffectInfoModel()
                        {
                            Id = affect.Id,
                            Class = affect.Class,
                            Description = affect.Description
                        };
                        sect.AffectClasses.Add(inf);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Set true when the FILES request answers with result -11. From then on, OpenFile stores
    /// substrates in the local cache instead of uploading them, even if the configuration asks for
    /// server saving.
    /// </summary>
    public bool localSaving = false;
    void LoadSchemes()
    {
    }
    /// <summary>
    /// Переименование определённой страницы
    /// </summary>
    /// <param name="page">Страница для переименования</param>
    public async void RenamePage(PagePresenter page, bool newPage)
    {
        // Shows the naming dialog until a valid name is given or the dialog is cancelled.
        // Cancelling a freshly added page deletes it; cancelling a rename leaves the page
        // unchanged.
        if (page != null)
        {
            bool error = false;
            // The error flag is reset on each pass. Any validation failure sets it again, so the
            // dialog reopens after its error message.
            do
            {
                error = false;
                SiteSchemePageNamingWindow pageReanmeWindow = new SiteSchemePageNamingWindow();
                // The dialog starts with the current page name, and its view model gets the window
                // so it can close itself with a result.
                pageReanmeWindow.DataContext = new SiteSchemePageNamingViewModel(page.Name);//Говорим окну ввода нового имени об имени объекта, с которым ему предстоит работать
                (pageReanmeWindow.DataContext as SiteSchemePageNamingViewModel).UserControl = pageReanmeWindow;
                string newName = null;//Получаем новое имя
                if (UserControl is SiteSchemeWindow)
                    newName = await pageReanmeWindow.ShowDialog<string>(UserControl as SiteSchemeWindow);
                else
                    newName = await pageReanmeWindow.ShowDialog<string>(App.MainWindow);
                // A null result means the dialog was closed without a name.
                if (newName != null)
                {
                    if (!string.IsNullOrWhiteSpace(newName.Trim()))
                    {
                        // Emptiness and length are checked on the trimmed text, but the untrimmed
                        // text is stored and compared. For example, " ab " trims to length 2 and
                        // is rejected, while " abc " is accepted and saved with its spaces.
                        if (newName.Trim().Length >= 3)
                        {
                            bool dup = false;
                            foreach (var p in SchemeManager.Pages)
                            {
                                // The page being renamed is excluded, so keeping its own name is
                                // not a duplicate.
                                if ((p != page) && (p.Name == newName))
                                    dup = true;
                            }
                            if (!dup)
                                page.Name = newName;//И если оно не пустое - переименовываем страницу
                            else
                            {
                                error = true;
                                if (UserControl is SiteSchemeWindow)
                                    await MB.Show(App.StringResourcesService["nameExists"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, (UserControl as SiteSchemeWindow));
                                else
                                    await MB.Show(App.StringResourcesService["nameExists"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, App.MainWindow);
                            }
                        }
                        else
                        {
                            error = true;
                            if (UserControl is SiteSchemeWindow)
                                await MB.Show(App.StringResourcesService["nameShorterThanThree"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, (UserControl as SiteSchemeWindow));
                            else
                                await MB.Show(App.StringResourcesService["nameShorterThanThree"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, App.MainWindow);
                        }

                    }
                    else
                    {
                        error = true;
                        if (UserControl is SiteSchemeWindow)
                            await MB.Show(App.StringResourcesService["nameEmpty"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, (UserControl as SiteSchemeWindow));
                        else
                            await MB.Show(App.StringResourcesService["nameEmpty"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, App.MainWindow);
                    }
                }
                else if (newPage)
                    DeleteCurrentPage();
            }
            while (error);
        }
    }

    /// <summary>
    /// Subscribes only the first added page's layer with index 1, the same layer HaveBuilding
    /// inspects, so building changes on that page refresh HaveBuilding.
    /// </summary>
    void Pages_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null && e.NewItems.Count > 0)
            (e.NewItems[0] as PagePresenter).ObjectsLayers[1].Objects.CollectionChanged += Objects_CollectionChanged;
        this.RaisePropertyChanged(nameof(HaveBuilding));
    }

    void Objects_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        this.RaisePropertyChanged(nameof(HaveBuilding));
    }

    #endregion

    #region Ctor/Dtor
    public Avalonia.Controls.ToolTip tip;
    uint commandId;
    private uint getSiteSchemeCommandId;

    /// <summary>
    /// Setup order matters. Manager and event handlers come first, then the files and token
    /// requests, then selection and permissions, and finally the scheme itself is loaded, either
    /// from _model or by a server request whose id is kept for matching.
    /// </summary>
    public SiteSchemeViewModel(SiteModel site, SiteSchemeGetModel _model = null, bool? IsEditMode = null)
    {
        Title = string.Format(App.StringResourcesService["xSiteScheme"], site.Name);
        FieldText = App.StringResourcesService["schemeLoading"];
        // Zones and sections are built before the manager, because the manager is constructed with
        // them and the affect handlers later search its Zones and Sections.
        SchemeManager = new Manager(CreateSchemeZones(site));
        SchemeManager.zoomOptimized = false;
        this.UserControlChanged += SiteSchemeViewModel_UserControlChanged;
        // These subscriptions are made before any request is sent, so no reply can arrive
        // unhandled.
        App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        App.ImagesService.WebTokenReceived += ImagesService_WebTokenReceived;
        App.ImagesService.GetToken();
        SchemeManager.OnSvgLoadingError += SchemeManager_OnSvgLoadingError;
        SchemeManager.OnSvgLoaded += SchemeManager_OnSvgLoaded;
        SchemeManager.OnAlarmDetected += SchemeManager_OnAlarmDetected;
        // The FILES reply fills ImageFiles, which substrates with a Substrate| URL need. It can
        // also set localSaving.
        App.RequestService.GetFiles(site.Id);
        // GetModel is kept only for view-only opening (IsEditMode false), where the FILES reply
        // reloads it.
        if (IsEditMode.HasValue && !IsEditMode.GetValueOrDefault())
            GetModel = _model;
        ObjectToManage = SchemeManager.ObjectToManage;
        SchemeManager.Pages.CollectionChanged += Pages_CollectionChanged;
        Site = site;
        // EditMode is still null at this point, so the SelectedPage setter treats the user as
        // being in edit mode.
        SelectedPage = SchemeManager.CurrentPage;
        if (SelectedPage != null)
        {
            SelectedObject = SchemeManager.CurrentPage.SelectedObject;
        }
        // Role defaults: engineers may create pages and save, while other roles start on the
        // manage tool without either right.
        if (App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer))
        {
            CanCreatePage = true;
            CanSaveOnServer = true;
        }
        else
        {
            ManageToolSelected = true;
            CanCreatePage = false;
            CanSaveOnServer = false;
        }
        // An explicit IsEditMode overrides the role defaults. True keeps engineers editing, with
        // selection on and the selection tool active. False turns off page creation, saving and
        // object selection for everyone.
        if (IsEditMode.HasValue)
        {
            if (IsEditMode.Value)
            {
                if (App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer))
                {
                    CanCreatePage = true;
                    CanSaveOnServer = true;
                    CanSelectedObjects = true;
                    SelectSelectionTool();
                }
                else
                {
                    ManageToolSelected = true;
                }
            }
            else
            {
                ManageToolSelected = false;
                CanCreatePage = false;
                CanSaveOnServer = false;
                CanSelectedObjects = false;
            }
        }
        // Stored only after the permission setup. Setters that ran earlier in the constructor saw
        // EditMode as null.
        EditMode = IsEditMode;
        SchemeManager.OnObjectToManageChanged += SchemeManager_OnObjectToManageChanged;

        // Without a passed model the scheme is requested from the server, and the returned id is
        // compared in the SITE_PLAN_GET branch of ResponseService_AfterResponseHandled.
        if (_model == null)
            getSiteSchemeCommandId = App.RequestService.GetSiteScheme(site.Id);
        else
        {
            // With a passed model the scheme loads synchronously and the first page is selected,
            // matching what the SITE_PLAN_GET reply does.
            SchemeManager.LoadFromSvg(_model.SiteSchemeSvg);
            this.RaisePropertyChanged(nameof(HavePages));
            this.RaisePropertyChanged(nameof(ManageVisible));
            if (SchemeManager.Pages.Count > 0)
                SelectedPage = SchemeManager.Pages.First();
            this.RaisePropertyChanged(nameof(PageSelected));
            FieldText = App.StringResourcesService["noScheme"];
        }
    }

    /// <summary>
    /// Raised by the manager when an SVG cannot be loaded. It shows the localized schemeNotLoaded
    /// error without awaiting it.
    /// </summary>
    private void SchemeManager_OnSvgLoadingError()
    {
        if (UserControl is SiteSchemeWindow)
            MB.Show(App.StringResourcesService["schemeNotLoaded"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, (UserControl as SiteSchemeWindow));
        else
            MB.Show(App.StringResourcesService["schemeNotLoaded"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, App.MainWindow);
    }

    /// <summary>
    /// Moves the view to the alarm point only while the manage tool is active, so editing tools
    /// keep the view where it is.
    /// </summary>
    private void SchemeManager_OnAlarmDetected(PointObject pointToFocus)
    {
        if (ManageToolSelected)
        {
            PageControl.SetFocusOnPoint(pointToFocus.X, pointToFocus.Y);
        }
    }

    /// <summary>
    /// Fits a page into the control by lowering its zoom, never raising it above 1. It takes the
    /// bounding box of the substrate and all object points, then compares the control size against
    /// half of that box. For example, with a 4000x2000 box and an 800x600 control, rW is 2000 and
    /// rH is 1000, giving dW 0.4 and dH 0.6, so the zoom is set to 0.4.
    /// </summary>
    public void CalculateOptimalZoom(PagePresenter page)
    {
        // The box starts at 0,0, so it always includes the origin even when every point lies far
        // from it.
        double Xmin = 0;
        double Ymin = 0;
        double Xmax = 0;
        double Ymax = 0;
        // A substrate replaces the starting box with its own corners. Objects can then only widen
        // it.
        if (page.Substrate != null)
        {
            Xmin = page.Substrate.TopLeft.X;
            Ymin = page.Substrate.TopLeft.Y;

            Xmax = page.Substrate.BottomRight.X;
            Ymax = page.Substrate.BottomRight.Y;
        }

        // Walks every layer and every object point, widening the box to cover each one.
        foreach (var layer in page.ObjectsLayers)
        {
            foreach (var obj in layer.Objects)
            {
                var points = obj.GetPoints();
                foreach (var p in points)
                {
                    if (Xmin > p.X)
                        Xmin = p.X;
                    if (Ymin > p.Y)
                        Ymin = p.Y;
                    if (Xmax < p.X)
                        Xmax = p.X;
                    if (Ymax < p.Y)
                        Ymax = p.Y;
                }
            }
        }
        double H = (Ymax - Ymin);
        double W = (Xmax - Xmin);
        // An empty box, meaning no substrate and all points at the origin, is skipped to avoid
        // dividing by zero.
        if (!(H == 0 && W == 0))
        {
            double pH = PageControl.Bounds.Height;
            double pW = PageControl.Bounds.Width;
            double rH = H * 0.5;
            double rW = W * 0.5;

            double dW = pW / rW;
            double dH = pH / rH;

            // The smaller ratio wins, so both width and height fit.
            var d = dW < dH ? dW : dH;
            // A ratio of 1 or more means the content already fits, and the page keeps its current
            // zoom.
            if (d < 1)
                page.PageState.Zoom = d;
        }
    }

    public void ZoomingBlockSwitch()
    {
        // Toggles the lock through the BlockZooming setter, so the page control and the status
        // text update as well.
        BlockZooming = !BlockZooming;
    }
    #endregion

    /// <summary>
    /// On double-tap with the manage tool over a section PathObject, users with an operator,
    /// officer, police squad or squad dispatcher role start handling the first listed alarm of that
    /// section's device in the alarm manager dock.
    /// </summary>
    public void DoubleTapped()
    {
        if (ManageToolSelected)
        {
            if (SchemeManager.ObjectToManage != null)
            {
                if (SchemeManager.ObjectToManage is PathObject)
                {
                    if ((App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator)
                        || App.DataService.Roles.Roles.HasFlag(RolesEnum.Officer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.PoliceSquad))
                        || App.DataService.Roles.Roles.HasFlag(RolesEnum.SquadDispatcher))
                    {
                        var sec = (SchemeManager.ObjectToManage as PathObject);
                        var dev = Site.Devices.FirstOrDefault(d => d.Id == sec.ActiveModel.DeviceId);
                        var sect = dev.Sections.FirstOrDefault(s => s.Id == sec.ActiveModel.Id);

                        // The alarm manager is searched among the docks of the main window's view
                        // model. Nothing happens if that dock is not open or the device has no
                        // alarm in it.
                        var tabItem = (((App.ShellService.MainWindow).DataContext as MainWindowViewModel).FindDock<AlarmManagerControl, AlarmManagerControlViewModel>());
                        if (tabItem != null)
                        {
                            var alarm = tabItem.Item2.Alarms.FirstOrDefault(a => a.DeviceId == dev.Id);
                            if (alarm != null)
                            {
                                tabItem.Item2.StartHandleAlarm(alarm);
                            }
                        }
                    }
                }
            }
        }
    }
    #region Handlers
    /// <summary>
    /// The first time the host control appears with a measured, non-zero size, every page is fitted
    /// and the result is applied. zoomOptimized then stops this from repeating. The zoom lock is
    /// reset by role on every call.
    /// </summary>
    private void SiteSchemeViewModel_UserControlChanged(object? sender, EventArgs e)
    {
        if (!SchemeManager.zoomOptimized)
        {
            if (PageControl != null && PageControl.Bounds.Height != 0 && PageControl.Bounds.Width != 0)
            {
                foreach (var page in SchemeManager.Pages)
                {
                    // A substrate whose image never loaded is dropped before fitting, so its
                    // corners do not widen the bounding box.
                    if (page.Substrate?.Image?.Source == null)
                        page.Substrate = null;
                    CalculateOptimalZoom(page);
                }
                PageControl.UpdateZoomByState();
                SchemeManager.zoomOptimized = true;
            }
        }
        // Engineers can zoom freely; every other role starts with zooming locked.
        if (App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer))
        {
            BlockZooming = false;
        }
        else
        {
            BlockZooming = true;
        }
    }

    /// <summary>
    /// Starts the server upload and remembers the command id, path and file name, so the FILE_ADD
    /// reply can add the image to ImageFiles. A second upload before the reply overwrites these, so
    /// only the latest one is matched.
    /// </summary>
    public void UploadSubstrateAsync(ImageObject substrate)
    {
        addCommandId = App.ImagesService.SaveFile(substrate.Path, Site.Id, substrate.FileName);
        filePathToAdd = substrate.Path;
        fileNameToAdd = substrate.FileName;
    }

    private uint? addCommandId = null;
    private string? filePathToAdd = null;
    private string? fileNameToAdd = null;

    /// <summary>
    /// Runs after the manager finishes loading an SVG. It resolves each pending substrate image by
    /// its URL form, then fits pages to the control if it is already measured, and subscribes to
    /// substrate changes of every page.
    /// </summary>
    private async void SchemeManager_OnSvgLoaded()
    {
        foreach (var img in SchemeManager.substratesToLoad)
        {
            if (img.Url != null)
            {
                // Web URLs are fetched through the images service with the web token, which
                // arrives through ImagesService_WebTokenReceived.
                if (img.Url.StartsWith("http"))
                {
                    Bitmap? imageBitmap = await App.ImagesService?.LoadFile(Site.Id, img.Url, token);
                    img.Image = new Avalonia.Controls.Image(){ Source=imageBitmap};
                }
                else
                {
                    // An existing local file is loaded directly. Its location moves to Path and
                    // Url is emptied, so the URL is not resolved again.
                    if(File.Exists(img.Url))
                    {
                        img.Path = img.Url;
                        img.Url = "";
                        var bmp = new Bitmap(img.Path);
                        img.Image = new Avalonia.Controls.Image() { Source = bmp };
                    }
                    else if (img.Url.Contains(".cache") && img.Url.Contains("images"))
                    {
                        // A path pointing into the local image cache is cut back to start at
                        // .cache, which is the relative folder OpenFile writes to. For example, a
                        // stored path ending in .cache/images/5/plan.png becomes just
                        // .cache/images/5/plan.png relative to the working folder.
                        var ind = img.Url.IndexOf(".cache");
                        var shortPath = img.Url.Substring(ind);
                        if(File.Exists(shortPath))
                        {
                            img.Path = shortPath;
                            img.Url = "";
                            var bmp = new Bitmap(img.Path);
                            img.Image = new Avalonia.Controls.Image() { Source = bmp };
                        }
                    }
                    else if(img.Url.StartsWith("Substrate|"))
                    {
                        // Server-stored substrates are matched by their full Substrate|... name
                        // against ImageFiles. Nothing is resolved while that list is still empty
                        // or null.
                        if (ImageFiles != null && ImageFiles.Count > 0)
                        {
                            var image = ImageFiles.FirstOrDefault(i => i.Name == img.Url);
                            if (image != null)
                            {
                                img.FileName = img.Url;
                                img.Url = "";
                                img.Image = image.Value;
                            }
                        }
                    }
                }
            }
        }
        // Fitting here runs on every load if the control is measured, regardless of zoomOptimized,
        // and sets the flag so UserControlChanged skips its own pass.
        if (UserControl != null && PageControl != null)
        {
            if (PageControl.Bounds.Height != 0 && PageControl.Bounds.Width != 0)
            {
                foreach (var page in SchemeManager.Pages)
                {
                    if (page.Substrate?.Image?.Source == null)
                        page.Substrate = null;
                    CalculateOptimalZoom(page);
                }
                PageControl.UpdateZoomByState();
                SchemeManager.zoomOptimized = true;
            }
        }
        foreach (var page in SchemeManager.Pages)
        {
            // Each loaded page reports substrate changes, so IsHaveSubstrateOnEditMode stays
            // current.
            page.OnSubstrateChanged += Substrate_PropertyChanged;
        }
        this.RaisePropertyChanged(nameof(IsHaveSubstrateOnEditMode));
    }

    string token = null;
    /// <summary>
    /// The token is stored through App.ShellService.AddAction, the same path used for the other
    /// state changes in this class. A null token is ignored.
    /// </summary>
    private void ImagesService_WebTokenReceived(string token)
    {
        if (token != null)
            App.ShellService.AddAction(() =>
            {
                this.token = token;
            });
    }
    /// <summary>
    /// Refreshes the description and arm button when the object under the pointer changes, and
    /// closes the host's context menu. The host is either a SiteSchemeWindow or a
    /// SiteSchemeControl.
    /// </summary>
    private void SchemeManager_OnObjectToManageChanged()
    {
        this.RaisePropertyChanged(nameof(Description));
        this.RaisePropertyChanged(nameof(IsArmVisible));
        if (UserControl is SiteSchemeWindow)
            (UserControl as SiteSchemeWindow).CloseContextMenu();
        else
            (UserControl as SiteSchemeControl).CloseContextMenu();
    }

    /// <summary>
    /// Dispatches server replies by query name. Reply-driven UI work is queued through
    /// App.ShellService.AddAction. Any exception raised while dispatching is logged rather than
    /// thrown back to the response service.
    /// </summary>
    private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
    {
        try
        {
            bool ResultTrue;
            switch (response.Query)
            {
                case "SITE_SET":
                    // A save counts as successful for any non-negative result. The success message
                    // appears only for the reply to this view model's own SaveOnServer, matched by
                    // commandId.
                    if (response.Result >= 0)
                    {
                        if (commandId == response.Id)
                        {
                            App.ShellService.AddAction(async () =>
                            {
                                try
                                {
                                    await MB.Show(App.StringResourcesService["schemeSaved"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as Window);
                                }
                                catch(Exception ex)
                                {
                                    App.LogService.Print(ex.Message);
                                }
                            });
                        }
                    }
                    else
                        App.ShellService.AddAction(async () =>
                        {
                            if (UserControl is SiteSchemeWindow)
                                await MB.Show(App.StringResourcesService["schemeNotSaved"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as SiteSchemeWindow);
                            else
                                await MB.Show(App.StringResourcesService["schemeNotSaved"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, App.MainWindow);
                        });
                    break;
                case "SITE_PLAN_GET":
                    // Only the reply to the request sent by the constructor is handled. A result
                    // above zero is success; anything else shows the localized error text for that
                    // code.
                    if (response.Id == getSiteSchemeCommandId)
                    {
                        if (response.Result > 0)
                        {
                            App.ShellService.AddAction(() =>
                            {
                                SiteSchemeGetModel Model = SiteSchemeGetModel.ParseModel(packet);
                                // An empty SVG leaves the pages as they are, but the
                                // page-dependent flags are still raised and FieldText still
                                // changes.
                                if (!string.IsNullOrWhiteSpace(Model.SiteSchemeSvg))
                                    SchemeManager.LoadFromSvg(Model.SiteSchemeSvg);
                                this.RaisePropertyChanged(nameof(HavePages));
                                this.RaisePropertyChanged(nameof(ManageVisible));
                                if (SchemeManager.Pages.Count > 0)
                                    SelectedPage = SchemeManager.Pages.First();
                                this.RaisePropertyChanged(nameof(PageSelected));
                                FieldText = App.StringResourcesService["noScheme"];
                            });
                        }
                        else
                        {
                            App.ShellService.AddAction(() =>
                            {
                                if (UserControl is SiteSchemeWindow)
                                    MB.Show(App.StringResourcesService["schemeNotReceived"] + " " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as SiteSchemeWindow);
                                else
                                    MB.Show(App.StringResourcesService["schemeNotReceived"] + " " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, App.MainWindow);
                                FieldText = App.StringResourcesService["noScheme"];
                            });
                        }
                    }
                    break;
                case "FILES":
                    // Each file is turned into a bitmap and an Image control with Id, file name
                    // and image. Result -11 instead switches OpenFile to local saving.
                    if (response.Result > 0)
                    {
                        var files = FileModel.ParseModels(packet);
                        App.ShellService.AddAction(() =>
                        {
                            ImageFiles = new ObservableCollection<IdNameTypeEntryModel<Avalonia.Controls.Image>>();
                            foreach (var file in files)
                            {
                                var bitmap = App.ImagesService.GetBitmapFromFile(file);
                                var image = new Avalonia.Controls.Image() { Source = bitmap };
                                ImageFiles.Add(new IdNameTypeEntryModel<Avalonia.Controls.Image>()
                                {
                                    Id = file.Id.ToString(),
                                    Name = file.FileName,
                                    Value = image
                                });
                            }
                            // In view-only mode the passed scheme is reloaded after the image list
                            // exists, so that Substrate| URLs can be matched in
                            // SchemeManager_OnSvgLoaded.
                            if(EditMode == false)
                            {
                                if (GetModel != null)
                                {
                                    SchemeManager.Pages.Clear();
                                    SchemeManager.LoadFromSvg(GetModel.SiteSchemeSvg);
                                    SelectedPage = SchemeManager.CurrentPage;
                                }
                            }
                        });
                    }
                    else if(response.Result == -11)
                    {
                        localSaving = true;
                    }
                    break;
                case "FILE_ADD":
                    // Success requires both the pending upload's command id and a result of
                    // exactly 1. Any other FILE_ADD reply is ignored.
                    if (response.Id == addCommandId)
                        ResultTrue = response.Result == 1;
                    else
                        ResultTrue = false;
                    if(ResultTrue)
                    {
                        App.ShellService.AddAction(() =>
                        {
                            if(filePathToAdd != null)
                            {
                                Bitmap bitmap = null;
                                using (var stream = new FileStream(filePathToAdd, FileMode.Open))
                                    bitmap = new Bitmap(stream);
                                var image = new Avalonia.Controls.Image() { Source = bitmap };

                                // The local Id is the smallest non-negative number not yet used as
                                // an Id string. For example, with ids 0, 1 and 3 present, the new
                                // file gets 2.
                                int newFileId = 0;
                                while (ImageFiles.Any(f => f.Id == newFileId.ToString()))
                                    newFileId++;
                                ImageFiles.Add(new IdNameTypeEntryModel<Avalonia.Controls.Image>()
                                {
                                    Id = newFileId.ToString(),
                                    Name = fileNameToAdd,
                                    Value = image
                                });

                                // The pending fields are cleared, so a repeated reply with the
                                // same id finds no path and adds nothing.
                                filePathToAdd = null;
                                addCommandId = null;
                                fileNameToAdd = null;
                                MB.Show(App.StringResourcesService["imageAdded"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as Window);
                            }
                        });
                    }
                    break;
                default:
                    break;
            }
        }
        catch(Exception e)
        {
            App.LogService.Print(e);
        }
    }
    #endregion

    #region Commands

    /// <summary>
    /// The substrate handler is removed before deletion so the deleted page no longer raises
    /// updates. The selection then follows whatever page the manager makes current.
    /// </summary>
    public void DeleteCurrentPage()
    {
        SelectedPage.OnSubstrateChanged -= Substrate_PropertyChanged;
        SchemeManager.DeletePage(SchemeManager.CurrentPage);
        SelectedPage = SchemeManager.CurrentPage;
        this.RaisePropertyChanged(nameof(HavePages));
        this.RaisePropertyChanged(nameof(ManageVisible));
        this.RaisePropertyChanged(nameof(IsAnyObjectSelected));
    }
    /// <summary>
    /// Asks for confirmation, parented to a SiteSchemeWindow host, before deleting the current
    /// page.
    /// </summary>
    public async void DeleteCurrentPageCommand()
    {
        var res = await MB.Show(App.StringResourcesService["qDeleteCurrentScheme"], App.StringResourcesService["confirmation"], MessageBoxButton.YesNo, MessageBoxImage.Question, UserControl as SiteSchemeWindow);
        if (res == MessageBoxResult.Yes)
            DeleteCurrentPage();
    }
    public void RemoveSelectedItem()
    {
        if ((SchemeManager.CurrentTool is SelectTool))
        {
            SelectTool selectTool = (SchemeManager.CurrentTool as SelectTool);
            selectTool.RemoveSelectedObject();
        }
    }
    /// <summary>
    /// Swaps the selected page for a fresh one at the same position in Pages. ResetCurrentPage
    /// creates the replacement, and it must be subscribed again for substrate changes.
    /// </summary>
    public void NewScheme()
    {
        var index = SchemeManager.Pages.IndexOf(SelectedPage);
        SchemeManager.ResetCurrentPage();
        var page = SchemeManager.CurrentPage;
        SchemeManager.Pages[index] = page;
        SelectedPage = page;
        page.OnSubstrateChanged += Substrate_PropertyChanged;
    }

    public void OpenInstruction()
    {
        SchemeManagerInstructionWindow window = new SchemeManagerInstructionWindow();
        if (UserControl is SiteSchemeWindow)
            window.ShowDialog(UserControl as SiteSchemeWindow);
        else
            window.ShowDialog(App.MainWindow);
    }


    /// <summary>
    /// Converts all pages to SVG, stores it as the site's plan and sends the site to the server.
    /// commandId is kept so the SITE_SET reply can show the success message.
    /// </summary>
    public void SaveOnServer()
    {
        var plan = SchemeManager.ConvertToSvg();

        Site.SitePlan = plan;
        commandId = App.RequestService.SetSite(Site);
    }

    /// <summary>
    /// Adds an empty page, makes it current and subscribes its layers for HaveBuilding updates,
    /// then asks for a name.
    /// </summary>
    public void AddNewPage()
    {
        if (SelectedPage != null)
            SelectionToolSelected = true;
        SchemeManager.AddPage();
        SelectedPage = SchemeManager.CurrentPage;
        foreach (var layer in SelectedPage.ObjectsLayers)
        {
            layer.Objects.CollectionChanged += Objects_CollectionChanged;
        }
        // RenamePage is async void and is not awaited, so the lines below run while the naming
        // dialog is still open. If the dialog is cancelled, the page is deleted later.
        RenamePage(SelectedPage, true);
        SelectedPage.OnSubstrateChanged += Substrate_PropertyChanged;
        this.RaisePropertyChanged(nameof(HavePages));
        this.RaisePropertyChanged(nameof(ManageVisible));
        this.RaisePropertyChanged(nameof(IsAnyObjectSelected));
        this.RaisePropertyChanged(nameof(IsHaveSubstrateOnEditMode));
    }

    /// <summary>
    /// Raised by pages when their substrate changes. It only refreshes the derived flag.
    /// </summary>
    private void Substrate_PropertyChanged()
    {
        this.RaisePropertyChanged(nameof(IsHaveSubstrateOnEditMode));
    }

    /// <summary>
    /// Entry point for renaming an existing page. A cancelled dialog leaves the page unchanged.
    /// </summary>
    public void RenameCurrentPage(object page)
    {
        RenamePage(page as PagePresenter, false);
    }

    /// <summary>
    /// Clears the selected page after confirmation, but only when hosted in a SiteSchemeWindow. In
    /// any other host the call does nothing.
    /// </summary>
    public async void Clear()
    {
        if (UserControl is SiteSchemeWindow)
        {
            var res = await MB.Show(App.StringResourcesService["qClearField"], App.StringResourcesService["confirmation"], MessageBoxButton.YesNo, MessageBoxImage.Question, UserControl as SiteSchemeWindow);
            if (res == MessageBoxResult.Yes)
                SelectedPage.Clear();
        }
    }

    /// <summary>
    /// Picks an image, checks its size, and either uploads it or copies it into the local cache
    /// before setting it as the selected page's substrate. The substrate is placed at 0,0 with the
    /// bitmap's pixel size.
    /// </summary>
    public async void OpenFile()
    {
        try
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = App.StringResourcesService["imageSelection"];//указание заголовка окна
            dialog.Filters.Add(new FileDialogFilter()
            {
                Name = App.StringResourcesService["images"],
                Extensions = { "bmp", "png", "jpg", "jpeg" }
            });
            dialog.Filters.Add(new FileDialogFilter()
            {
                Name = "Bitmap",//указание имени типа файла в диалоге выбора
                Extensions = { "bmp" }//указание доступных расширений для файла
            });
            dialog.Filters.Add(new FileDialogFilter()
            {
                Name = "Png imaage",//указание имени типа файла в диалоге выбора
                Extensions = { "png" }//указание доступных расширений для файла
            });
            dialog.Filters.Add(new FileDialogFilter()
            {
                Name = "jpg imaage",//указание имени типа файла в диалоге выбора
                Extensions = { "jpg", "jpeg" }//указание доступных расширений для файла
            });
            dialog.Filters.Add(new FileDialogFilter()
            {
                Name = "all",//указание имени типа файла в диалоге выбора
                Extensions = { "*" }//указание доступных расширений для файла
            });
            try
            {
                string[] paths;
                if (UserControl is SiteSchemeWindow)
                    paths = await dialog.ShowAsync(UserControl as Window);//Ожидание выбора и получение пути открываемого файла
                else
                    paths = await dialog.ShowAsync(App.MainWindow);//Ожидание выбора и получение пути открываемого файла

                if (paths.Length != 0)
                {
                    try
                    {
                        FileStream fileInfo = new FileStream(paths[0], FileMode.Open, FileAccess.Read);
                        // Files of 4194304 bytes (4 MiB) or more are rejected with the
                        // imageTooHeavy message before decoding.
                        if (fileInfo.Length < 4194304)
                        {
                            fileInfo.Close();
                            bool normalSize = true;
                            Bitmap bitmap = new Bitmap(paths[0]);
                            var ext = Path.GetExtension(paths[0]);
                            // Only png, jpg and jpeg files are also limited by pixel count. For
                            // example, 4000x2500 is 10,000,000 pixels, which exceeds 8,000,000 and
                            // is rejected, while bmp files skip this check.
                            if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
                                if ((bitmap.PixelSize.Height * bitmap.PixelSize.Width) > 8000000)
                                    normalSize = false;
                            if (normalSize)
                            {
                                string name = "";
                                // A server-saved substrate is named Substrate|pageId|fileName.
                                // SchemeManager_OnSvgLoaded later recognises that prefix and
                                // matches the name against ImageFiles.
                                if (App.ConfigurationService.Sites_SchemeSaveSubstrateOnServer && !localSaving)
                                    name = $"Substrate|{SelectedPage.Id}|{Path.GetFileName(paths[0])}";
                                else
                                    name = Path.GetFileName(paths[0]);
                                var substrate = SchemeManager.ObjectsCreator.CreateSubstrate(0, 0, bitmap.PixelSize.Width,
                                bitmap.PixelSize.Height, bitmap, name, paths[0]);
                                if (App.ConfigurationService.Sites_SchemeSaveSubstrateOnServer && !localSaving)
                                {
                                    UploadSubstrateAsync(substrate);
                                }
                                else
                                {
                                    int i = 0;
                                    // Local substrates are copied under .cache/images/siteId/, the
                                    // folder whose paths SchemeManager_OnSvgLoaded can resolve
                                    // again.
                                    string dir = $".cache/images/{Site.Id}/";
                                    if (!System.IO.Directory.Exists(dir))
                                        System.IO.Directory.CreateDirectory(dir);
                                    string newPath = dir + name;
                                    string newPathNotExist = dir + name;
                                    // A counter is inserted before the extension until the name is
                                    // free. For example, if plan.png exists, the copy becomes
                                    // plan_1.png, then plan_2.png if that one exists too.
                                    while (File.Exists(newPathNotExist))
                                    {
                                        i++;
                                        newPathNotExist = newPath.Insert(newPath.Length - ext.Length, $"_{i}");
                                    }
                                    string path = Path.GetFullPath(paths[0]);
                                    string dest = Path.GetFullPath(newPathNotExist);
                                    if (!File.Exists(newPathNotExist))
                                        File.Copy(path, dest);
                                    substrate.Path = newPathNotExist;
                                }
                                // The substrate is assigned in both branches, even though the
                                // upload reply has not arrived yet, and the manager is told to
                                // redraw.
                                selectedPage.Substrate = substrate;
                                
                                SchemeManager.Invalidate.Invoke();
                            }
                            else
                            {
                                MB.Show(App.StringResourcesService["imageTooBig"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as SiteSchemeWindow);
                            }
                        }
                        else
                            MB.Show(App.StringResourcesService["imageTooHeavy"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as SiteSchemeWindow);
                    }
                    catch (Exception e)
                    {
                        if (UserControl is SiteSchemeWindow)
                            MB.Show(App.StringResourcesService["imageNotLoaded"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as SiteSchemeWindow);
                        else
                            MB.Show(App.StringResourcesService["imageNotLoaded"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, App.MainWindow);
                    }
                        // Raised after every chosen file, whether it was accepted, rejected or
                        // failed to load.
                        this.RaisePropertyChanged(nameof(IsHaveSubstrateOnEditMode));
                }
            }
            catch (Exception e)
            {
                App.LogService.Print(e);
            }
        }
        catch (Exception e) 
        { 
            // Anything thrown while building the dialog is shown to the user. Failures after that
            // point are logged or reported with their own messages.
            await MB.Show(e.Message, App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window); 
        }

    }
    /// <summary>
    /// Leaves the manager with no active tool, which is where turning the selection flag off leads.
    /// </summary>
    public void ClearTool()
    {
        SchemeManager.CurrentTool = null;
    }

    public void SelectWallTool()
    {
        // Each Select*Tool method takes the first tool of its type from SchemeManager.Tools and
        // leaves the current tool unchanged when none exists.
        var tool = SchemeManager.Tools.FirstOrDefault(t => t is WallTool);
        if (tool != null)
            SchemeManager.CurrentTool = tool;
    }
    /// <summary>
    /// Non-engineers always get the manage tool here. Engineers get the selection tool only when a
    /// page is current; with no page, no tool is active.
    /// </summary>
    public void SelectSelectionTool()
    {
        if (!(App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer)))
        {
            SelectManageTool();
        }
        else
        {
            if (SchemeManager.CurrentPage != null)
            {
                var tool = SchemeManager.Tools.FirstOrDefault(t => t is SelectTool);
                if (tool != null)
                    SchemeManager.CurrentTool = tool;
            }
            else
                ClearTool();
        }
    }

    /// <summary>
    /// Picks the same PathTool as SelectSectionTool, so UntoggleTools clears SectionToolSelected
    /// for it.
    /// </summary>
    public void SelectPathTool()
    {
        var tool = SchemeManager.Tools.FirstOrDefault(t => t is PathTool);
        if (tool != null)
            SchemeManager.CurrentTool = tool;
    }

    public void SelectRoomTool()
    {
        var tool = SchemeManager.Tools.FirstOrDefault(t => t is RoomTool);
        if (tool != null)
            SchemeManager.CurrentTool = tool;
    }
    
    public void SelectDeviceTool()
    {
        var dev = SchemeManager.Tools.FirstOrDefault(t => t is DeviceTool);
        if (dev != null)
            SchemeManager.CurrentTool = dev;
    }
    
    public void SelectAperureTool()
    {
        var tool = SchemeManager.Tools.FirstOrDefault(t => t is WallUnitTool);
        if (tool != null)
            SchemeManager.CurrentTool = tool;
    }

    public void SelectSectionTool()
    {
        var tool = SchemeManager.Tools.FirstOrDefault(t => t is PathTool);
        if (tool != null)
            SchemeManager.CurrentTool = tool;
    }

    public void SelectBuildingTool()
    {
        var building = SchemeManager.Tools.FirstOrDefault(t => t is BuildingTool);
        if (building != null)
            SchemeManager.CurrentTool = building;
    }

    /// <summary>
    /// Besides switching tools, this makes the manage menu visible. The menu stays visible until
    /// the next UntoggleTools call.
    /// </summary>
    public void SelectManageTool()
    {
        var tool = SchemeManager.Tools.FirstOrDefault(t => t is ManageTool);
        if (tool != null)
            SchemeManager.CurrentTool = tool;
        IsMenuVisible = true;
    }

    public void SelectTextTool()
    {
        var text = SchemeManager.Tools.FirstOrDefault(t => t is TextTool);
        if (text != null)
            SchemeManager.CurrentTool = text;
    }
    #endregion
}
