/*
 * Deletes one section of a device in two stages: a command sent to the device, then a database
 * deletion. Delete skips the device stage when the section already has an affect entry with the
 * fixed field values it checks. Otherwise it sends SectionDeleteCommand. The COMMAND_SET reply
 * yields a command id; the command service later writes that command's result to CommandRes, while
 * a matching EVENT packet sets eventReceived. Whichever of those two arrives second sends the
 * database request, and its ZONE_DEL reply closes the window with a result. DelProgress tracks the
 * stages from 0 to 4.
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
    class DeleteSectionViewModel : ViewModelBase, IDisposable
    {
        #region Fields

        private DeviceModel device;
        private ObservableCollection<SectionModel> sections;
        private SectionModel selectedSection;
        private bool deleting;
        private int delProgress;
        private int commandRes;

        /// <summary>
        /// These request ids pick this instance's replies out of the shared response event.
        /// delCommandId is for the device command; dbDelCommandId is for the database deletion.
        /// </summary>
        private uint delCommandId;
        private uint dbDelCommandId;

        /// <summary>
        /// Holds the command id from a positive COMMAND_SET result, or -1 after a failed send.
        /// </summary>
        private int commandId;
        /// <summary>
        /// Set once the matching EVENT packet has arrived. CommandRes uses it to send the database
        /// deletion itself when the event came first.
        /// </summary>
        private bool eventReceived;

        #endregion

        #region Properties

        public DeviceModel Device { get => device; set => this.RaiseAndSetIfChanged(ref device, value); }
        public ObservableCollection<SectionModel> Sections { get => sections; set => this.RaiseAndSetIfChanged(ref sections, value); }
        public SectionModel SelectedSection { get => selectedSection; set => this.RaiseAndSetIfChanged(ref selectedSection, value); }
        public bool Deleting { get => deleting; set => this.RaiseAndSetIfChanged(ref deleting, value); }
        public int DelProgress { get => delProgress; set => this.RaiseAndSetIfChanged(ref delProgress, value); }

        /// <summary>
        /// Results 1 and 6 count as success and move progress to 2. If the event has already
        /// arrived, progress jumps to 3 and the database deletion is sent. Otherwise the EVENT
        /// branch sends it later. Any other value shows its status text from the classes service
        /// and ends the deletion.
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
                        dbDelCommandId = App.RequestService.DeleteSection((int)Device.Id, SelectedSection.Id);
                    }
                }
                else
                {
                    MB.Show($"{App.StringResourcesService["sectionNotDeleted"]}. {App.StringResourcesService["error"]}: {App.ClassesService.DictionaryValue("status", value)}",
                                            App.StringResourcesService["error"],
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Error,
                                            (DeleteSectionWindow)UserControl);

                    Deleting = false;
                }
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// SelectedSection stays null when sectionId is not among the device's sections, and Delete
        /// then does nothing.
        /// </summary>
        public DeleteSectionViewModel(DeviceModel device, uint sectionId)
        {
            Device = device;

            // Sections is a new collection filled from the device's sections.
            Sections = new ObservableCollection<SectionModel>(Device.Sections);
            SelectedSection = sections.FirstOrDefault(s => s.Id == sectionId);

            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            Deleting = false;
            DelProgress = 0;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs for every handled response. Requests made by this view model are recognised by the
        /// stored ids, and exceptions are logged without being rethrown.
        /// </summary>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case "COMMAND_SET":
                        // Other requests also produce COMMAND_SET replies, so only the one whose
                        // id equals delCommandId is taken.
                        if (response.Id == delCommandId)
                        {
                            if (response.Result > 0)
                            {
                                // Progress 1 means the device accepted the command, and the
                                // command's own result will arrive through CommandRes.
                                DelProgress = 1;

                                commandId = response.Result;
                                App.CommandService.GetCommandResult(commandId, t => CommandRes = t.Result);
                            }
                            else
                            {
                                commandId = -1;
                                App.ShellService.AddAction(new Action(() =>
                                {
                                    MB.Show($"{App.StringResourcesService["sectionDelRequestNotSended"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}",
                                        App.StringResourcesService["error"],
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Error,
                                        (DeleteSectionWindow)UserControl);
                                    Deleting = false;
                                }));
                            }
                        }
                        break;

                    case "EVENT":
                        // Every EVENT packet is parsed. It counts only when it names this device
                        // and the selected section and has the same field values that Delete
                        // checks.
                        EventModel eModel = EventModel.ParseModel(packet);

                        if (eModel.Class == 5 && eModel.Active == 1 && eModel.Reason == 24 && eModel.Affect == 1 && eModel.DeviceId == (long)Device.Id && eModel.SectionId == SelectedSection.Id)
                        {
                            eventReceived = true;
                            // Progress 2 means CommandRes has already reported success, so this
                            // branch sends the database deletion. At progress 0 or 1 it only
                            // records the event.
                            if (DelProgress == 2)
                            {
                                DelProgress = 3;
                                dbDelCommandId = App.RequestService.DeleteSection(eModel.DeviceId, eModel.SectionId);
                            }
                        }
                        break;

                    // The reply to the database deletion is matched on dbDelCommandId.
                    case "ZONE_DEL":
                        if (response.Id == dbDelCommandId)
                        {
                            if (response.Result > 0)
                            {
                                // On success the message box is awaited before Deleting is cleared
                                // and the window closes with true.
                                App.ShellService.AddAction(new Action(async () =>
                                {
                                    DelProgress = 4;
                                    await MB.Show(App.StringResourcesService["sectionDeleted"],
                                        App.StringResourcesService["successfully"],
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Information,
                                        (DeleteSectionWindow)UserControl);
                                    Deleting = false;
                                    Close(true);
                                }));
                            }
                            else
                            {
                                App.ShellService.AddAction(new Action(() =>
                                {
                                    MB.Show($"{App.StringResourcesService["sectionUnassignedNotDeleted"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}",
                                        App.StringResourcesService["error"],
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Error,
                                        (DeleteSectionWindow)UserControl);
                                    Deleting = false;
                                }));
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
        /// id from an earlier attempt.
        /// </summary>
        public void Delete()
        {
            delCommandId = 0;

            if (SelectedSection is not null)
            {
                // A matching affect entry means the device stage is skipped: progress jumps to 3
                // and only the database deletion is sent.
                bool isAffected = SelectedSection.Affects.Any(a => a.Class == 5 && a.Active == 1 && a.Reason == 24 && a.Affect == 1 && a.DeviceId == (long)Device.Id && a.SectionId == SelectedSection.Id);
                if (isAffected)
                {
                    DelProgress = 3;
                    dbDelCommandId = App.RequestService.DeleteSection((int)Device.Id, SelectedSection.Id);
                }
                else
                {
                    DelProgress = 0;
                    delCommandId = App.RequestService.DeviceCommand(Device.Id, new SectionDeleteCommand<CommandArgs<uint>>(new CommandArgs<uint>(SelectedSection.Id)));
                }

                // Set in both paths. It is cleared by every failure branch and by the success
                // path.
                Deleting = true;
            }
        }

        /// <summary>
        /// Unsubscribes first, then closes the window with the given result when a view is
        /// attached.
        /// </summary>
        private void Close(bool result)
        {
            Dispose();
            if (UserControl is not null)
                ((DeleteSectionWindow)UserControl).Close(result);
        }

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }

        #endregion
    }
}
