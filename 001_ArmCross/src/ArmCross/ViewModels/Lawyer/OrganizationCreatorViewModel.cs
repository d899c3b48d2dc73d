/*
 * Backs a window that creates, edits or shows one organization's record and contact person,
 * validates the form and sends it to the server. Init reads which of the INN, KPP and OGRN fields
 * are enabled in configuration and subscribes to the response service and to configuration saves,
 * so the flags follow later setting changes. Save checks that required fields are filled, that
 * enabled numeric fields hold only digits and that the phone has at least five characters, then
 * sends one AddUpdateOrganization request. The reply arrives separately as an ORG_SET response,
 * whose handler reports the outcome through the shell's action queue and closes the window on
 * success. Close and Dispose detach both event handlers.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Avalonia.Media;
using ReactiveUI;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using Avalonia.Controls;
using ArmCross.Utils;
using System.Net.Sockets;
using ArmCross.Services;
using ArmCross.Interfaces;
using ArmCross.ViewModels;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Models.OrganizationModel;
using Avalonia.Interactivity;
using System.Security.Cryptography;
using ArmCross.Views;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Input;
using ArmCross.Utils.CustomControls;
using DynamicData;
using DynamicData.Binding;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Init attaches handlers to application-level services, which keep this instance reachable and
    /// responsive until Dispose removes them.
    /// </summary>
    public class OrganizationCreatorViewModel : ViewModelBase, IDisposable
    {
        public string Title { get; set; }
        /// <summary>
        /// New organizations are sent with id 0 regardless of this value; it matters only when
        /// updating.
        /// </summary>
        private uint orgId = 0;
        public uint OrgId { get=>orgId; set=>this.RaiseAndSetIfChanged(ref orgId, value); }

        private string orgInn = "";
        public string OrgInn { get => orgInn; set => this.RaiseAndSetIfChanged(ref orgInn, value); }

        private string orgffName = "";
        public string OrgOffName { get => orgffName; set => this.RaiseAndSetIfChanged(ref orgffName, value); }

        private string orgShortName = "";
        public string OrgShortName { get => orgShortName; set => this.RaiseAndSetIfChanged(ref orgShortName, value); }

        private string orgKpp = "";
        public string OrgKpp { get => orgKpp; set => this.RaiseAndSetIfChanged(ref orgKpp, value); }

        private string orgOgrn = "";
        public string OrgOgrn { get => orgOgrn; set => this.RaiseAndSetIfChanged(ref orgOgrn, value); }

        private string orgAddress = "";
        public string OrgAddress { get => orgAddress; set => this.RaiseAndSetIfChanged(ref orgAddress, value); }

        private string persName = "";
        public string PersName { get => persName; set => this.RaiseAndSetIfChanged(ref persName, value); }

        private string persPhone = "";
        public string PersPhone { get => persPhone; set => this.RaiseAndSetIfChanged(ref persPhone, value); }

        private string persEmail = "";
        public string PersEmail { get => persEmail; set => this.RaiseAndSetIfChanged(ref persEmail, value); }

        private string persMail = "";
        public string PersMail { get => persMail; set => this.RaiseAndSetIfChanged(ref persMail, value); }
        /// <summary>
        /// The three visibility flags mirror configuration and decide both whether INN, KPP and
        /// OGRN are copied in and whether they are required.
        /// </summary>
        private bool isInnVisible;
        public bool IsInnVisible
        {
            get => isInnVisible;
            set => this.RaiseAndSetIfChanged(ref isInnVisible, value);
        }
        private bool isKppVisible;
        public bool IsKppVisible
        {
            get => isKppVisible;
            set => this.RaiseAndSetIfChanged(ref isKppVisible, value);
        }
        private bool isOgrnVisible;
        public bool IsOgrnVisible
        {
            get => isOgrnVisible;
            set => this.RaiseAndSetIfChanged(ref isOgrnVisible, value);
        }
        /// <summary>
        /// Reused between checks; holds the localized names of fields found empty by the last
        /// check.
        /// </summary>
        private List<string> errorList = new List<string>(20);

        /// <summary>
        /// NewOrg selects id 0 and the added/not-added messages; Edit is set by the constructors
        /// and set to true again after a failed fill check.
        /// </summary>
        public bool NewOrg { get; set; }
        public bool Edit { get; set; }
        /// <summary>
        /// Creating form: both flags are true and all fields start empty.
        /// </summary>
        public OrganizationCreatorViewModel()
        {
            NewOrg = true;
            Edit = true;
            Title = "Добавление организации";
            Init();
        }
        /// <summary>
        /// Editing or read-only form, chosen by edit, filled from an existing organization.
        /// </summary>
        public OrganizationCreatorViewModel(OrganizationModel organization, bool edit)
        {
            NewOrg = false;
            Edit = edit;
            if (Edit) Title = "Изменение организации";
            else Title = "Просмотр организации";
            // Init runs before the fields are copied so the visibility flags already reflect
            // configuration; a disabled INN, KPP or OGRN stays empty even when the organization
            // has a value.
            Init();
            OrgId = organization.Id;
            if (IsInnVisible) OrgInn = organization.Inn;
            OrgOffName = organization.OffName;
            OrgShortName = organization.ShortName;
            if (IsKppVisible) OrgKpp = organization.Kpp;
            if (IsOgrnVisible) OrgOgrn = organization.Ogrn;
            OrgAddress = organization.LegalAddress;
            // Without a contact person the four contact fields stay empty, so Save will report
            // them as missing.
            if (organization.Person != null)
            {
                PersName = organization.Person.Name;
                PersPhone = organization.Person.Phone;
                PersEmail = organization.Person.Email;
                PersMail = organization.Person.Postal;
            }

        }
        private void Init()
        {
            IsInnVisible = App.ConfigurationService.Lawyer_UseINN;
            IsKppVisible = App.ConfigurationService.Lawyer_UseKPP;
            IsOgrnVisible = App.ConfigurationService.Lawyer_UseOGRN;
            // Each subscription here is matched by one removal in Dispose.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
        }

        /// <summary>
        /// Re-reading the flags on every configuration save keeps visibility and the required-field
        /// checks in step with settings changed while the window is open.
        /// </summary>
        private void ConfigurationService_SavedConfiguration(object sender, string e)
        {
            IsInnVisible = App.ConfigurationService.Lawyer_UseINN;
            IsKppVisible = App.ConfigurationService.Lawyer_UseKPP;
            IsOgrnVisible = App.ConfigurationService.Lawyer_UseOGRN;
        }

        /// <summary>
        /// Returns true only when every required field has non-whitespace text; INN, KPP and OGRN
        /// count as required only while visible, and each missing field adds one entry, with detail
        /// and contact fields prefixed by their section name.
        /// </summary>
        private bool checkOnFillFields()
        {
            errorList.Clear();
            if(string.IsNullOrWhiteSpace(OrgInn) && IsInnVisible) errorList.Add(App.StringResourcesService["taxpayerIdShort"]);
            if (string.IsNullOrWhiteSpace(OrgOffName)) errorList.Add(App.StringResourcesService["officialName"]);
            if (string.IsNullOrWhiteSpace(OrgShortName)) errorList.Add(App.StringResourcesService["shortName"]);
            if (string.IsNullOrWhiteSpace(OrgKpp) && IsKppVisible) errorList.Add(App.StringResourcesService["contragentDetails"] + "-" + App.StringResourcesService["taxRegReasonCodeShort"]);
            if (string.IsNullOrWhiteSpace(OrgOgrn) && isOgrnVisible) errorList.Add(App.StringResourcesService["contragentDetails"] + "-" + App.StringResourcesService["regNumberShort"]);
            if (string.IsNullOrWhiteSpace(OrgAddress)) errorList.Add(App.StringResourcesService["contragentDetails"] + "-" + App.StringResourcesService["legalAddress"]);
            if (string.IsNullOrWhiteSpace(PersName)) errorList.Add(App.StringResourcesService["contacts"] + "-" + App.StringResourcesService["name"]);
            if (string.IsNullOrWhiteSpace(PersPhone)) errorList.Add(App.StringResourcesService["contacts"] + "-" + App.StringResourcesService["phoneNumber"]);
            if (string.IsNullOrWhiteSpace(PersEmail)) errorList.Add(App.StringResourcesService["contacts"] + "-" + App.StringResourcesService["elMail"]);
            if (string.IsNullOrWhiteSpace(PersMail)) errorList.Add(App.StringResourcesService["contacts"] + "-" + App.StringResourcesService["mailingAddress"]);
            return errorList.Count == 0;                        
        }
        /// <summary>
        /// Validation stops at the first failing step with one message box, and only the fill-check
        /// box is awaited. The request's outcome is not known here; it comes later through the
        /// ORG_SET response handler.
        /// </summary>
        public async void Save()
        {
            if(!checkOnFillFields())
            {
                // Each missing field goes on its own line prefixed with a dash, so two empty
                // fields give two lines after the heading.
                string err = "";
                foreach (var er in errorList)
                    err += "\n\r - " + er;
                await MessageBoxControl.MB.Show(App.StringResourcesService["notAllFieldsFilled"] + ": " + err, App.StringResourcesService["error"],
                    MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Avalonia.Controls.Window);
                Edit = true;
                return;
            }

            // Matches one or more digits and nothing else: "7701" passes, while "77 01" and an
            // empty string fail.
            Regex digitsRegex = new Regex("^\\d+$");
            // The digit checks read configuration directly rather than the visibility flags, which
            // are copied from the same settings.
            if(App.ConfigurationService.Lawyer_UseINN)
            {
                if(!digitsRegex.IsMatch(OrgInn))
                {
                    MessageBoxControl.MB.Show(App.StringResourcesService["tinMustBeDigits"], App.StringResourcesService["error"],
                        MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Avalonia.Controls.Window);
                    return;
                }
            }
            // PersPhone is non-empty here because the fill check passed; a four-character number
            // such as "1234" is rejected.
            if(PersPhone.Length < 5)
            {
                MessageBoxControl.MB.Show(App.StringResourcesService["phoneNumberTooShort"], App.StringResourcesService["error"],
                        MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Avalonia.Controls.Window);
                return;
            }
            if (App.ConfigurationService.Lawyer_UseKPP)
            {
                if (!digitsRegex.IsMatch(OrgKpp))
                {
                    MessageBoxControl.MB.Show(App.StringResourcesService["rrcMustBeDigits"], App.StringResourcesService["error"],
                        MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Avalonia.Controls.Window);
                    return;
                }
            }
            if (App.ConfigurationService.Lawyer_UseOGRN)
            {
                if (!digitsRegex.IsMatch(OrgOgrn))
                {
                    MessageBoxControl.MB.Show(App.StringResourcesService["regNumMustBeDigits"], App.StringResourcesService["error"],
                        MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Avalonia.Controls.Window);
                    return;
                }
            }           
            // Id 0 asks for a new record; otherwise the stored OrgId selects the organization to
            // update. All text fields are sent as they stand, hidden ones included.
            if (NewOrg)
            {
                App.RequestService.AddUpdateOrganization(0, OrgOffName, OrgInn, OrgShortName, OrgKpp, OrgOgrn, OrgAddress, PersName, PersPhone, PersEmail, PersMail);
            }
            else
            {
                App.RequestService.AddUpdateOrganization(OrgId, OrgOffName, OrgInn, OrgShortName, OrgKpp, OrgOgrn, OrgAddress, PersName, PersPhone, PersEmail, PersMail);
            }
        }
        /// <summary>
        /// Runs for every server response but acts only on ORG_SET; UI work is queued through the
        /// shell service, and any exception is logged rather than passed back to the response
        /// service.
        /// </summary>
        private void ResponseService_AfterResponseHandled(Models.DozorEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    // A non-negative Result means success; a negative one is turned into text by
                    // the error handler and appended to the failure message.
                    case "ORG_SET":
                        //если добавление/изменение организации прошло успешно
                        if (response.Result >= 0)
                        {
                            // On success the message is awaited before Close, so the window stays
                            // open until the user dismisses it.
                            App.ShellService.AddAction(async () =>
                            {
                                //информируем пользователя об успешном добавлении организации
                                if (NewOrg)
                                {
                                    await MessageBoxControl.MB.Show(App.StringResourcesService["orgAdded"], App.StringResourcesService["successfully"],
                                    MessageBoxButton.OK, MessageBoxImage.Information, UserControl as OrganizationCreatorWindow);
                                }
                                //информируем пользователя об успешном изменении организации
                                else
                                {
                                    await MessageBoxControl.MB.Show(App.StringResourcesService["orgEdited"], App.StringResourcesService["successfully"],
                                     MessageBoxButton.OK, MessageBoxImage.Information, UserControl as OrganizationCreatorWindow);
                                }
                                Close();//закрываем окно
                            });
                        }
                        else
                        {
                            //информируем пользователя о неудаче при добавлении организации
                            if (NewOrg)
                            {
                                // On failure the window stays open so the user can correct the
                                // form and save again.
                                App.ShellService.AddAction(async () => await MessageBoxControl.MB.Show($"{App.StringResourcesService["orgNotAdded"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}", 
                                    App.StringResourcesService["error"],
                                    MessageBoxButton.OK, MessageBoxImage.Error, UserControl as OrganizationCreatorWindow));
                            }
                            //информируем пользователя о неудаче при изменении организации
                            else
                            {
                                App.ShellService.AddAction(async () => await MessageBoxControl.MB.Show($"{App.StringResourcesService["orgNotEdited"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}", 
                                    App.StringResourcesService["error"],
                                    MessageBoxButton.OK, MessageBoxImage.Error, UserControl as OrganizationCreatorWindow));
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
        }
        /// <summary>
        /// Dispose runs first, so the handlers are detached even when UserControl is not a Window
        /// and nothing is closed.
        /// </summary>
        public void Close()
        {
            Dispose();
            (UserControl as Window)?.Close();
        }

        /// <summary>
        /// Removing the handlers lets the services drop their reference to this instance; a second
        /// call does nothing more, since removing a handler that is not attached has no effect.
        /// </summary>
        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
            App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
        }
    }
}
