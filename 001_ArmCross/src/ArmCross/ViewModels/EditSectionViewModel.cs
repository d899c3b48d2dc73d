/*
 * Renames one section of a device. Save sends App.RequestService.DeviceCommand with the section's
 * index, its new name and its detector type, and keeps the command id it returns. The response
 * handler waits for the COMMAND_SET reply carrying that id. A positive result is resolved through
 * App.CommandService before Done reports it. CanSend and Status show that a command is in flight.
 * Message boxes are owned by ui, the window that is set from outside.
 */
using ArmCross.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Views;
using ReactiveUI;
using System;
using System.Collections.Generic;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Переименование раздела (команда section_set с номером раздела)
    /// </summary>
    public class EditSectionViewModel : ViewModelBase, IDisposable
    {
        private string sectionName;
        private bool canSend = true;
        private string status;
        /// <summary>
        /// The id of the last command. Replies carrying other ids pass by.
        /// </summary>
        private uint devCommandId;

        public EditSectionWindow ui { get; set; }
        public SectionModel Section { get; }

        public string SectionName { get => sectionName; set => this.RaiseAndSetIfChanged(ref sectionName, value); }
        public bool CanSend { get => canSend; set => this.RaiseAndSetIfChanged(ref canSend, value); }
        public string Status { get => status; set => this.RaiseAndSetIfChanged(ref status, value); }

        public EditSectionViewModel(SectionModel section)
        {
            // The field starts with the current name. The subscription made here is removed by
            // Dispose.
            Section = section;
            SectionName = section.Name;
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
        /// CanSend is restored first, so a failed rename can be sent again. Result 1 or 6 closes
        /// the window after the message; anything else keeps it open.
        /// </summary>
        private void Done(int result, string error)
        {
            App.ShellService.AddAction(async () =>
            {
                Status = "";
                CanSend = true;
                if (result == 1 || result == 6)
                {
                    await MB.Show(App.StringResourcesService["sectionEdited"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, ui);
                    Close();
                }
                else
                    await MB.Show($"{App.StringResourcesService["sectionNotEdited"]}. {App.StringResourcesService["error"]}: {error}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, ui);
            });
        }

        public void Save()
        {
            if (!CanSend)
                return;
            if (string.IsNullOrWhiteSpace(SectionName))
                MB.Show(App.StringResourcesService["enterSectionName"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, ui);
            else
            {
                // Section.Id goes as "index" and Section.Detector goes as "type" with its current
                // value, so only the name is new. The command is sent to the section's parent
                // device.
                var commandParams = new Dictionary<string, object> { { "index", Section.Id }, { "name", SectionName }, { "type", Section.Detector } };
                devCommandId = App.RequestService.DeviceCommand(Section.Parent.Id, new SessionModel<Dictionary<string, object>>(commandParams));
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
            ui?.Close();
        }

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
