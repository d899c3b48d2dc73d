/*
 * Reads name/value pairs from the server options once, when the service is built, and turns the
 * known ones into typed properties: the file-uploader settings, the server language, the client
 * version the server advertises, whether that version is newer than the running one, and the
 * download link for this platform. No option is read again after construction.
 */
using ArmCross.Models;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace ArmCross.Services.ServerOptionsService
{
    public class ServerOptionsService
    {
        public ServerOptionsService(ServerOptionsModel _options)
        {
            Options = _options;
            LoadKnownOptions();
        }

        public string Enabled_Version { get; private set; } = "";
        public string Enabled_Linux { get; private set; } = "";
        public string Enabled_W86 { get; private set; } = "";
        public string Enabled_W64 { get; private set; } = "";
        public string Shown_Version { get; private set; } = "";

        public ServerOptionsModel Options { get; }

        private void LoadKnownOptions()
        {
            // The "lang" option is only read inside this branch, so it is ignored when no
            // "file_uploader" entry exists.
            if (Options.ServerInfo.Any(it => it.Name == "file_uploader"))
            {
                var option = Options.ServerInfo.First(it => it.Name == "file_uploader");
                FileUploader = JsonConvert.DeserializeObject<ServerOptions_FileUploader>(option.Value);
                var val = Options.ServerInfo.FirstOrDefault(si => si.Name.CompareTo("lang") == 0);
                // int.TryParse writes 0 to serverLang when the value is not a number, so a
                // non-numeric "lang" replaces the initial value with 0.
                if (val != null) int.TryParse(val.Value, out serverLang);
            }

            if (Options.ServerInfo.Any(it => it.Name == "arm_version"))
            {
                var VersionOption = Options.ServerInfo.FirstOrDefault(it => it.Name == "arm_version");
                Enabled_Version = VersionOption?.Value ?? "";

                var version = App.AppInfoService.Version;

                // The arm_version value must parse as a System.Version, such as "1.3". Otherwise
                // the constructor throws and the service is not built.
                var newVersion = new Version(VersionOption?.Value ?? "");

                // Compares the versions part by part. For example, a running 1.2.0 against a
                // server 1.3 gives 2 < 3 in the minor part, so IsUpdate becomes true.
                if (version < newVersion) IsUpdate = true;
                else IsUpdate = false;

                var Linux = Options.ServerInfo.FirstOrDefault(it => it.Name == "arm_link_linux");
                Enabled_Linux = Linux?.Value ?? "";

                var W86 = Options.ServerInfo.FirstOrDefault(it => it.Name == "arm_link_w86");
                Enabled_W86 = W86?.Value ?? "";


                var W64 = Options.ServerInfo.FirstOrDefault(it => it.Name == "arm_link_w64");
                Enabled_W64 = W64?.Value ?? "";

                SetShown();
            }
        }
        /// <summary>
        /// Chooses the link for this OS. Windows picks by the bitness of the operating system, not
        /// of the process. On any platform other than Linux or Windows, Shown_Version stays "".
        /// </summary>
        private void SetShown()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) Shown_Version = Enabled_Linux;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitOperatingSystem)  Shown_Version = Enabled_W64;
                else Shown_Version = Enabled_W86;
            }
        }

        public ServerOptions_FileUploader FileUploader { get; private set; }

        private int serverLang = 0x88;
        public int ServerLang { get => serverLang; }
        public bool IsUpdate { get; private set; } = false;
    }
}
