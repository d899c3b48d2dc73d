/*
 * Shows the directory resources held in App.DataService, filtered by a chosen language and
 * resource type. The filtered list is rebuilt from the cache whenever either selection changes.
 * The first fill happens once a view is attached to the view model. Server responses drive
 * refreshes: a DIRECTORY_ALL answer refills the list through App.ShellService, and a successful
 * DIRECTORY_RES_DEL asks the server for the resources again. Add and edit open a modal
 * DirectoryResourceAddWindow bound to a DirectoryResourceAddViewModel, while remove asks for
 * confirmation and then sends a delete request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.ViewModels.Directory.DirectoryResources;
using ArmCross.Views.Directory;
using Avalonia.Controls;
using ReactiveUI;

namespace ArmCross.ViewModels.Directory
{
    public class DirectoryResourcesViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds only the resource types whose Lang is the server language; filled by initFields
        /// and used as the type choices.
        /// </summary>
        public ObservableCollection<DirectoryResourceTypeModel> DirectoryTypes { get; } =
            new ObservableCollection<DirectoryResourceTypeModel>();

        /// <summary>
        /// Rebuilt in place by fillDirectories (cleared, then refilled) so bound views keep the
        /// same collection instance.
        /// </summary>
        public ObservableCollection<DirectoryResourceModel> Directories { get; } =
            new ObservableCollection<DirectoryResourceModel>();

        private LocaleModel selectedLanguage = null;
        private DirectoryResourceTypeModel selectedResourceType = null;
        private DirectoryResourceModel selectedDirectory = null;

        public DirectoryResourcesViewModel()
        {
            // initFields needs UserControl to be set, so it waits for this event instead of
            // running in the constructor.
            UserControlChanged += DirectoryResourcesViewModel_UserControlChanged; 
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            // The refill is queued through App.ShellService.AddAction rather than run inside the
            // response callback, so Directories is changed from the queued action.
            if(response.Query.CompareTo("DIRECTORY_ALL") == 0) {
                App.ShellService.AddAction(() => {
                    fillDirectories();
                });
            } else if(response.Query.CompareTo("DIRECTORY_RES_DEL") == 0) {
                // Only a positive Result counts as a successful delete; the resources are then
                // requested again with arguments 0, 0.
                if(response.Result > 0)
                    App.RequestService.DirectoryResources(0, 0);
            }
        }

        private void DirectoryResourcesViewModel_UserControlChanged(object? sender, EventArgs e)
        {
            // If the sender is not this view model or has no UserControl yet, nothing happens and
            // the handler stays subscribed; after the first real attach it unsubscribes, so the
            // fields load only once.
            if((sender as DirectoryResourcesViewModel)?.UserControl != null) {
                initFields();
                UserControlChanged -= DirectoryResourcesViewModel_UserControlChanged;
            }
        }
        private void initFields()
        {
            DirectoryTypes.Clear();
            // Only types in the server language are listed, so each type appears once rather than
            // once per translation.
            var directoryTypes = App.DataService.DirectoryTypes.Where(i => i.Lang.Equals(mainLang));
            foreach(var i in directoryTypes)
                DirectoryTypes.Add(i);

            // Falls back to the first locale when the server language is not in Langs; each setter
            // below calls fillDirectories, which returns early until both selections are set.
            SelectedLanguage = Langs.FirstOrDefault(l => l.Id == mainLang);
            if (SelectedLanguage == null)
                SelectedLanguage = Langs.FirstOrDefault();
            SelectedResourceType = DirectoryTypes.FirstOrDefault();
            // Explicit fill in case the setters left the selections unchanged.
            fillDirectories();

        }
        private void fillDirectories()
        {
            // Without both selections the list is left as it was, not cleared.
            if (SelectedResourceType == null || SelectedLanguage == null) return;
            Directories.Clear();
            // Example: with type Id 5 and language Id 2 selected, only cached entries with Type 5
            // and Lang 2 are shown.
            var dirRes = App.DataService.Directories.Where(d => d.Type == SelectedResourceType.Id && d.Lang == SelectedLanguage.Id);
            foreach (var dir in dirRes)
                Directories.Add(dir);
        }

        /// <summary>
        /// Read from App.ServerOptionsService on every access, not cached.
        /// </summary>
        private int mainLang => App.ServerOptionsService.ServerLang;

        public LocaleModel? SelectedLanguage
        {
            get => selectedLanguage;
            set
            {
                // fillDirectories runs on every assignment, even when the value is unchanged,
                // because the result of RaiseAndSetIfChanged is not checked.
                this.RaiseAndSetIfChanged(ref selectedLanguage, value);
                fillDirectories();
            }

        }
        public List<LocaleModel> Langs => App.DataService.LocalesAll;

        public DirectoryResourceTypeModel? SelectedResourceType
        {
            get => selectedResourceType;
            set {
                this.RaiseAndSetIfChanged(ref selectedResourceType, value);
                fillDirectories();
            }
        }
        public DirectoryResourceModel? SelectedDirectory
        {
            get => selectedDirectory;
            set => this.RaiseAndSetIfChanged(ref selectedDirectory, value);
        }

        public void DirectoryResourceAddHandler()
        {
            var window = new DirectoryResourceAddWindow();
            // Passes null as the existing directory, where the edit handler passes
            // SelectedDirectory.
            var viewModel = new DirectoryResourceAddViewModel(SelectedResourceType, null) { UserControl = window };
            window.DataContext = viewModel;
            // ShowDialog is not awaited, so the handler returns as soon as the dialog opens; the
            // owner is null when UserControl is not a Window.
            window.ShowDialog(UserControl as Window);
        }

        public void DirectoryResourceEditHandler()
        {
            if (SelectedDirectory == null) return;
            var window = new DirectoryResourceAddWindow();
            var viewModel = new DirectoryResourceAddViewModel(SelectedResourceType, SelectedDirectory) { UserControl = window };
            window.DataContext = viewModel;
            window.ShowDialog(UserControl as Window);
        }

        public async void DirectoryResourceRemoveHandler()
        {
            if (SelectedDirectory == null) return;
            // Resources whose CodeName starts with "site_categories_" or "site_types_" are refused
            // with an error box and no request is sent.
            if (SelectedDirectory.CodeName.StartsWith("site_categories_") || SelectedDirectory.CodeName.StartsWith("site_types_")) {
                await MB.Show(App.StringResourcesService["cantDeleteSystemResources"],
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
                return;
            }

            var result = await MB.Show(string.Format(App.StringResourcesService["qRealyDeleteResource"], SelectedDirectory?.Value),
                            App.StringResourcesService["deletingResource"], MessageBoxButton.YesNo, MessageBoxImage.Question, UserControl as Window);
            // Only a Yes answer sends the delete; its result comes back as DIRECTORY_RES_DEL in
            // ResponseService_AfterResponseHandled.
            if (result == MessageBoxResult.Yes) {
                App.RequestService.DirectoryResDel(SelectedDirectory.Type, SelectedDirectory.CodeName);
            }
        }
    }
}
