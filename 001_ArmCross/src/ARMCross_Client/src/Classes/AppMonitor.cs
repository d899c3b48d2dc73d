/*
 * Holds process-wide state in static members: request counters, cache and connection flags, and
 * nullable entity fields for organization, domain, zone, section, device and user, plus a start
 * and end date. None of it is instance state, so every part of the client that touches this class
 * reads and writes the same values. The one method loads the settings list for the device in
 * ChosenDevice and hands it to MessageHandlers.
 */
using Avalonia.Input;
using Mapsui;
using GalbebexEnterprise.Constants;
using System;
using System.Collections.Generic;
using Utils.Extensions;
using Utils.JsonParser;
using Utils.JsonParser.AttributesLogic.Structures.Entity;
using Utils.JsonParser.AttributesLogic.Structures.Settings;

namespace ARMCross_Client
{
    public class AppMonitor
    {
        public static int RequestsCounter = 0;

        public static int SuccessfulRequestsCounter = 0;

        public static int TotalLinesOfRequests = 0;

        public static int CancelTryingingLogin = 25;

        public static int SecondsDurationSuccessFulRequests = 0;

        public static bool IsCacheConnected { get; set; } = false;

        public static bool IsCacheInit { get; set; } = false;

        public static bool IsAppClosing = false;

        public static bool TryAgainConnectSessionInAppMonitorFirst = true;

        public static List<object?>? CurrentParams;

        public static bool LaunchedConnectionWindow = false;

        public static OrganizationEntity? ChosenOrganization { get; set; } = null;

        /// <summary>
        /// Each DateTime.Now is evaluated separately during static initialization, so the start and
        /// end values can differ by a few ticks.
        /// </summary>
        public static DateTime ChosenEndFilter { get; set; } = DateTime.Now;

        public static DateTime ChosenStartFilter { get; set; } = DateTime.Now;

        public static DomainEntity? ChosenDomain { get; set; } = null;

        public static ZoneEntity? ChosenZone { get; set; } = null;

        public static ZoneEntity? KeyZone { get; set; } = null;

        public static SectionEntity? ChosenSection { get; set; } = null;

        public static DeviceEntity? ChosenDevice { get; set; } = null;

        public static UserEntity? ChosenUser { get; set; } = null;

        public static bool CorrectKeysPressed { get; set; } = true;

        public static SettingsParser allSettingParser = new SettingsParser();

        public static bool lostConnection = false;

        /// <summary>
        /// Returns without changes when there is no device or no serial number. It replaces
        /// MessageHandlers.SettingsFormParser only when the lookup returns a list, so a null result
        /// keeps the previous settings.
        /// </summary>
        public static void ReloadSetting()
        {
            if (ChosenDevice == null || ChosenDevice.SerialNumber == null) return;

            List<SettingsStructure>? settings = SettingsParser.GetSettingsParser(ChosenDevice!.SerialNumber!);

            if (settings != null)
            {
                MessageHandlers.SettingsFormParser = settings;
            }
        }
    }
}
