/*
 * Plays a live camera stream with LibVLC, either from a given RTSP address or from an Ivideon
 * camera whose HLS address is looked up with an access token. The constructor builds the player,
 * then takes the RTSP path when cameraLink is given, or otherwise subscribes to
 * App.ResponseService and requests a token. The three quality flags act as a radio group: setting
 * one true clears the others, hides the stream and calls LoadStream. LoadStream either plays RTSP
 * directly or asks the Ivideon live_stream endpoint for a redirect and plays its Location. Player
 * events drive Status and IsStreamVisible.
 */
using ArmCross.Models;
using ArmCross.Models.AccessTokenModel;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Utils.IvideonUtils;
using LibVLCSharp.Shared;
using ReactiveUI;
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace ArmCross.ViewModels.VideoMonitoring
{
    public class StreamPlayerViewModel : ViewModelBase, IDisposable
    {
        #region Private Fields	
        private bool lowQuality;
        private bool mediumQuality;
        private bool highQuality;
        private byte volume;
        private string status;
		private AccessTokenModel accessToken;
		private bool isStreamVisible;
        /// <summary>
        /// This is sent as the q parameter of the live_stream request: 0 for LowQuality, 1 for
        /// MediumQuality, 2 for HighQuality.
        /// </summary>
        private byte selectedQualityIndex;
        #endregion Private Fields
        public MediaPlayer MediaPlayer { get; }
        public string WindowTitle { get; set; }
        public string Url { get; set; }
        public bool LowQuality
        {
            get => lowQuality;
            set
            {
                this.RaiseAndSetIfChanged(ref lowQuality, value);
                // Before a token or an RTSP address exists, the flag is only stored: Init sets
                // LowQuality while AccessToken is null and RTSP is empty, so nothing loads until
                // the token reply calls LoadStream.
                if(AccessToken != null || !string.IsNullOrWhiteSpace(RTSP))
                {
                    if (value == true)
                    {
                        selectedQualityIndex = 0;
                        // The other flags are cleared through their setters with false, which
                        // raise change notifications but never reload, so one selection loads the
                        // stream once.
                        MediumQuality = false;
                        HighQuality = false;
                        IsStreamVisible = false;
                        LoadStream();
                    }
                }
            }
        }
        public bool MediumQuality 
        {
            get => mediumQuality;
            set
            {
                this.RaiseAndSetIfChanged(ref mediumQuality, value);
                if (AccessToken != null || !string.IsNullOrWhiteSpace(RTSP))
                {
                    if (value == true)
                    {
                        selectedQualityIndex = 1;
                        LowQuality = false;
                        HighQuality = false;
                        IsStreamVisible = false;
                        LoadStream();
                    }
                }
            }
        }
        public bool HighQuality 
        {
            get => highQuality;
            set
            {
                this.RaiseAndSetIfChanged(ref highQuality, value);
                if (AccessToken != null || !string.IsNullOrWhiteSpace(RTSP))
                {
                    if (value == true)
                    {
                        selectedQualityIndex = 2;
                        LowQuality = false;
                        MediumQuality = false;
                        IsStreamVisible = false;
                        LoadStream();
                    }
                }
            }
        }
        /// <summary>
        /// MediaPlayer.Volume is written before the backing field, so MediaPlayer must already
        /// exist at the first assignment, as it does in the constructor.
        /// </summary>
        public byte Volume { get => volume; set { MediaPlayer.Volume = value; this.RaiseAndSetIfChanged(ref volume, value); } }
        public string Status { get => status; set => this.RaiseAndSetIfChanged(ref status, value); }
        public AccessTokenModel AccessToken { get => accessToken; set => this.RaiseAndSetIfChanged(ref accessToken, value); }
        public bool IsStreamVisible { get => isStreamVisible; set => this.RaiseAndSetIfChanged(ref isStreamVisible, value); }
        private readonly LibVLC libVlc;
        public string CameraId 
        {
            get;
            set;
        }
        public string RTSP 
        {
            get;
            set;
        }
        private uint domainId;
        public StreamPlayerViewModel(string cameraId, uint domainId, string cameraLink = null)
        {
            Core.Initialize();
            libVlc = new LibVLC();
            // Hardware decoding is enabled on the player before any media is attached.
            MediaPlayer = new MediaPlayer(libVlc)
            {
                EnableHardwareDecoding = true,
            };
            Volume = 90;

            MediaPlayer.Playing += MediaPlayer_Playing;
            MediaPlayer.Opening += MediaPlayer_Opening;
            // A playback error only sets Status to noVideo through a queued shell action;
            // IsStreamVisible keeps its value.
            MediaPlayer.EncounteredError += (s, e) => App.ShellService.AddAction(new Action(() => Status = App.StringResourcesService["noVideo"]));

            // Логироваие ошибок LibVLC
            // (не на ARM64: там LibVLCSharp падает, разбирая va_list сообщения)
            if (RuntimeInformation.ProcessArchitecture != Architecture.Arm64)
                libVlc.Log += (s, e) => App.LogService.Print("LibVLC -> " + e.FormattedLog);

            this.domainId = domainId;
            CameraId = cameraId;
            // A non-null cameraLink selects the RTSP path, which neither subscribes to responses
            // nor requests a token; otherwise the Ivideon path is used.
            if (cameraLink != null)
            {
                RTSP = cameraLink;
                InitRTSP();
            }
            else
                Init();

        }

        private void MediaPlayer_Opening(object sender, EventArgs e)
        {
            Status = App.StringResourcesService["loadStream"];
        }

        private void MediaPlayer_Playing(object sender, EventArgs e)
        {
            Status = App.StringResourcesService["playback"];
            // The stream becomes visible only here, and every quality change hides it until
            // playback starts again.
            IsStreamVisible = true;
        }

        #region InitFromIvideon
        private uint getTokenRequestId;
        

        private void Init()
        {
            // Only the Ivideon path listens for responses, because only it needs an access token.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

            WindowTitle = App.StringResourcesService["stream"];
            IsStreamVisible = false;

            // Запрашиваем токен для доступа
            getTokenRequestId = App.RequestService.GetAccessToken(domainId);
            Status = App.StringResourcesService["accessRequested"];
            // LowQuality is the default choice; with no token yet this assignment loads nothing.
            LowQuality = true;
            Url = "";
        }
		#endregion InitFromIvideon

		#region InitFromRTSP
		private void InitRTSP()
        {
			WindowTitle = App.StringResourcesService["stream"];
			IsStreamVisible = false;
			// RTSP is already set at this point, so this assignment passes the setter check and
			// loads the RTSP stream at once.
			LowQuality = true;
		}
		#endregion InitFromRTSP

		private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
			try
			{
				// Ответ получен
				switch (response.Query)
				{
					// Токен
					case "IV_GET_TOKEN":
						// A positive Result with a non-empty token triggers LoadStream; each -11
						// result sends a new token request and replaces the stored id.
						if (response.Id == getTokenRequestId)
						{
							// Запрос выполнен 
							if (response.Result > 0)
							{
								AccessToken = AccessTokenModel.ParseModel(packet);
								if (AccessToken != null && !string.IsNullOrWhiteSpace(AccessToken.AccessToken))
								{
									Status = App.StringResourcesService["accessGranted"];
									LoadStream();
								}
							}
							// Ошибка
							else
							{
								Status = App.StringResourcesService["accessRequestError"];
								if (response.Result == -11)
								{
									getTokenRequestId = App.RequestService.GetAccessToken(domainId);
									Status = App.StringResourcesService["accessRequested"];
								}
								App.ShellService.AddAction(new Action(() => MB.Show(App.StringResourcesService["errorWhileGettingToken"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null)));
							}
						}
						break;
				}
			}
			catch (Exception ex)
			{
				App.LogService.Print(ex);
			}
		}

		private void LoadStream()
        {
            // An RTSP address takes precedence and is played as given, so selectedQualityIndex has
            // no effect on it.
            if(!string.IsNullOrWhiteSpace(RTSP))
            {
                try
                {
					if (!string.IsNullOrWhiteSpace(RTSP))
					{
						// Media creation and playback run in a queued shell action; connected is
						// shown as soon as the media object exists, before playback begins.
						App.ShellService.AddAction(new Action(() =>
						{
							Status = App.StringResourcesService["connecting"];
							MediaPlayer.Media = new Media(libVlc,
											new Uri(RTSP));
							Status = App.StringResourcesService["connected"];
							PlayStream();
						}));
					}
					else
					{
						App.ShellService.AddAction(new Action(() =>
						{
							Status = App.StringResourcesService["getStreamLinkFaild"];
						}));
					}
				}
				catch (Exception ex)
                {
                    App.LogService.Print(ex);
                }
			}

            // Вытягиваем ссылку для стрима
            if (!string.IsNullOrWhiteSpace(CameraId) && string.IsNullOrWhiteSpace(RTSP))
            {
                IvideonRestRequest req = new IvideonRestRequest();
                req.BaseUrl = App.ConfigurationService.ThirdPartyServices_IvideonApiServer;
                req.AddTailUrlNode("cameras");
                req.AddTailUrlNode(CameraId);
                req.AddTailUrlNode("live_stream");
                req.AddGetField("access_token", AccessToken.AccessToken);
                req.AddGetField("video_codecs", "h264");
                req.AddGetField("q", selectedQualityIndex);
                req.AddGetField("format", "hls");
                // Redirects are not followed, so the stream address can be read from the Location
                // header of this response.
                req.FollowRedirects = false;

                string response = "";

                try
                {
                    var resp = req.SendRequest(out response, HttpMethod.Get);
                    // A missing Location header leaves Url null, which reports getStreamLinkFaild.
                    Url = resp.Headers.FirstOrDefault(t => t.Key == "Location").Value?.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(Url))
                    {
                        App.ShellService.AddAction(new Action(() =>
                        {
                            Status = App.StringResourcesService["connecting"];
                            MediaPlayer.Media = new Media(libVlc,
                                            new Uri(Url));
                            Status = App.StringResourcesService["connected"];
                            PlayStream();
                        }));
                    }
                    else
                    {
                        App.ShellService.AddAction(new Action(() =>
                        {
                            Status = App.StringResourcesService["getStreamLinkFaild"];
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Request or header failures are logged and reported with the same
                    // getStreamLinkFaild status.
                    App.LogService.Print(ex);
                    App.ShellService.AddAction(new Action(() => Status = App.StringResourcesService["getStreamLinkFaild"]));
                }
            }
        }

        public void PlayStream()
        {
            MediaPlayer.Play();
        }
        public void Dispose()
        {
            // The player is stopped and its media released before the player itself, and the
            // player before the LibVLC instance it was created from.
            MediaPlayer.Stop();
            MediaPlayer.Media?.Dispose();
            MediaPlayer.Dispose();
            libVlc.Dispose();
        }

    }
}
