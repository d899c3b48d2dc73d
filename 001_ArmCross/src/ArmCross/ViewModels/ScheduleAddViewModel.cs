/*
 * Backs the dialog for adding or editing a schedule entry, offering six day-type choices and two
 * commands that end the dialog. Time and weekday values are not bound; they are read from and
 * written to named controls on the attached ScheduleAddView, so those lookups only work once
 * UserControl is set. The parameterless constructor starts a new entry at the first day type. The
 * other constructor loads an existing entry and fills the view when UserControlChanged fires. Add
 * builds a ScheduleEntry from the pickers and checkboxes, hands it to the view's Result and closes
 * the view; Cancel closes it without a result.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using ArmCross.Models;
using ArmCross.Models.ScheduleEntryModel;
using ArmCross.Views;
using Avalonia.Controls;
using ReactiveUI;
using TimePicker = ArmCross.Views.TimePicker;

namespace ArmCross.ViewModels
{
    public class ScheduleAddViewModel : ViewModelBase
    {
        /// <summary>
        /// Both constructors fill this with the same items, ids 0 to 5; Id 3 is the one that turns
        /// on the weekday checkboxes and the weekday mask in Add.
        /// </summary>
        public ObservableCollection<KeyValueListItemModel> DayTypes { get; set; }

        /// <summary>
        /// Stays null after the parameterless constructor; only the editing constructor sets it,
        /// and showSchedule reads it.
        /// </summary>
        [AllowNull]
        public ScheduleEntryModel.ScheduleEntry Schedule { get; set; }

        private KeyValueListItemModel selectedDayType;

        public KeyValueListItemModel SelectedDayType
        {
            get => selectedDayType;
            // Recomputes WeekVisible on every assignment and raises its change here, because
            // WeekVisible is a plain auto-property with no notification of its own. The value is
            // dereferenced, so it must not be null.
            set
            {
                selectedDayType = value;
                WeekVisible = selectedDayType.Id == 3;
                this.RaisePropertyChanged(nameof(WeekVisible));
            }
        }

        /// <summary>
        /// Read again from the EndPick control on each access, not cached; UserControl must be a
        /// ScheduleAddView.
        /// </summary>
        public DateTime EndTime
        {
            get
            {
                var endPick = (UserControl as ScheduleAddView).FindControl<TimePicker>("EndPick");
                var endTimeStr = endPick?.Result;

                return timeByStr(endTimeStr);
            }
        }

        /// <summary>
        /// Turns an "HH:mm" string into that time on today's date, so "08:30" gives today at 08:30.
        /// A null string, or one that is not exactly five characters, yields today at midnight. A
        /// five-character string without exactly one colon, such as "12345", yields the current
        /// moment instead.
        /// </summary>
        private DateTime timeByStr(string timeStr)
        {
            var today = DateTime.Today;
            if (timeStr != null && timeStr.Length == 5)
            {
                var parts = timeStr.Split(':');
                if (parts.Length != 2)
                    return DateTime.Now;

                var hourValStr = parts[0];
                var minuteValStr = parts[1];

                var hourVal = int.Parse(hourValStr);
                var minuteVal = int.Parse(minuteValStr);

                // Hours and minutes are added to midnight without range checks, so "25:00" lands
                // at 01:00 on the next day.
                today = today.AddHours(hourVal);
                today = today.AddMinutes(minuteVal);
            }

            return today;
        }

        public DateTime StartTime
        {
            get
            {
                var startPick = (UserControl as ScheduleAddView).FindControl<TimePicker>("StartPick");
                var startTimeStr = startPick?.Result;

                return timeByStr(startTimeStr);
            }
        }

        public IReactiveCommand AddCommand { get; set; }

        public IReactiveCommand CancelCommand { get; set; }

        public bool WeekVisible { get; set; }
        public bool IsEdit { get; set; }

        public ScheduleAddViewModel()
        {
            // The selection at the end of this constructor overwrites this value right away.
            WeekVisible = false;
            IsEdit = false;

            AddCommand = ReactiveCommand.Create(Add);
            CancelCommand = ReactiveCommand.Create(Cancel);

            DayTypes = new ObservableCollection<KeyValueListItemModel>();
            DayTypes.Add(new KeyValueListItemModel
            {
                Id = 0,
                Value = App.StringResourcesService["dailyN"]
            });
            DayTypes.Add(new KeyValueListItemModel
            {
                Id = 1,
                Value = App.StringResourcesService["onWeekdays"]
            });
            DayTypes.Add(new KeyValueListItemModel
            {
                Id = 2,
                Value = App.StringResourcesService["onWeekends"]
            });
            DayTypes.Add(new KeyValueListItemModel
            {
                Id = 3,
                Value = App.StringResourcesService["byDaysOfWeek"]
            });
            DayTypes.Add(new KeyValueListItemModel
            {
                Id = 4,
                Value = App.StringResourcesService["byHolidays"]
            });
            DayTypes.Add(new KeyValueListItemModel
            {
                Id = 5,
                Value = App.StringResourcesService["byPreHolidays"]
            });

            // Selects Id 0, which through the setter leaves WeekVisible false.
            SelectedDayType = DayTypes.FirstOrDefault();
        }

        /// <summary>
        /// Editing constructor: marks the dialog as an edit and keeps the entry so the view can be
        /// filled from it later.
        /// </summary>
        public ScheduleAddViewModel(ScheduleEntryModel.ScheduleEntry schedule)
        {
            IsEdit = true;
            Schedule = schedule;

            AddCommand = ReactiveCommand.Create(Add);
            CancelCommand = ReactiveCommand.Create(Cancel);

            DayTypes = new ObservableCollection<KeyValueListItemModel>();
            DayTypes.Add(new KeyValueListItemModel
            {
                Id = 0,
                Value = App.StringResourcesService["dailyN"]
            });
            DayTypes.Add(new KeyValueListItemModel
            {
                Id = 1,
                Value = App.StringResourcesService["onWeekdays"]
            });
            DayTypes.Add(new KeyValueListItemModel
            {
                Id = 2,
                Value = App.StringResourcesService["onWeekends"]
            });
            DayTypes.Add(new KeyValueListItemModel
            {
                Id = 3,
                Value = App.StringResourcesService["byDaysOfWeek"]
            });
            DayTypes.Add(new KeyValueListItemModel
            {
                Id = 4,
                Value = App.StringResourcesService["byHolidays"]
            });
            DayTypes.Add(new KeyValueListItemModel
            {
                Id = 5,
                Value = App.StringResourcesService["byPreHolidays"]
            });

            // Matches the stored DayType to a list item; the setter then shows the weekdays when
            // that item has Id 3.
            SelectedDayType = DayTypes.FirstOrDefault(d => d.Id == schedule.DayType);
            // The view is not attached while the constructor runs, so filling the pickers and
            // checkboxes waits until UserControl is assigned.
            UserControlChanged += (s, e) => showSchedule();
        }

        private void showSchedule()
        {
            var ucView = UserControl as ScheduleAddView;
            if (ucView == null)
                return;
            (ucView.FindControl<TimePicker>("StartPick").DataContext as TimePickerViewModel).TimeText = Schedule.TimeStart.DateTime.ToString("HH:mm");
            (ucView.FindControl<TimePicker>("EndPick").DataContext as TimePickerViewModel).TimeText = Schedule.TimeEnd.DateTime.ToString("HH:mm");
            // WeekDays is read as a bit mask with one bit per checkbox, from 1 for CheckboxPn to
            // 64 for CheckboxVs. For example, 18 checks CheckboxVt (2) and CheckboxPt (16).
            var week = (int)Schedule.WeekDays;
            ucView.FindControl<CheckBox>("CheckboxPn").IsChecked = (week & 1) != 0;
            ucView.FindControl<CheckBox>("CheckboxVt").IsChecked = (week & 2) != 0;
            ucView.FindControl<CheckBox>("CheckboxSr").IsChecked = (week & 4) != 0;
            ucView.FindControl<CheckBox>("CheckboxCht").IsChecked = (week & 8) != 0;
            ucView.FindControl<CheckBox>("CheckboxPt").IsChecked = (week & 16) != 0;
            ucView.FindControl<CheckBox>("CheckboxSb").IsChecked = (week & 32) != 0;
            ucView.FindControl<CheckBox>("CheckboxVs").IsChecked = (week & 64) != 0;
        }

        /// <summary>
        /// Reverses the mask reading in showSchedule: each checked box adds its bit, so checking
        /// only CheckboxPn and CheckboxSr gives 1 + 4 = 5. A box counts only when IsChecked is
        /// true, so unchecked and indeterminate boxes add nothing.
        /// </summary>
        private ScheduleEntryModel.WeekDays calculateWeekDays()
        {
            var week = 0;
            var ucView = UserControl as ScheduleAddView;
            var sunday = ucView.FindControl<CheckBox>("CheckboxPn");
            var monday = ucView.FindControl<CheckBox>("CheckboxVt");
            var tuesday = ucView.FindControl<CheckBox>("CheckboxSr");
            var wednesday = ucView.FindControl<CheckBox>("CheckboxCht");
            var thursday = ucView.FindControl<CheckBox>("CheckboxPt");
            var friday = ucView.FindControl<CheckBox>("CheckboxSb");
            var saturday = ucView.FindControl<CheckBox>("CheckboxVs");

            if (sunday.IsChecked == true) week += 1;
            if (monday.IsChecked == true) week += 2;
            if (tuesday.IsChecked == true) week += 4;
            if (wednesday.IsChecked == true) week += 8;
            if (thursday.IsChecked == true) week += 16;
            if (friday.IsChecked == true) week += 32;
            if (saturday.IsChecked == true) week += 64;

            return (ScheduleEntryModel.WeekDays)week;
        }
        
        /// <summary>
        /// Handles AddCommand. Start and end times are read from the pickers at the moment of the
        /// call. DayType is always copied, but the weekday mask is filled only for Id 3, so other
        /// day types keep the WeekDays and Day that the ScheduleEntry constructor set.
        /// </summary>
        public void Add()
        {
            var ucView = UserControl as ScheduleAddView;

            var result = new ScheduleEntryModel.ScheduleEntry(StartTime, EndTime);
            result.DayType = SelectedDayType.Id;

            //по дням недели
            if (SelectedDayType.Id == 3)
            {
                var week = calculateWeekDays();

                result.WeekDays = week;
                // Day receives the same mask as a plain int, for example 5 in the
                // calculateWeekDays example.
                result.Day = (int) week;
            }

            // Result is assigned before Close; Cancel closes without assigning it.
            ucView.Result = result;
            ucView.Close();
        }
        
        public void Cancel()
        {
            var ucView = UserControl as ScheduleAddView;
            ucView.Close();
        }
    }
}
