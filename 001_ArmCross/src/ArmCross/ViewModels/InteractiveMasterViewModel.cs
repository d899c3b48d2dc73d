/*
 * A wizard that adds a zone to one section of a device. The user picks a section (the first one is
 * preselected), an optional detector class from App.ClassesService, an optional zone number, a
 * name and a delay flag. Add builds a "zone_set" device command from these, keeps its command id,
 * and waits for the COMMAND_SET reply that carries it. A positive result is resolved through
 * App.CommandService before Done reports it. Success closes the window; failure keeps it open for
 * another try.
 */
using ArmCross.Models;
using ArmCross.Services.ClassesService.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Мастер добавления зоны в раздел устройства (команда zone_set)
    /// </summary>
    public class InteractiveMasterViewModel : ViewModelBase, IDisposable
    {
        private SectionModel selectedSection;
        private DetectorModel selectedDetector;
        private uint zoneNumber;
        private string zoneName;
        private bool isDelay;
        private bool canSend = true;
        private string status;
        /// <summary>
        /// The id of the last command sent. Only the reply carrying this id is handled.
        /// </summary>
        private uint devCommandId;

        public DeviceModel Device { get; }
        public ObservableCollection<SectionModel> Sections => Device.Sections;
        /// <summary>
        /// This is null while App.ClassesService has no classes loaded.
        /// </summary>
        public List<DetectorModel> Detectors => App.ClassesService.Classes?.Detectors;

        public SectionModel SelectedSection { get => selectedSection; set => this.RaiseAndSetIfChanged(ref selectedSection, value); }
        public DetectorModel SelectedDetector { get => selectedDetector; set => this.RaiseAndSetIfChanged(ref selectedDetector, value); }
        public uint ZoneNumber { get => zoneNumber; set => this.RaiseAndSetIfChanged(ref zoneNumber, value); }
        public string ZoneName { get => zoneName; set => this.RaiseAndSetIfChanged(ref zoneName, value); }
        public bool IsDelay { get => isDelay; set => this.RaiseAndSetIfChanged(ref isDelay, value); }
        public bool CanSend { get => canSend; set => this.RaiseAndSetIfChanged(ref canSend, value); }
        public string Status { get => status; set => this.RaiseAndSetIfChanged(ref status, value); }

        public InteractiveMasterViewModel(DeviceModel device)
        {
            Device = device;
            // A device with no sections leaves SelectedSection null, and Add then asks the user to
            // pick a section.
            SelectedSection = Sections.FirstOrDefault();
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        /// <summary>
        /// A result above 0 is resolved further and named from the "status" dictionary. A result of
        /// 0 or below is turned into text by ErrorHandler.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            if (response.Query == "COMMAND_SET" && response.Id == devCommandId)
            {
                if (response.Result > 0)
                    App.CommandService.GetCommandResult(response.Result, t => Done(t.Result, App.ClassesService.DictionaryValue("status", t.Result)));
                else
                    Done(response.Result, ErrorHandler.GetErrorMessage(response.Result));
            }
        }

        /// <summary>
        /// CanSend is restored before the message, so after an error the user can change the data
        /// and add again. Result 1 or 6 counts as success.
        /// </summary>
        private void Done(int result, string error)
        {
            App.ShellService.AddAction(async () =>
            {
                Status = "";
                CanSend = true;
                if (result == 1 || result == 6)
                {
                    await MB.Show(App.StringResourcesService["zoneAdded"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as Window);
                    Close();
                }
                else
                    await MB.Show($"{App.StringResourcesService["zoneNotAdded"]}. {App.StringResourcesService["error"]}: {error}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
            });
        }

        public void Add()
        {
            if (!CanSend)
                return;
            // Zone number 0 means no number was chosen, so there is nothing to check for
            // duplicates. A number already used in the chosen section, such as 4 when zone 4
            // exists, is refused before anything is sent.
            if (SelectedSection == null)
                MB.Show(App.StringResourcesService["selectSection"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
            else if (ZoneNumber != 0 && SelectedSection.Zones.Any(z => z.Id == ZoneNumber))
                MB.Show(App.StringResourcesService["zoneIdExists"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
            else
            {
                // A missing name goes as "" and the delay goes as 1 or 0. "index" is added only
                // for a number other than 0, and "detector" only when a detector is picked.
                var zone = new Dictionary<string, object> { { "section", SelectedSection.Id }, { "name", ZoneName ?? "" }, { "delay", IsDelay ? 1 : 0 } };
                if (ZoneNumber != 0)
                    zone.Add("index", ZoneNumber);
                if (SelectedDetector != null)
                    zone.Add("detector", SelectedDetector.Id);
                devCommandId = App.RequestService.DeviceCommand(Device.Id, new DeviceCommand("zone_set", zone));
                Status = App.StringResourcesService["commandSendingToServer"];
                CanSend = false;
            }
        }

        /// <summary>
        /// The handler is removed before the window closes, so a late reply no longer reaches this
        /// view model.
        /// </summary>
        public void Close()
        {
            Dispose();
            (UserControl as Window)?.Close();
        }

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
