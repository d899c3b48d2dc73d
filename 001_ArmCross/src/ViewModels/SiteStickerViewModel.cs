/*
 * Edits the note of the site given by SiteId and sends it to the server through the request
 * service. Clear empties the note and sends the empty text. The answer arrives asynchronously: the
 * constructor subscribes to the response service, and each NOTE_SET response the instance sees
 * leads to a success or error message box, queued through the shell service.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ReactiveUI;

namespace ArmCross.ViewModels
{
    public class SiteStickerViewModel : ViewModelBase
    {
        private string note;
        public string Note
        {
            get => note;
            set => this.RaiseAndSetIfChanged(ref note, value);
        }
        private int siteId;
        public int SiteId
        {
            get => siteId;
            set => this.RaiseAndSetIfChanged(ref siteId, value);
        }

        public SiteStickerViewModel(int siteId, string note)
        {
            // Each instance subscribes on its own, so every live sticker view model handles every
            // response that is raised.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            this.SiteId = siteId;
            this.Note = note;            
        }

        public void Clear()
        {
            // The property is emptied first so that the request carries the empty string.
            Note = "";
            App.RequestService.RequestNoteSet(SiteId, Note);
        }
        public void Save()
        {
            App.RequestService.RequestNoteSet(SiteId, Note);
        }
        /// <summary>
        /// Shows no dialog directly from the handler. Each one is wrapped in an action and passed
        /// to App.ShellService.AddAction.
        /// </summary>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            try
            {
                if (response.Query == "NOTE_SET")
                {
                    // A non-negative Result counts as success. Negative codes are turned into text
                    // by ErrorHandler.GetErrorMessage.
                    if (response.Result >= 0)
                    {
                        App.ShellService.AddAction(new System.Action(async () =>
                        {
                            // The box is owned by the sticker's view when that view is a Window;
                            // otherwise the `as` cast gives a null owner.
                            await MessageBoxControl.MB.Show(App.StringResourcesService["savedSuccessfully"],
                                App.StringResourcesService["successfully"],
                                MessageBoxButton.OK, MessageBoxImage.Information, UserControl as Window);
                        }));
                    }
                    else
                    {
                        App.ShellService.AddAction(new System.Action(async () =>
                            await MessageBoxControl.MB.Show(App.StringResourcesService["error"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"],
                                MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window)));
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged here and do not propagate back into the response service.
                App.LogService.Print(ex);
            }
        }
    }
}
