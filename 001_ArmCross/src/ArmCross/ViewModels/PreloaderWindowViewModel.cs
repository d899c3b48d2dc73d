/*
 * Holds the text and progress value shown by the preloader window, with the title taken at first
 * from the loading string resource.
 */
using ReactiveUI;
using ArmCross.Views;

namespace ArmCross.ViewModels
{
    public class PreloaderWindowViewModel : ReactiveObject
    {
        private string loadingTitle = App.StringResourcesService["loading"];
        public string LoadingTitle
        {
            get => loadingTitle;
            set => this.RaiseAndSetIfChanged(ref loadingTitle, value);
        }
        private string loadingProgress = "";
        public string LoadingProgress
        {
            get => loadingProgress;
            set => this.RaiseAndSetIfChanged(ref loadingProgress, value);
        }
        private int valueProgress = 0;
        public int ValueProgress
        {
            get => valueProgress;
            set => this.RaiseAndSetIfChanged(ref valueProgress, value);
        }

        public PreloaderWindow Ui { get; private set; }

        /// <summary>
        /// Stores the window so code holding this view model can reach it through Ui.
        /// </summary>
        public void SetUI(ArmCross.Views.PreloaderWindow window)
        {
            Ui = window;
        }

    }
}
