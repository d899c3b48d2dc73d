/*
 * File storage contract: save or read string data at FilePath, with events for saved and loaded
 * files.
 */
using System;

namespace ArmCross.Services.ConfigurationService
{
    public interface IFileSaver
    {
        event EventHandler<string> SavedFile;

        event EventHandler<string> LoadedFile;

        string FilePath { get; }

        bool SaveData(string data);

        string GetData();
    }
}
