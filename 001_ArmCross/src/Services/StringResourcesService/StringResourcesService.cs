/*
 * Keeps the interface strings for the current language in a dictionary loaded from JSON at
 * construction and reloaded only when a saved configuration brings a different language code.
 * App.ConfigurationService must already exist when this is constructed, because the constructor
 * reads its language and subscribes to its save event before the first load.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace ArmCross.Services.StringResourcesService
{
    /// <summary>
    /// Строки интерфейса на языке Shell_LanguageCode: Assets/StringResources/{код языка}.json ({"ключ": "текст"})
    /// из папки программы. Неизвестный ключ возвращается как есть. При смене языка файл перечитывается,
    /// и привязки к индексатору обновляются (PropertyChanged "Item").
    /// </summary>
    public class StringResourcesService : IService, INotifyPropertyChanged
    {
        private const string DefaultLanguage = "ru";

        private Dictionary<string, string> strings = new Dictionary<string, string>();
        private string lang;

        public bool HasReady { get; set; } = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public StringResourcesService()
        {
            lang = App.ConfigurationService.Shell_LanguageCode;
            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
            LoadResources();
        }

        /// <summary>
        /// A missing key comes back unchanged, so with no file found this["Save"] returns "Save".
        /// </summary>
        public string this[string key] => strings.TryGetValue(key, out var text) ? text : key;

        public void Stop()
        {
            HasReady = false;
        }

        private void ConfigurationService_SavedConfiguration(object sender, string e)
        {
            // A save that keeps the same language neither rereads the file nor refreshes bindings.
            if (lang != App.ConfigurationService.Shell_LanguageCode)
            {
                lang = App.ConfigurationService.Shell_LanguageCode;
                LoadResources();
            }
        }

        private void LoadResources()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Assets", "StringResources");
            string path = Path.Combine(folder, (lang ?? DefaultLanguage) + ".json");
            // With no file for the chosen code ru.json is tried, and with neither present the
            // dictionary stays empty.
            if (!File.Exists(path))
                path = Path.Combine(folder, DefaultLanguage + ".json");
            strings = File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path))
                : new Dictionary<string, string>();
            HasReady = true;
            // Raised after the dictionary is swapped, so bindings reread every key at once.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
        }
    }
}
