/*
 * Collects a new counterparty's fields in a dialog, checks that the optional INN, KPP and OGRN
 * values are digits only, and sends the counterparty through App.RequestService.AddContragent,
 * keeping the returned request id. The outcome arrives later, through
 * App.ResponseService.AfterResponseHandled. The handler picks out the "CONTRACTOR_SET" response
 * carrying that id and queues either a success box followed by a window close, or an error box.
 * Which numeric inputs are visible depends on configuration flags and the selected type. The
 * dialog window is reached by casting UserControl to Window.
 */
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace ArmCross.ViewModels
{
    public class AddContragentViewModel : ViewModelBase
    {
        public IReactiveCommand AddCommand { get; set; }

        public IReactiveCommand CancelCommand { get; set; }

        public ObservableCollection<KeyValueListItemModel> ContragentTypes { get; set; }

        private KeyValueListItemModel selectedType = null;
        /// <summary>
        /// The three visibility properties have no backing fields and read SelectedType, so the
        /// setter raises change notification for each of them; otherwise the view would not
        /// re-query them after a type change.
        /// </summary>
        public KeyValueListItemModel SelectedType
        {
            get => selectedType;
            set
            {
                this.RaiseAndSetIfChanged(ref selectedType, value);
                this.RaisePropertyChanged("IsINNVisible");
                this.RaisePropertyChanged("IsKPPVisible");
                this.RaisePropertyChanged("IsOGRNisible");
            }
        }

        /// <summary>
        /// These have no change notification: the view writes them and Add reads them. Inn starts
        /// empty, while the others start null.
        /// </summary>
        public string Name { get; set; }
        public string OffName { get; set; }
        public string KPP { get; set; }
        public string OGRN { get; set; }
        public string Inn { get; set; } = "";

        public bool IsINNVisible
        {
            get
            {
                // INN is shown for either type once any type is selected, provided the
                // configuration enables it.
                return App.ConfigurationService.Lawyer_UseINN && SelectedType != null;
            }
        }

        public bool IsKPPVisible
        {
            get
            {
                // Id 0 is the entity item built in the constructor. For example, with
                // Lawyer_UseKPP true and the individual item (Id 1) selected, this returns false.
                return App.ConfigurationService.Lawyer_UseKPP && SelectedType != null && SelectedType.Id == 0;
            }
        }

        public bool IsOGRNisible
        {
            get
            {
                return App.ConfigurationService.Lawyer_UseOGRN && SelectedType != null && SelectedType.Id == 0;
            }
        }

        public string Title { get; } = App.StringResourcesService["contragentAdding"];
        public string AddCaption { get; } = App.StringResourcesService["add"];

        public AddContragentViewModel()
        {
            ContragentTypes = new ObservableCollection<KeyValueListItemModel>();
            // Add copies these ids into contragent.Type, and the visibility and validation checks
            // compare against 0.
            ContragentTypes.Add(new KeyValueListItemModel() { Id = 0, Value = App.StringResourcesService["entity"] });
            ContragentTypes.Add(new KeyValueListItemModel() { Id = 1, Value = App.StringResourcesService["individual"] });

            AddCommand = ReactiveCommand.Create(Add);
            CancelCommand = ReactiveCommand.Create(Cancel);

            // The event carries every handled response, so the handler filters by query name and
            // request id.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        private void ResponseService_AfterResponseHandled(Models.DozorEmptyResponseModel response, string packet)
        {
            try
            {
                if (response.Query == "CONTRACTOR_SET")
                {
                    if (response.Id == _id)
                    {
                        // A non-negative Result counts as success. A negative Result is turned
                        // into message text by ErrorHandler.GetErrorMessage.
                        if (response.Result >= 0)
                        {
                            // UI work is queued through ShellService.AddAction rather than run
                            // inside the event. The message box is queued before the close.
                            App.ShellService.AddAction(() =>
                            {
                                MB.Show(App.StringResourcesService["contragentAdded"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, null);
                            });
                            App.ShellService.AddAction(() => (UserControl as Window).Close());
                        }
                        else
                        {
                            App.ShellService.AddAction(() =>
                            {
                                MB.Show(App.StringResourcesService["contragentNotAdded"] + ". " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
                            });
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                App.LogService.Print(ex);
            }
        }

        /// <summary>
        /// Holds the id returned by the most recent AddContragent call and stays 0 until Add sends
        /// a request. A second Add overwrites it, so only the latest request's response is acted
        /// on.
        /// </summary>
        private uint _id;
        /// <summary>
        /// Checks run in order: a type is selected, then INN, KPP and OGRN. The first failure shows
        /// an error owned by the dialog window and returns without sending. Empty or whitespace
        /// fields skip the digit check and are sent as they are. For example, Inn "77a" is
        /// rejected, while Inn "   " passes.
        /// </summary>
        public void Add()
        {
            // Any non-digit, including a space or a sign, fails the match; "0123" passes.
            Regex myRegex = new Regex(@"^\d+$", RegexOptions.None); // начало, цифры, конец

            if (SelectedType == null)
            {
                MB.Show(App.StringResourcesService["mustSelectContragentType"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, (UserControl as Window));
                return;
            }

            if (App.ConfigurationService.Lawyer_UseINN && !string.IsNullOrWhiteSpace(Inn))
            {                
                if (!myRegex.IsMatch(Inn))
                {
                    MB.Show(App.StringResourcesService["tinMustBeDigits"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, (UserControl as Window));
                    return;
                }
            }       
            
            // KPP and OGRN are checked only for Id 0. For an individual, whatever is in KPP and
            // OGRN is still copied into the model below unchecked.
            if (App.ConfigurationService.Lawyer_UseKPP && !string.IsNullOrWhiteSpace(KPP) && SelectedType.Id == 0)
            {
                if (!myRegex.IsMatch(KPP))
                {
                    MB.Show(App.StringResourcesService["rrcMustBeDigits"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, (UserControl as Window));
                    return;
                }
            }

            if (App.ConfigurationService.Lawyer_UseOGRN && !string.IsNullOrWhiteSpace(OGRN) && SelectedType.Id == 0)
            {
                if (!myRegex.IsMatch(OGRN))
                {
                    MB.Show(App.StringResourcesService["regNumMustBeDigits"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, (UserControl as Window));
                    return;
                }
            }

            // The model is built only after every check has passed.
            var contragent = new ContragentModel();
            contragent.Type = SelectedType.Id;
            contragent.Inn = Inn;
            contragent.ShortName = Name;
            contragent.OffName = OffName;
            contragent.KPP = KPP;
            contragent.OGRN = OGRN;

            // The call returns an id rather than a result. The outcome comes back through
            // ResponseService_AfterResponseHandled, which compares response.Id with this value.
            _id = App.RequestService.AddContragent(contragent);
        }

        /// <summary>
        /// Closes the window without sending anything.
        /// </summary>
        public void Cancel()
        {
            (UserControl as Window).Close();
        }
    }
}
