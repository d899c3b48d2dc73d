/*
 * Tracks the latest location of each police-squad operator and raises OperatorsLocationsChanged
 * when that set changes. It hooks App.ResponseService in both constructors: location packets
 * handled after a response add or replace entries, and alarm packets seen before a response update
 * the muted list. Operators in _MutedGZs are left out of subscriptions and have their location
 * updates ignored; the list is rebuilt from current alarms in SendServerSubscriptions and changed
 * when an alarm gains or loses a managed user. With SingleGZ set, only that operator is subscribed
 * and alarms do not change muting. Stop detaches the handlers and calls the Dispose callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DynamicData;
using LibVLCSharp.Shared;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Projections;
using ArmCross.Models;
using ArmCross.Services.ConfigurationService;
using ArmCross.Services.LogService;
using ArmCross.Services.ResponseService;
using ArmCross.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Mapsui.UI.Avalonia.Extensions;

namespace ArmCross.Services.OperatorLocationService
{
    public class OperatorLocationService : IService
    {
        public bool HasReady
        {
            // Always reports ready; the setter discards values.
            get => true;
            set { }
        }

        #region Operators
        public void AddOperatorSubscription(uint id)
        {
            App.RequestService.AddOperatorSubscription(id);
        }

        public delegate void OperatorLocationDelegate();
        public event OperatorLocationDelegate OperatorsLocationsChanged;

        public void RemoveOperatorSubscription(uint id)
        {
            App.RequestService.RemoveOperatorSubscription(id);
        }

        #region Gzs
        private List<UserModel> GZs
        {
            // Rebuilt from the user cache on every read: users with the PoliceSquad role minus
            // muted ids.
            get => App.CacheService.CacheController.GetUsers().Where(t => t.Roles.HasFlag(RolesEnum.PoliceSquad)).Where(t=> !_MutedGZs.Any(t2=>t2== t.Id)).ToList();
        }
        #endregion

        /// <summary>
        /// Holds at most one entry per ParentId, because OnOperatorMove replaces an operator's
        /// earlier entry.
        /// </summary>
        public List<LocationContainer> OperatorsLocations { get; set; } = new List<LocationContainer>();

        public UserModel SingleGZ { get; set; } = null;

        /// <summary>
        /// Replaced wholesale by resolveMutedGZs, so earlier MuteOperator calls are dropped when
        /// SendServerSubscriptions runs.
        /// </summary>
        private List<uint> _MutedGZs = new List<uint>();

        public OperatorLocationService()
        {
            // The handlers stay attached until Stop is called.
            App.ResponseService.BeforeResponseHandled += ResponseService_BeforeResponseHandled;
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

        }
        public OperatorLocationService(UserModel gz)
        {
            SingleGZ = gz;
            App.ResponseService.BeforeResponseHandled += ResponseService_BeforeResponseHandled;
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }
        #region Handlers
        private void ResponseService_BeforeResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            // The incoming alarm is compared with the stored one that has the same id; if none is
            // stored, changeMutedGzsByAlarm does nothing.
            if (response.Query == "ALARM_ADD" || response.Query == "ALARM_UPD" || response.Query == "ALARM_RMV")
            {
                NewAlarmModel newAlarm = NewAlarmModel.ParseModel(packet);
                var oldAlarm = App.DataService.Alarms.FirstOrDefault(t => t.AlarmId == newAlarm.AlarmId);

                changeMutedGzsByAlarm(newAlarm, oldAlarm);
            }
        }

        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            if(response.Query == "LOCATION_GET" || response.Query == "LOCATION_UPD")
            {
                OnOperatorMovePacket(packet);
            }
        }
        #endregion

        #region Operators
        public void Clear()
        {
            OperatorsLocations.Clear();
        }
        #endregion

        /// <summary>
        /// Mutes operator: removes its subscription and its location from list of operators locations.
        /// </summary>
        /// <param name="id">Operator id</param>
        public void MuteOperator(uint id)
        {
            App.RequestService.RemoveOperatorSubscription(id);
            _MutedGZs.Add(id);

            // Removing the entry right away takes the operator off the shown locations without
            // waiting for another update.
            OperatorsLocations.RemoveAll(t => t.ParentId == id);

            OperatorsLocationsChanged?.Invoke();
        }

        /// <summary>
        /// Unmutes operator and restores its subscription.
        /// </summary>
        /// <param name="id">Operator id</param>
        public void UnMuteOperator(uint id)
        {
            // Only resubscribes; the location reappears once the next location packet passes
            // OnOperatorMove.
            App.RequestService.AddOperatorSubscription(id);
            _MutedGZs.Remove(id);
        }
        /// <summary>
        /// Handler for serial packet to OnOperatorMove(LocationContainer newLocation) method
        /// </summary>
        /// <param name="packet">response packet</param>
        public void OnOperatorMovePacket(string packet)
        {
            // Packets that do not parse yield null and are ignored.
            LocationContainer newLocation = LocationOperator.ParseModel(packet)?.ToLocationContainer();
            
            if (newLocation != null) OnOperatorMove(newLocation);
        }

        /// <summary>
        /// Method for add operator location to list of operators locations.
        /// </summary>
        /// <param name="newLocation">New operator location</param>
        public void OnOperatorMove(LocationContainer newLocation)
        {
            // Updates from muted operators are dropped.
            if(_MutedGZs.Any(t=>t == newLocation.ParentId)) return;

            LocationContainer foundLocation = OperatorsLocations.FirstOrDefault(t => t.ParentId == newLocation.ParentId);

            if (foundLocation != null) OperatorsLocations.Remove(foundLocation);
            
            OperatorsLocations.Add(newLocation);

            OperatorsLocationsChanged?.Invoke();
        }

        #endregion

        #region Override Methods

        public void SendServerSubscriptions()
        {
            if (SingleGZ != null)
            {
                // In single mode the muted list is neither rebuilt nor consulted.
                App.RequestService.GetLocation(SingleGZ.Id);
                App.RequestService.AddOperatorSubscription(SingleGZ.Id);
                return;
            }
            // Rebuilding first keeps operators that manage an alarm out of the subscription loop
            // below.
            resolveMutedGZs();
            // Send "LOCATION_GET" for gzs
            foreach (UserModel gz in GZs)
            {
                App.RequestService.GetLocation(gz.Id);
                App.RequestService.AddOperatorSubscription(gz.Id);
            }
        }

        /// <summary>
        /// if some alarm changed and he operator, then this operator will be muted or not muted
        /// </summary>
        /// <param name="newAlarm"></param>
        /// <param name="oldAlarm"></param>
        public void changeMutedGzsByAlarm(NewAlarmModel newAlarm, NewAlarmModel oldAlarm)
        {
            // if alarm not exist
            if (oldAlarm == null || newAlarm == null) return;

            // if gz not singleGz, because singleGz don't changed alarm
            if (SingleGZ != null) return;

            // For example, old ManagedUser 0 and new 7 mutes operator 7, without removing its
            // stored location or its subscription; a change between two non-zero users matches
            // neither branch.
            if (newAlarm.ManagedUser != 0 && oldAlarm.ManagedUser == 0)
            {
                _MutedGZs.Add((uint)newAlarm.ManagedUser);
            }
            if(newAlarm.ManagedUser == 0 && oldAlarm.ManagedUser != 0)
            {
                // Unmuting also requests a fresh location and resubscribes, unlike UnMuteOperator.
                _MutedGZs.RemoveAll(t=>t == oldAlarm.ManagedUser);
                App.RequestService.GetLocation((uint)oldAlarm.ManagedUser);
                App.RequestService.AddOperatorSubscription((uint)oldAlarm.ManagedUser);
            }
        }

        /// <summary>
        /// initialization all gzs muted when service start
        /// </summary>
        private void resolveMutedGZs()
        {
            if (SingleGZ != null) return;

            var alrms = App.DataService.Alarms;
            var gzs = App.CacheService.CacheController.GetUsers().Where(t=>t.Roles.HasFlag(RolesEnum.PoliceSquad)).ToList();

            // Cross-joins alarms with squad users and keeps ids that an alarm manages: alarms
            // managing 5 and 9 with squad users 5 and 6 give [5].
            _MutedGZs = alrms.SelectMany(alarm => gzs, (alarm, gz) => new {gz, alarm }).Where(a=>a.alarm.ManagedUser == a.gz.Id).Select(a=>a.gz.Id).ToList();
        }

        public void Stop()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
            App.ResponseService.BeforeResponseHandled -= ResponseService_BeforeResponseHandled;
            // Dispose is a callback set by the owner, invoked after the handlers are detached.
            Dispose?.Invoke();
        }

        public Action Dispose { get; set; }
        #endregion
    }
}
