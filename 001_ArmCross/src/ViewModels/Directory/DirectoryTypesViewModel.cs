/*
 * Lists the directory types in the server language and lets the user add, edit or delete them. Add
 * and edit open a modal DirectoryResourceAddWindow backed by DirectoryTypesAddViewModel. Delete
 * asks for confirmation and then sends a delete request. The response handler requests the types
 * again after a successful delete. A DIRECTORY_TYPES answer raises a change notification so that
 * bindings re-read the filtered list from the App.DataService cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Views.Directory;
using Avalonia.Controls;
using ReactiveUI;

namespace ArmCross.ViewModels.Directory
{
    public class DirectoryTypesViewModel : ViewModelBase
    {
        private DirectoryResourceTypeModel? selectedDirectoryType;
        public DirectoryTypesViewModel()
        {
            // Stays subscribed for the object's lifetime; the finalizer detaches it.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }
        ~DirectoryTypesViewModel()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }

        public DirectoryResourceTypeModel? SelectedDirectoryType
        {
            get => selectedDirectoryType;
            set => this.RaiseAndSetIfChanged(ref selectedDirectoryType, value);
        }
        /// <summary>
        /// Builds a new filtered list on each read; views only see updates when PropertyChanged is
        /// raised for it.
        /// </summary>
        public List<DirectoryResourceTypeModel> DirectoryTypesList =>
            App.DataService.DirectoryTypes.Where(i => i.Lang == App.ServerOptionsService.ServerLang).ToList();

        public void EditCommandHandler()
        {
            if (SelectedDirectoryType == null) return;

            var editView = new DirectoryResourceAddWindow();
            var viewModel = new DirectoryTypesAddViewModel(SelectedDirectoryType);
            editView.DataContext = viewModel;
            // DirectoryTypesAddViewModel loads its edit fields from its UserControlChanged
            // handler, which needs UserControl to be a Window.
            viewModel.UserControl = editView;
            editView.ShowDialog(UserControl as Window);
        }

        public void NewCommandHandler()
        {
            var addView = new DirectoryResourceAddWindow();
            var viewModel = new DirectoryTypesAddViewModel();
            addView.DataContext = viewModel;

            viewModel.UserControl = addView;
            addView.ShowDialog(UserControl as Window);
        }
        public async void RemoveCommandHandler()
        {
            if (SelectedDirectoryType == null) return;
            // Types with Id 3 or lower are refused with an error box and no request is sent.
            if(selectedDirectoryType.Id <= 3) {
                await MB.Show(App.StringResourcesService["cantDeleteSystemType"],
                    App.StringResourcesService["notPerformed"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
                return;
            }

            var res = await MB.Show(App.StringResourcesService["qRealyDeleteCategory"], App.StringResourcesService["warning"],
                MessageBoxButton.YesNo, MessageBoxImage.Warning, UserControl as Window);
            // Only a Yes answer sends the delete; its outcome arrives as DIRECTORY_TYPE_DEL below.
            if (res == MessageBoxResult.Yes)
                App.RequestService.DirectoryTypeDel(SelectedDirectoryType.CodeName);
        }

        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            if(response.Query.CompareTo("DIRECTORY_TYPE_DEL") == 0) {
                // A positive Result is success and triggers a reload of the types; anything else
                // shows an error box.
                if(response.Result > 0) {
                    App.ShellService.AddAction(() => {
                        App.RequestService.DirectoryTypes();
                    });
                } else {
                    App.ShellService.AddAction(() => {
                        MB.ShowAsync(App.StringResourcesService["errorWhileTryingToDelete"],
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
            } else if(response.Query.CompareTo("DIRECTORY_TYPES") == 0) {
                App.ShellService.AddAction(() => {
                    // The list is read again from the cache rather than from the response.
                    this.RaisePropertyChanged(nameof(DirectoryTypesList));
                });
            }
        }
    }
}
