/*
 * Loads the zone-types JSON for the configured shell language into ZoneTypes and reloads it when a
 * saved configuration changes that language. The constructor calls Start, so the file is read and
 * the SavedConfiguration handler is subscribed as soon as the service is created. Stop drops the
 * data and unsubscribes.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Newtonsoft.Json;
using System;
using System.IO;
using Avalonia.Logging;

namespace ArmCross.Services.ZoneTypesService
{
    using Models;

    public class ZoneTypesService : IService
    {
        public bool HasReady { get; set; } = false;

        /// <summary>
        /// Language code of the last load. Each save compares against it, so saves that leave the
        /// language unchanged do not reread the file.
        /// </summary>
        private string lang;
        public ZoneTypesModel ZoneTypes { get; private set; }


        public void Start()
        {
            lang = App.ConfigurationService.Shell_LanguageCode;
            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
            LoadResources();
        }

        private void ConfigurationService_SavedConfiguration(object? sender, string e)
        {
            if (lang != App.ConfigurationService.Shell_LanguageCode)
            {
                lang = App.ConfigurationService.Shell_LanguageCode;
                LoadResources();
            }
        }

        private void LoadResources()
        {
            // Looks for Assets/ZoneTypes/<code>.json and falls back to en.json. If neither file
            // exists, ZoneTypes keeps its previous value, which is null on the first load.
            string path = "Assets/ZoneTypes/" + App.ConfigurationService.Shell_LanguageCode + ".json";
            if (File.Exists(path) == false)
            {
                App.LogService.Print("File " + path + " does not exists");
                path = "Assets/ZoneTypes/en.json";
            }
            if (File.Exists(path))
            {
                var jsonRaw = File.ReadAllText(path);
                ZoneTypes = JsonConvert.DeserializeObject<ZoneTypesModel>(jsonRaw);

                // A document that deserializes to null is logged and thrown as an exception. The
                // exception reaches the constructor through Start, or reaches whoever raised the
                // save event.
                if (ZoneTypes == null)
                {
                    App.LogService.Print("ZoneTypes not initialised");
                    throw new Exception("ZoneTypes not initialised");
                }
            }
        }

        public void Stop()
        {
            ZoneTypes = null;
            App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
            HasReady = false;
        }


        public ZoneTypesService()
        {
            Start();
        }
    }
}
