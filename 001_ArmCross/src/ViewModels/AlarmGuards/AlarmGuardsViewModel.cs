/*
 * View model over the shared App.DataService.AlarmGuards collection that tracks the selected
 * entry. It listens to App.ResponseService.AfterResponseHandled for operator updates. When the
 * updated user has the PoliceSquad role and operates a listed entry, it fetches that user through
 * the cache controller's action queue and assigns it through the shell's queue. MapCommand opens a
 * map dialog for the selected entry's operator. Dispose and the finalizer both remove the
 * subscription.
 */
using ArmCross.Models;
using ArmCross.Models.AlarmGuardModel;
using ArmCross.Services;
using ArmCross.Utils.StringHelper;
using ArmCross.Views.Map;
using Mapsui.Geometries;
using Mapsui.Styles;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ArmCross.ViewModels.AlarmGuards;

public class AlarmGuardsViewModel : ViewModelBase, IDisposable
{
    public ObservableCollection<AlarmGuardModel> GZList { get; }

    private AlarmGuardModel _SelectedGZ;

    public AlarmGuardModel SelectedGZ
    {
        get => _SelectedGZ;
        set => this.RaiseAndSetIfChanged(ref _SelectedGZ, value);
    }

    public bool IsGZSelected
    {
        get => this.SelectedGZ != null;
    }

    public ICommand MapCommand { get; set; }

    public AlarmGuardsViewModel()
    {
        GZList = App.DataService.AlarmGuards;

        App.ResponseService.AfterResponseHandled += OnAfterResponseData;

        MapCommand = ReactiveCommand.Create(Map);
    }

    ~AlarmGuardsViewModel()
    {
        App.ResponseService.AfterResponseHandled -= OnAfterResponseData;
    }


    private void OnAfterResponseData(VallalinEmptyResponseModel response, string packet)
    {
        if (response.Query == "OPERATOR_UPD")
        {
            var userData = JsonConvert.DeserializeObject
                <VallalinResponseModel<UserModel>>
                (packet.ActiveBoolCheck());

            if (userData != null && userData.Data.Roles.HasFlag(RolesEnum.PoliceSquad))
            {
                // Only the first entry whose OperatorId equals the updated user's Id is refreshed.
                var _gz = GZList.FirstOrDefault(gz => gz.OperatorId == userData.Data.Id);
                if(_gz != null)
                {
                    App.CacheService.CacheController.AddAction(() =>
                    {
                        // A negative OperatorId leaves Operator null; otherwise the id is cast to
                        // uint for the cache lookup.
                        var _operator = _gz.OperatorId < 0 ? null : App.CacheService.CacheController.GetUser((uint)_gz.OperatorId);
                        // The fetched user is assigned in an action handed to App.ShellService
                        // instead of directly here.
                        App.ShellService.AddAction(() => _gz.Operator = _operator);
                    });
                }
            }
        }
    }

    private async void Map()
    {
        var alarm = App.DataService.Alarms.FirstOrDefault(t => t.AlarmId == SelectedGZ?.AlarmId);
        var positionAlarm = alarm?.Sites?.FirstOrDefault();
        var user = SelectedGZ?.Operator;
        
        // With an operator and the alarm's first site, the MapWindowArrowed dialog opens with
        // both. With only an operator, the single-operator map opens. With no operator, nothing
        // opens.
        if (user != null && positionAlarm != null)
        {
            await MapWindow.MapWindowArrowed(user, positionAlarm)
                .ShowDialog(App.MainWindow);
        }
        else if (user != null)
        {
            await MapWindow.MapView1GZ(user)
                .ShowDialog(App.MainWindow);
        }
    }
    public void Dispose()
    {
        App.ResponseService.AfterResponseHandled -= OnAfterResponseData;
    }
}
