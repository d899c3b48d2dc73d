using System;
using System.Drawing;
using System.Reactive;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using ReactiveUI;

namespace ArmCross.ViewModels
{
    public class TimePickerViewModel : ViewModelBase
    {
        private string timeStr;

        public string TimeText
        {
            get => timeStr;
            set
            {
                timeStr = value;
                this.RaisePropertyChanged();
            }
        }

        private bool error = false;

        public bool Error
        {
            get => error;
            set => this.RaiseAndSetIfChanged(ref error, value);
        }

        public string ErrorTooltip { get; set; }

        public ISolidColorBrush BorderColor { get; set; }

        public TimePickerViewModel(Views.TimePicker timePicker)
        {
            timePicker.LostFocus += TimePickerViewModel_LostFocus;
        }

        private void TimePickerViewModel_LostFocus(object? sender, RoutedEventArgs e)
        {
            var (error, timeText, color) = ValidateAndTransform();
            if (timeText != null)
                TimeText = timeText;
            if(error != null)
            {
                ModifyError(error, true, color);
            }
            else
            {
                ModifyError("", false);
            }
           
        }

        private void ModifyError(string errorTooltip = "", bool error = false, ISolidColorBrush? color =null)
        {
            if (color == null)
                color = Brushes.Black;
            ErrorTooltip = errorTooltip;
            Error=error;
            BorderColor = color;
            this.RaisePropertyChanged(nameof(ErrorTooltip));
            this.RaisePropertyChanged(nameof(Error));
            this.RaisePropertyChanged(nameof(BorderColor));
        }

        private Tuple<string?, string?, ISolidColorBrush?> ValidateAndTransform()
        {
            if (timeStr == null || timeStr=="")
                return EitherErrRes(null, null, Brushes.Black);

            #region clearDigits

            string? error = null;
            var timeNum = "";
            foreach(var c in timeStr)
            {
                if (Char.IsDigit(c))
                    timeNum+=c;
            }
            timeStr=timeNum;

            #endregion clearDigits

            #region s

            if (timeStr.Length == 1)
            {
                var succes = int.TryParse(timeStr, out int digit);
                if(!succes)
                    return EitherErrRes(App.StringResourcesService["incorrectTimeFormat"], null, Brushes.Red);
                var time = "0"+timeStr+":00";
                return EitherErrRes((string.Format(App.StringResourcesService["autocorrectToX"] ,time)), time, Brushes.Yellow);
            }

            #endregion s

            #region ss

            if (timeStr.Length == 2)
            {
                var succes = int.TryParse(timeStr, out int digit);
                if (!succes)
                    return EitherErrRes(App.StringResourcesService["incorrectTimeFormat"], null, Brushes.Red);
                if (digit < 0)
                    EitherErrRes(App.StringResourcesService["incorrectTimeFormat"], null, Brushes.Red);
                if (digit >= 0 && digit < 24)
                {
                    var time = digit.ToString("00")+":00";
                    return EitherErrRes((string.Format(App.StringResourcesService["autocorrectToX"], time)), time, Brushes.Yellow);
                }
                else
                {
                    int h1 = 0;
                    int.TryParse(timeStr.Substring(0, 1), out h1);
                    int h2 = 0;
                    int.TryParse(timeStr.Substring(1, 1), out h2);
                    string outStr = "";
                    if (h2 >= 6)
                    {
                        outStr= h1.ToString("00") + ":" + h2.ToString("00");
                    }
                    else
                    {
                        outStr= h1.ToString("00") + ":" + (h2*10).ToString("00");
                    }
                        return EitherErrRes((string.Format(App.StringResourcesService["autocorrectToX"], outStr)), outStr, Brushes.Yellow);
                }
            }

            #endregion ss

            #region sss


            if (timeStr.Length == 3)
            {
                var succes = int.TryParse(timeStr, out int digit);
                int h1 = 0;
                int.TryParse(timeStr.Substring(0, 1), out h1);
                int h2 = 0;
                int.TryParse(timeStr.Substring(1, 1), out h2);
                int m1 = 0;
                int.TryParse(timeStr.Substring(2, 1), out m1);
                var outStr="";
                if (!succes)
                    return EitherErrRes(App.StringResourcesService["incorrectTimeFormat"], null, Brushes.Red);
                if (digit < 0)
                    EitherErrRes(App.StringResourcesService["incorrectTimeFormat"], null, Brushes.Red);
                if (((h1 * 10) + h2 < 24) && (m1 < 6))
                {
                    outStr = ((h1 * 10) + (h2)).ToString("00") + ":" + ((m1 * 10)).ToString("00");
                }
                else if (((h1 * 10) + h2 < 24) && (!(m1 < 6)))
                    outStr = h1.ToString("00") + ":" + (h2 * 10 + m1).ToString("00");
                else
                {
                    if (((h1 * 10) + h2 > 24) && !(h2 < 6))
                        outStr = h1.ToString("00") + ":" + (h2).ToString("00");
                    else
                        outStr = h1.ToString("00") + ":" + (h2 * 10 + m1).ToString("00");
                }
                return EitherErrRes((string.Format(App.StringResourcesService["autocorrectToX"], outStr)), outStr, Brushes.Yellow);
            }

            #endregion sss

            #region ssss

            if (timeStr.Length >=4)
            {

                var outStr = "";
                var succes = int.TryParse(timeStr, out int digit);
                int h1 = 0;
                int.TryParse(timeStr.Substring(0, 1), out h1);
                int h2 = 0;
                int.TryParse(timeStr.Substring(1, 1), out h2);
                int m1 = 0;
                int.TryParse(timeStr.Substring(2, 1), out m1);
                int m2 = 0;
                int.TryParse(timeStr.Substring(3, 1), out m2);
                var col = Brushes.Black;

                if (!succes)
                    return EitherErrRes(App.StringResourcesService["incorrectTimeFormat"], null, Brushes.Red);
                if (digit < 0)
                    EitherErrRes(App.StringResourcesService["incorrectTimeFormat"], null, Brushes.Red);
                if (((h1 * 10) + h2 < 24) && (m1 < 6))
                {
                    outStr = ((h1 * 10) + (h2)).ToString("00") + ":" + ((m1 * 10)+m2).ToString("00");
                }
                if (((h1 * 10) + h2 < 24) && (m1 >= 6))
                {
                    outStr = ((h1 * 10) + (h2)).ToString("00") + ":" + (m1).ToString("00");
                    error = string.Format(App.StringResourcesService["autocorrectToX"], outStr);
                    col = Brushes.Yellow;
                }
                if (((h1 * 10) + h2 >= 24))
                {
                    if (h2 < 6)
                    {
                        outStr = (h1).ToString("00") + ":" + (h2*10).ToString("00");
                    }
                    else
                    {
                        outStr = (h1).ToString("00") + ":" + (h2).ToString("00");
                    }
                    error = string.Format(App.StringResourcesService["autocorrectToX"], outStr);
                    col = Brushes.Yellow;
                }
                
                return EitherErrRes((error), outStr, col);
            }

            #endregion ssss

            error = App.StringResourcesService["incorrectTimeFormat"];
            return EitherErrRes(error, null, Brushes.Red);

        }
        
        public Tuple<string?, string?, ISolidColorBrush?> EitherErrRes(string? error, string? timeText, ISolidColorBrush color)
        {
            return new Tuple<string?, string?, ISolidColorBrush?>(error, timeText, color);
        }
    }
}
