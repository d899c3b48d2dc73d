/*
 * Deletes one zone of a device's section, using the same two-stage flow as section deletion: a
 * device command, then a database deletion. Delete goes straight to the database request when the
 * zone already has an affect entry with the checked field values. Otherwise it sends
 * ZoneDeleteCommand with the section id and zone id. A COMMAND_SET reply leads to CommandRes
 * through the command service, and a matching EVENT sets eventReceived; whichever comes second
 * sends DeleteZone. The ZONE_DEL reply then closes the window. DelProgress tracks the stages from
 * 0 to 4.
 */
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Views;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels
{
    class DeleteZoneViewModel : ViewModelBase, IDisposable
    {
        #region Fields

        private ObservableCollection<ZoneModel> zones;
        private ZoneModel selectedZone;
        private DeviceModel device;
        private uint sectionId;
        private bool deleting;
        private int delProgress;
        /// <summary>
        /// Written by the command service callback registered in the COMMAND_SET branch.
        /// </summary>
        private int commandRes;
        /// <summary>
        /// Lets CommandRes send the database deletion itself when the EVENT packet arrived before
        /// the command result.
        /// </summary>
        private bool eventReceived = false;

        /// <summary>
        /// Request ids that select this instance's COMMAND_SET reply and ZONE_DEL reply out of the
        /// shared response event.
        /// </summary>
        private uint delCommandId;
        private uint dbDelCommandId;

        private int commandId;
        /// <summary>
        /// Looked up once in the constructor, and used only to fill Zones.
        /// </summary>
        private SectionModel section;

        #endregion

        #region Properties

        public ObservableCollection<ZoneModel> Zones { get => zones; set => this.RaiseAndSetIfChanged(ref zones, value); }
        public ZoneModel SelectedZone { get => selectedZone; set => this.RaiseAndSetIfChanged(ref selectedZone, value); }
        public DeviceModel Device { get => device; set => this.RaiseAndSetIfChanged(ref device, value); }
        public uint SectionId { get => sectionId; set => this.RaiseAndSetIfChanged(ref sectionId, value); }
        public bool Deleting { get => deleting; set => this.RaiseAndSetIfChanged(ref deleting, value); }
        public int DelProgress { get => delProgress; set => this.RaiseAndSetIfChanged(ref delProgress, value); }

        /// <summary>
        /// Results 1 and 6 count as success and set progress 2. If the event has already arrived,
        /// progress moves to 3 and the database deletion is sent with the stored section id. Any
        /// other value shows its status text and clears Deleting.
        /// </summary>
        public int CommandRes
        {
            get { return commandRes; }
            set
            {
                this.RaiseAndSetIfChanged(ref commandRes, value);

                if (value == 1 || value == 6)
                {
                    DelProgress = 2;
                    if (eventReceived)
                    {
                        DelProgress = 3;
                        dbDelCommandId = App.RequestService.DeleteZone((int)Device.Id, SectionId, SelectedZone.Id);
                    }
                }
                else
                {
                    MB.Show($"{App.StringResourcesService["zoneNotDeleted"]}. {App.StringResourcesService["error"]}: {App.ClassesService.DictionaryValue("status", value)}",
                                            App.StringResourcesService["error"],
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Error,
                                            (DeleteZoneWindow)UserControl);

                    Deleting = false;
                }
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The section and the zone are both found by id. SelectedZone is null when zoneId is not
        /// in that section's zones, and Delete then does nothing.
        /// </summary>
        public DeleteZoneViewModel(DeviceModel device, uint sectionId, uint zoneId)
        {
            Device = device;
            SectionId = sectionId;

            section = device.Sections.FirstOrDefault(s => s.Id == sectionId);
            Zones = section.Zones;
            SelectedZone = Zones.FirstOrDefault(z => z.Id == zoneId);

            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            Deleting = false;
            DelProgress = 0;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs for every handled response. Replies are matched on the stored request ids, and
        /// exceptions are logged without being rethrown.
        /// </summary>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case "COMMAND_SET":
                        // Only the reply to this instance's device command is taken, not other
                        // COMMAND_SET traffic.
                        if (response.Id == delCommandId)
                        {
                            if (response.Result > 0)
                            {
                                // The positive result is the command id. Its execution result is
                                // delivered later to CommandRes, and progress 1 marks the command
                                // as sent.
                                commandId = response.Result;
                                App.CommandService.GetCommandResult(commandId, t => CommandRes = t.Result);

                                DelProgress = 1;
                            }
                            else
                            {
                                MB.Show($"{App.StringResourcesService["zoneDelRequestNotSended"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}",
                                    App.StringResourcesService["error"],
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error,
                                    (DeleteZoneWindow)UserControl);
                                commandId = -1;
                                Deleting = false;
                            }
                        }
                        break;

                    case "EVENT":
                        EventModel eModel = EventModel.ParseModel(packet);

                        // Only an event for this device and the selected zone, with the same field
                        // values Delete checks, counts.
                        if (eModel.Class == 5 && eModel.Active == 1 && eModel.Reason == 24 && eModel.Affect == 1 && eModel.DeviceId == (long)Device.Id && eModel.ZoneId == SelectedZone.Id)
                        {
                            eventReceived = true;
                            // Progress 2 means CommandRes already succeeded, so this branch sends
                            // the deletion using the section and zone ids carried by the event.
                            if (DelProgress == 2)
                            {
                                DelProgress = 3;
                                dbDelCommandId = App.RequestService.DeleteZone(eModel.DeviceId, eModel.SectionId, eModel.ZoneId);
                            }
                        }
                        break;

                    case "ZONE_DEL":
                        // The database reply is matched on dbDelCommandId.
                        if (response.Id == dbDelCommandId)
                        {
                            if (response.Result > 0)
                            {
                                // On success the message box is awaited before Deleting is cleared
                                // and the window closes.
                                App.ShellService.AddAction(new Action(async () =>
                                {
                                    DelProgress = 4;
                                    await MB.Show(App.StringResourcesService["zoneDeleted"],
                                        App.StringResourcesService["successfully"],
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Information,
                                        (DeleteZoneWindow)UserControl);
                                    Deleting = false;
                                    Close();
                                }));
                            }
                            else
                            {
                                MB.Show($"{App.StringResourcesService["zoneUnassignedNotDeleted"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}",
                                    App.StringResourcesService["error"],
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error,
                                    (DeleteZoneWindow)UserControl);
                                Deleting = false;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                App.LogService.Print(e);
            }
        }

        /// <summary>
        /// delCommandId is cleared first, so on the direct database path it holds 0 rather than an
        /// earlier request id.
        /// </summary>
        public void Delete()
        {
            delCommandId = 0;

            if (SelectedZone is not null)
            {
                // A matching affect entry skips the device stage: progress jumps to 3 and only the
                // database deletion is sent.
                bool isAffected = SelectedZone.Affects.Any(a => a.Class == 5 && a.Active == 1 && a.Reason == 24 && a.Affect == 1 && a.DeviceId == (long)Device.Id && a.ZoneId == SelectedZone.Id);
                if (isAffected)
                {
                    DelProgress = 3;
                    dbDelCommandId = App.RequestService.DeleteZone((int)Device.Id, SectionId, SelectedZone.Id);
                }
                else
                {
                    DelProgress = 0;
                    // The command carries both the section id and the zone id. The returned
                    // request id is what the COMMAND_SET branch waits for.
                    delCommandId = App.RequestService.DeviceCommand(Device.Id, new ZoneDeleteCommand<CommandArgs<uint, uint>>(new CommandArgs<uint, uint>(SectionId, SelectedZone.Id)));
                }

                Deleting = true;
            }
        }

        /// <summary>
        /// Unsubscribes before closing the window, and closes it only when a view is attached.
        /// </summary>
        public void Close()
        {
            Dispose();
            if (UserControl is not null)
                ((DeleteZoneWindow)UserControl).Close();
        }

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }

        #endregion
    }
}
