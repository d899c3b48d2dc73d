using System;
using System.Runtime.CompilerServices;
using System.Data.Common;
using Avalonia.Controls;
using DynamicData;
using SchemeManager;
using ArmCross;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Класс интервала потери сообщений и связи
    /// </summary>
    class ComunicationLossPeriod
    {
        /// <summary>
        /// Название площадки
        /// </summary>
        public string SiteName { get; set; }
        /// <summary>
        /// ID площадки
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// ID устройства
        /// </summary>
        public int DeviceId { get; set; }

        /// <summary>
        /// Индивидуальный номер устройства
        /// </summary>
        public string DeviceIndNum { get; set; }

        /// <summary>
        /// Начало интервала потери
        /// </summary>
        public DateTime? StartOfLoss { get; set; }
        /// <summary>
        /// Конец интервала потери
        /// </summary>
        public DateTime? EndOfLoss { get; set; }

        /// <summary>
        /// Длительность интервала потери
        /// </summary>
        public TimeSpan? DurationOfLoss { get; set; }

        /// <summary>
        /// Начало интервала потери строкой
        /// </summary>
        public string StartOfLossStr
        {
            get
            {
                // A null start gives a dash placeholder. Otherwise the current culture's short
                // date and long time are joined with a space.
                return StartOfLoss == null ? "——" : StartOfLoss.Value.ToShortDateString() + " " + StartOfLoss.Value.ToLongTimeString();
            }
        }

        /// <summary>
        /// Конец интервала потери строкой
        /// </summary>
        public string EndOfLossStr
        {
            get
            {
                return EndOfLoss == null ? "——" : EndOfLoss.Value.ToShortDateString() + " " + EndOfLoss.Value.ToLongTimeString();
            }
        }

        /// <summary>
        /// Длительность интервала потери строка в формате [ч] ч [м] м [с] .
        /// </summary>
        public string DurationStr
            {
                get
                {
                    string retStr = "";

                // A null duration gives the same dash placeholder as a missing start or end.
                if (DurationOfLoss != null)
                {
                    // Hours come from TotalHours truncated to int, so a span of 1 day 2 h shows 26
                    // hours. The hour part is left out entirely when under one hour, and minutes
                    // and seconds are always shown.
                    if ((int)DurationOfLoss.Value.TotalHours != 0)
                        retStr += $"{(int)DurationOfLoss.Value.TotalHours} {App.StringResourcesService["hoursShort"]}";

                    retStr += $"{DurationOfLoss.Value.Minutes} {App.StringResourcesService["minutesShort"]} {DurationOfLoss.Value.Seconds} .";
                }
                else
                    retStr = "——";

                    return retStr;
                }
            }

        /// <summary>
        /// Тип потери
        /// </summary>
        public LossType LossType { get; set; }


        /// <summary>
        /// Непрерывен ли интервал
        /// </summary>
        public bool Continuous { get; set; } = false;
    }
}
