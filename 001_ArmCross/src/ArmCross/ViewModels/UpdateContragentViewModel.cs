/*
 * Edits a counterparty. The constructor copies its fields, offers two types with ids 0 and 1, and
 * subscribes to responses. Update checks that the enabled identifier fields hold digits only,
 * builds a new model and sends it, keeping the request id in _id. The response handler reacts only
 * to the CONTRACTOR_SET reply carrying that id, either showing success and closing the window or
 * showing the error.
 */
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace ArmCross.ViewModels
{
    public class UpdateContragentViewModel : ViewModelBase
    {
        /// <summary>
        /// Request id from the last SetContragent call, used to match the reply.
        /// </summary>
        private uint _id;

        public IReactiveCommand? AddCommand { get; set; }
        public IReactiveCommand? CancelCommand { get; set; }
        public ObservableCollection<KeyValueListItemModel>? ContragentTypes { get; set; }
        public KeyValueListItemModel? SelectedType { get; set; }
        public uint Id { get; set; }
        public string? Inn { get; set; }
        public string? Name { get; set; }
        public string? OffName { get; set; }
        public string? KPP { get; set; }
        public string? OGRN { get; set; }
        /// <summary>
        /// Each identifier field shows when its configuration flag is on or when it already has a
        /// value. For KPP and OGRN the flag counts only when type 0 is selected.
        /// </summary>
        public bool IsINNVisible { get => App.ConfigurationService.Lawyer_UseINN || !string.IsNullOrWhiteSpace(Inn); }
        public bool IsKPPVisible { get => (App.ConfigurationService.Lawyer_UseKPP && SelectedType.Id == 0) || !string.IsNullOrWhiteSpace(KPP); }
        public bool IsOGRNisible { get => (App.ConfigurationService.Lawyer_UseOGRN && SelectedType.Id == 0) || !string.IsNullOrWhiteSpace(OGRN); }
        public string? Title { get; } = App.StringResourcesService["contragentEditing"];
        public string? AddCaption { get; } = App.StringResourcesService["apply"];


        public UpdateContragentViewModel(ContragentModel contragent)
        {
            Id = contragent.Id;
            Inn = contragent.Inn;
            Name = contragent.ShortName;
            OffName = contragent.OffName;
            KPP = contragent.KPP;
            OGRN = contragent.OGRN;

            ContragentTypes = new ObservableCollection<KeyValueListItemModel>();
            ContragentTypes.Add(new KeyValueListItemModel { Id = 0, Value = App.StringResourcesService["entity"] });
            ContragentTypes.Add(new KeyValueListItemModel { Id = 1, Value = App.StringResourcesService["individual"] });

            // A Type other than 0 or 1 leaves SelectedType null.
            SelectedType = ContragentTypes.FirstOrDefault(t => t.Id == contragent.Type);

            AddCommand = ReactiveCommand.Create(Update);
            CancelCommand = ReactiveCommand.Create(Cancel);
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            try
            {
                // A non-negative Result means success; replies to other queries or other request
                // ids are ignored.
                if (response.Query == "CONTRACTOR_SET" && response.Id == _id)
                {
                    if (response.Result >= 0)
                    {
                        App.ShellService.AddAction(() =>
                        {
                            // MB.Show is not awaited here, so Close runs straight after the box is
                            // started rather than after OK.
                            MB.Show(
                                caption: App.StringResourcesService["contragentEdited"],
                                title: App.StringResourcesService["successfully"],
                                buttons: MessageBoxButton.OK,
                                image: MessageBoxImage.Information
                            );
                            (UserControl as Window).Close();
                        });
                    }
                    else
                    {
                        // On failure the window stays open so the fields can be corrected and sent
                        // again.
                        App.ShellService.AddAction(() =>
                        MB.Show(
                                caption: App.StringResourcesService["contragentNotEdited"] + ": " + ErrorHandler.GetErrorMessage(response.Result),
                                title: App.StringResourcesService["error"],
                                buttons: MessageBoxButton.OK,
                                image: MessageBoxImage.Error
                            )
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
        }


        /// <summary>
        /// Each check applies only when its configuration flag is on and the field is non-blank,
        /// and KPP and OGRN are checked only for type 0. A value such as "7701" passes ^\d+$, while
        /// "77-01" or " 7701" fails and stops the send with an error. Fields that are not checked
        /// are still sent as entered.
        /// </summary>
        public void Update()
        {
            Regex rgx = new Regex(@"^\d+$");

            if (App.ConfigurationService.Lawyer_UseINN && !string.IsNullOrWhiteSpace(Inn))
            {
                if (!rgx.IsMatch(Inn))
                {
                    MB.Show(App.StringResourcesService["tinMustBeDigits"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window); return;
                }
            }


            if (App.ConfigurationService.Lawyer_UseKPP && !string.IsNullOrWhiteSpace(KPP) && SelectedType.Id == 0)
            {
                if (!rgx.IsMatch(KPP))
                {
                    MB.Show(App.StringResourcesService["rrcMustBeDigits"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window); return;
                }
            }

            if (App.ConfigurationService.Lawyer_UseOGRN && !string.IsNullOrWhiteSpace(OGRN) && SelectedType.Id == 0)
            {
                if (!rgx.IsMatch(OGRN))
                {
                    MB.Show(App.StringResourcesService["regNumMustBeDigits"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window); return;
                }
            }

            // A fresh model is built from the form fields, and the copied Id ties the update to
            // the same counterparty.
            ContragentModel c = new ContragentModel();
            c.Id = Id;
            c.Type = SelectedType.Id;
            c.Inn = Inn;
            c.ShortName = Name;
            c.OffName = OffName;
            c.KPP = KPP;
            c.OGRN = OGRN;
            _id = App.RequestService.SetContragent(c);
        }

        /// <summary>
        /// Closes the window without sending.
        /// </summary>
        public void Cancel()
        {
            (UserControl as Window).Close();
        }

    }
}
