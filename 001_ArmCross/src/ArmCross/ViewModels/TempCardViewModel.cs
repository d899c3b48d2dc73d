using ArmCross.Models;
using ArmCross.Models.ScheduleEntryModel;
using ArmCross.Services;
using DynamicData;
using DynamicData.Binding;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;

namespace ArmCross.ViewModels
{
    public class TempCardViewModel:ViewModelBase
    {
        public SiteModel Site;

        private string _title = App.StringResourcesService["guardSchedule"];

        public string Title 
        {
            get => _title; 
            set=>this.RaiseAndSetIfChanged(ref _title, value);
        }

        public ObservableCollection<UserModel> Users
        {
            get
            {
                var result = new ObservableCollection<UserModel>();
                var users = App.CacheService.CacheController.GetUsers();
                foreach(var user in users)
                {
                    result.Add(user);
                }
                var devId = App.DataService.DeviceSites.Where(t => (long)t.Site == Site.Id).Select(t => t.DeviceId).Distinct().ToList();
                foreach (var deviceId in devId)
                {
                    var device = App.DataService.Devices.FirstOrDefault(t => (long)t.Id == deviceId);
                    if(device!=null)
                    foreach (var deviceUser in device.DeviceUsers)
                    {
                        ulong phone = 0;
                        if (deviceUser.Phone != null)
                            ulong.TryParse(deviceUser.Phone, out phone);
                        var userModel = new UserModel
                        {
                            Name = deviceUser.Name,
                            Contacts = deviceUser.Comment,
                            Phone = phone,
                            Roles = 0,
                        };
                        userModel.SetType(1);
                        result.Add(userModel);
                    }
                    var usersAdmin = App.CacheService.CacheController.GetUsers()?.Where(Item=>Item.Roles.HasFlag(RolesEnum.HozOrgan)).ToList();
                    if (usersAdmin != null)
                    {
                        foreach (var _user in usersAdmin)
                        {
                            var userModel = result.FirstOrDefault(Item => Item.Id == _user.Id);
                            if (userModel == null)
                            {
                                if (_user.DomainId != 0)
                                    _user.SetType(2);
                                else
                                    _user.SetType(3);
                                result.Add(_user);
                            }
                        }
                    }
                }
                return result;
            }
        }

        private long requestId { get; set; }

        private SectionModel thisSection { get; set; }

        private ZoneModel thisZone { get; set; }

        private DeviceModel thisDevice { get; set; }

        public ICommand LoadShedule;

        private ObservableCollection<ScheduleEntryModel> _entrys;

        public ObservableCollection<ScheduleEntryModel> Entrys
        {
            get => _entrys;
            set => this.RaiseAndSetIfChanged(ref _entrys, value);
        }


        public TempCardViewModel(SiteModel site)
        {
            Site = site;
            Entrys = new ObservableCollection<ScheduleEntryModel>();
            LoadShedule = ReactiveCommand.Create<object>(param => onLoadSchedule(param));
            App.ResponseService.BeforeResponseHandled += OnLoadSchedules;
        }

        private void OnLoadSchedules(object response, object packet)
        {
            try
            {
                var _packet = packet as string;
                var resp = response as DozorEmptyResponseModel;
                switch (resp.Query)
                {
                    case "SCHEDULE_PERIODS":
                        try
                        {
                            if ((long)resp.Id == requestId)
                            {
                                var entrys = JsonConvert.DeserializeObject<DozorDataItems<ScheduleEntryModel>>(_packet);

                                if (entrys != null)
                                {
                                    Entrys.Clear();
                                    foreach (var s in entrys.Items)
                                    {
                                        Entrys.Add(s);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        private void onLoadSchedule(object param)
        {
            try
            {
                thisDevice = null;
                thisSection= null;
                thisZone = null;
                Title = App.StringResourcesService["scheduleIsEmpty"];
                Entrys.Clear();
                if (param == null)
                    return;
                if (param is SiteModel) { }
                else if (param is DeviceModel)
                {
                    var o = param as DeviceModel;
                    var firstSect = o.Sections.FirstOrDefault(Item => Item.Id == 0);
                    thisSection = firstSect;
                    Title = " " + o.Name;
                }
                else if(param is SectionModel)
                {
                    var objectSection = param as SectionModel;
                    Title = string.Format(App.StringResourcesService["xSectionGuardSchedule"], objectSection.Name);
                    thisDevice = App.DataService.Devices.FirstOrDefault(Item => Item.Id == objectSection.Parent.Id);
                    thisSection = thisDevice.Sections.FirstOrDefault(Item => Item.Id == objectSection.Id);
                }
                else if(param is ZoneModel)
                {
                    var objectZone = param as ZoneModel;
                    Title = string.Format(App.StringResourcesService["xSectionGuardSchedule"], objectZone.Name);
                    var sect = objectZone.Parent;
                    var _device = sect.Parent;
                    thisDevice = App.DataService.Devices.FirstOrDefault(Item => Item.Id == _device.Id);
                    thisSection = thisDevice.Sections.FirstOrDefault(Item=>Item.Id==sect.Id);
                    thisZone = thisSection.Zones.FirstOrDefault(Item => Item.Id == objectZone.Id);
                }
                uint sheduleId=0;
                if (thisZone != null)
                    sheduleId = thisZone.SheduleId;
                else
                    sheduleId = thisSection == null ? 0 : thisSection.ScheduleId;
                if (sheduleId != 0)
                {
                    requestId = App.RequestService.RequestSchedulePeriods((int)sheduleId);
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
            }

        }
    }
}
