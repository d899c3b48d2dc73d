/*
 * Dialog window that collects a name and a chosen image path and returns both as its result. The
 * constructor builds a nested NamedFileViewModel, points its UserControl back at the window and
 * sets it as DataContext, so the view model's commands can open a picker over the window and close
 * it. Confirm closes with a (Name, FileName) tuple, and Cancel closes with no result.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

using ArmCross.ViewModels;

using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;


namespace ArmCross.Views
{
    /// <summary>
    /// окно для сохранения файла, но при этом можно сразу же указать его имя. Это окно - аналог FileSaveBox, но доработанный
    /// </summary>
    public partial class NamedFileSaveDialog : Window
    {
        
        public NamedFileSaveDialog()
        {
            InitializeComponent();
            NamedFileViewModel model = new NamedFileViewModel();
            model.UserControl = this;
            this.DataContext = model;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
        public class NamedFileViewModel : ViewModelBase
        {
            public string Name { get; set; }
            public string FileName { get; set; }
            public IReactiveCommand ChooseCommand { get; set; }
            public IReactiveCommand ConfirmCommand { get; set; }
            public IReactiveCommand CancelCommand { get; set; }
            public string Title { get; set; } = "";
            /// <summary>
            /// Null whenever UserControl is not a Window, for example before the owning dialog
            /// assigns it.
            /// </summary>
            private Window window{get=>UserControl as Window;}
            public NamedFileViewModel(string ext = "*.jpg")
            {
                ChooseCommand = ReactiveCommand.Create(Choose);
                ConfirmCommand = ReactiveCommand.Create(Confirm);
                CancelCommand = ReactiveCommand.Create(Cancel);
            }

            /// <summary>
            /// Being async void, the method catches every exception itself, logging it and showing
            /// an error box over the window. Only the first picked path is kept, and FileName's
            /// change is raised by hand because the property has no notifying setter.
            /// </summary>
            async void Choose()
            {
                try
                {
                    OpenFileDialog fd = new OpenFileDialog();
                    fd.Title = App.StringResourcesService["imageSelection"];
                    fd.Filters!.Add(new FileDialogFilter() { Name = "JPG", Extensions = new List<string> { "jpg","jpeg" } });
                    fd.AllowMultiple = false;
                    var fNames = await fd.ShowAsync(UserControl as Avalonia.Controls.Window);
                    if (fNames != null && fNames.Length>0)
                    {
                        FileName = fNames[0];
                        this.RaisePropertyChanged(nameof(FileName));
                    }
                }
                catch (Exception ex)
                {
                    App.LogService.Print(ex);
                    await Utils.CustomControls.MessageBoxControl.MB.Show(ex.Message, App.StringResourcesService["error"],
                       Utils.CustomControls.MessageBoxControl.MessageBoxButton.OK, Utils.CustomControls.MessageBoxControl.MessageBoxImage.Error, window);
                }
            }

            void Confirm()
            {
                // The caller awaiting the dialog receives this tuple: Item1 is Name and Item2 is
                // FileName, and either is null if never set.
                window.Close(new Tuple<string, string>(Name, FileName));
            }

            void Cancel()
            {
                window.Close();
            }
        }

    }

}
