/*
 * Holds the fields of a responsible-person dialog and passes the result back through the
 * AddResponsibleWindow it is attached to. Each property setter raises change notification and then
 * reruns CheckSuccess. CheckSuccess sets a flag once Date parses and Dolg, FIO and Contacts are
 * non-null. Ok writes Success and a Responsible built from FIO, Phone and Contacts onto the window
 * before closing it, so the caller reads them after the close. Cancel closes the window without
 * setting either.
 */
using ArmCross.Models;
using ArmCross.Views.SiteCard;
using Avalonia.Controls;
using ReactiveUI;
using System;

namespace ArmCross.ViewModels
{
    public class AddResponsibleViewModel : ViewModelBase
    {
        string _Date;
        string _Dolg;
        string _FIO;
        string phone;
        string contacts;

        /// <summary>
        /// CheckSuccess only ever sets this to true; nothing in this class sets it back to false.
        /// </summary>
        bool success = false;

        public AddResponsibleViewModel()
        {
            OkCommand = ReactiveCommand.Create(Ok);
            CancelCommand = ReactiveCommand.Create(Cancel);
        }

        public string Date
        {
            get
            {
                return _Date;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Date, value);
                CheckSuccess();
            }
        }

        void CheckSuccess()
        {
            DateTime dt;
            // DateTime.TryParse uses the current culture. A null Date, or text that does not
            // parse, leaves the flag unchanged.
            if (DateTime.TryParse(Date, out dt) && Dolg != null && FIO != null && Contacts != null)
                success = true;
        }

        public string Dolg
        {
            get
            {
                return _Dolg;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Dolg, value);
                CheckSuccess();
            }
        }

        public string FIO
        {
            get
            {
                return _FIO;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _FIO, value);
                CheckSuccess();
            }
        }

        public string Phone
        {
            get => phone;
            set
            {
                this.RaiseAndSetIfChanged(ref phone, value);
                CheckSuccess();
            }
        }

        public string Contacts
        {
            get => contacts;
            set
            {
                this.RaiseAndSetIfChanged(ref contacts, value);
                CheckSuccess();
            }
        }

        public IReactiveCommand OkCommand { get; set; }
        public IReactiveCommand CancelCommand { get; set; }

        private void Ok()
        {
            // The as-cast gives null when UserControl is not an AddResponsibleWindow. In that case
            // Ok does nothing and the dialog stays open.
            AddResponsibleWindow window = UserControl as AddResponsibleWindow;
            if (window != null)
            {
                window.Success = true;
                window.Result = new Responsible { Name = FIO, Phone = Phone, Contacts = Contacts };
                window.Close();
            }
        }

        private void Cancel()
        {                        
            // Cancel accepts any Window, not only AddResponsibleWindow.
            Window window = UserControl as Window;
            if (window != null)
            {
                window.Close();
            }
        }
    }
}
