/*
 * Reads and writes one UTF-8 text file and raises an event after each successful load or save.
 * Errors are logged and reported as an empty string or false instead of being thrown.
 */
using System;
using System.IO;
using System.Text;
using ArmCross.Services;

namespace ArmCross.Services.ConfigurationService.ISavers;

public class TextFileSaver:IFileSaver
{
    public TextFileSaver(string fileName)
    {
        FilePath = fileName;
    }
    ~TextFileSaver()
    {
 
    }
    public string FilePath { get; private set; }
    public event EventHandler<string> SavedFile;
    public event EventHandler<string> LoadedFile;

    public string GetData()
    {
        string data = "";
        try
        {
            FileInfo file = new FileInfo(FilePath);
            if (!file.Exists)
            {
                // A missing file gives an empty string and raises no LoadedFile event.
                return "";
            }
            using (StreamReader tr = new StreamReader(FilePath, Encoding.UTF8))
            {
                data = tr.ReadToEnd();
            }

            LoadedFile?.Invoke(this, FilePath);
        }
        catch (Exception ex)
        {
            App.LogService.Print("Error on GetData: "+ex.Message, "SimplyFileSaver", true);
        }
        return data;
    }

    public bool SaveData(string data)
    {
        try
        {
            // File.Delete does not throw for a missing file; deleting first makes the append-mode
            // writer below start from an empty file.
            File.Delete(FilePath);

            using (StreamWriter tw = new StreamWriter(FilePath, true, Encoding.UTF8))
            {
                tw.Write(data);
            }

            // True is returned only after the SavedFile handlers have run; an exception from a
            // handler returns false even though the file was written.
            SavedFile?.Invoke(this, FilePath);
            return true;
        }
        catch (Exception ex)
        {
            App.LogService.Print("Error on SaveData: " + ex?.Message, "SimplyFileSaver", true);
            return false;
        }
    }
}
