/*
 * Downloads a recorded clip from Ivideon media storage and plays it with LibVLC. The constructor
 * trims and encodes the given clip address into RecordURL, creates the player and wires its
 * events, then asks App.RequestService for an access token. When the matching IV_GET_TOKEN reply
 * carries a token, RequestRecord downloads the whole clip with a bearer header and hands it to the
 * player. Assigning the media raises MediaChanged, which starts playback. Player events become
 * property-change notifications for position, duration and progress, and Dispose releases the
 * player, LibVLC and the HTTP client.
 */
using ArmCross.Models;
using ArmCross.Models.AccessTokenModel;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using LibVLCSharp.Shared;
using ReactiveUI;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;

namespace ArmCross.ViewModels.VideoMonitoring
{
	public class RecordPlayerViewModel : ViewModelBase, IDisposable
	{
		#region Private Fields	
		private bool isPlayerVisible;
		private string message;
		private AccessTokenModel accessToken;
		#endregion Private Fields

		private readonly LibVLC libVlc;
		private uint getTokenRequestId;
		private HttpClient httpClient;
		/// <summary>
		/// In this template, {0} receives the encoded clip address and {1} the configured Ivideon
		/// client id.
		/// </summary>
		private static string linkBase = "https://openapi-alpha-eu01.ivideon.com/media_storages/ivideon/event_clip?url={0}&partner_id=ivideon&app_id={1}";
		#region Public Properties
		public MediaPlayer MediaPlayer { get; }
        public string WindowTitle { get; set; }
		public float VideoPosition => MediaPlayer.Position;
		/// <summary>
		/// Length is in milliseconds and -1 while unknown; for example 75000 becomes 00:01:15,
		/// while an unknown length shows 00:00.
		/// </summary>
		public string RecordDuration => MediaPlayer.Length == -1 ? "00:00" : TimeSpan.FromMilliseconds(MediaPlayer.Length).ToString(@"hh\:mm\:ss");
		public string RecordProgressTime => MediaPlayer.Time == -1 ? "00:00" : TimeSpan.FromMilliseconds(MediaPlayer.Time).ToString(@"hh\:mm\:ss");
		public string RecordURL { get; set; }
        public bool IsPlayerVisible { get => isPlayerVisible; set => this.RaiseAndSetIfChanged(ref isPlayerVisible, value); }
		public string Message { get => message; set => this.RaiseAndSetIfChanged(ref message, value); }
        public AccessTokenModel AccessToken { get => accessToken; set => this.RaiseAndSetIfChanged(ref accessToken, value); }
        #endregion Public Properties
        public RecordPlayerViewModel(string url, string name = null)
		{
			// Подключаем обработчик пакетов
			App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

			// Работаем с библиотекой VLC и HTTP ответами
			httpClient = new HttpClient();
			// Core.Initialize loads the native LibVLC libraries and has to run before LibVLC is
			// constructed.
			Core.Initialize();
			libVlc = new LibVLC();

			// Логироваие ошибок LibVLC
			// (не на ARM64: там LibVLCSharp падает, разбирая va_list сообщения)
			if (RuntimeInformation.ProcessArchitecture != Architecture.Arm64)
				libVlc.Log += (s, e) => App.LogService.Print("LibVLC -> " + e.FormattedLog);

			// Обрезаем ссылку до первой перекодировки и получаем ссылку
			// создаём конструкцию
			int index = url.LastIndexOf(".mp4");
			// Everything after the last .mp4 is dropped, so a/b/clip.mp4?t=1 becomes a/b/clip.mp4;
			// an address without .mp4 is kept whole.
			if (index >= 0)
				url = url.Remove(index + 4);
			// Only colons and slashes are percent-encoded, so a/b:1/clip.mp4 is inserted as
			// a%2Fb%3A1%2Fclip.mp4; other characters pass through unchanged.
			RecordURL = string.Format(linkBase,
										url.Replace(":", "%3A").Replace("/", "%2F"), App.ConfigurationService.ThirdPartyServices_IvideonClientId);

			// Задаём название окна
			WindowTitle = name ?? App.StringResourcesService["recordPlayer"];

			// Настраиваем плэйер и события
			MediaPlayer = new MediaPlayer(libVlc);
			MediaPlayer.Playing += MediaPlayer_Playing;
			MediaPlayer.LengthChanged += MediaPlayer_LengthChanged;
			MediaPlayer.TimeChanged += MediaPlayer_TimeChanged;
			MediaPlayer.Stopped += MediaPlayer_Stopped;
			// MediaChanged is what starts playback: RequestRecord only assigns Media, and this
			// handler calls Play.
			MediaPlayer.MediaChanged += MediaPlayer_MediaChanged;

			// Запрашиваем токен для доступа
			getTokenRequestId = App.RequestService.GetAccessToken(App.DataService.Roles.DomainId);
			Message = App.StringResourcesService["accessRequested"];
		}

		private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
			try
			{
				// Ответ получен
				switch (response.Query)
				{
					// Токен
					case "IV_GET_TOKEN":
						// A positive Result with a non-empty token starts the download; a -11
						// result re-requests the token for App.DataService.Roles.DomainId and
						// replaces the stored id.
						if (response.Id == getTokenRequestId)
						{
							// Запрос выполнен 
							if (response.Result > 0)
							{
								AccessToken = AccessTokenModel.ParseModel(packet);
								if (AccessToken != null && !string.IsNullOrWhiteSpace(AccessToken.AccessToken))
								{
									Message = App.StringResourcesService["accessGranted"];
									RequestRecord();
								}
							}
							// Ошибка
							else
							{
								Message = App.StringResourcesService["accessRequestError"];
								if (response.Result == -11)
								{
									getTokenRequestId = App.RequestService.GetAccessToken(App.DataService.Roles.DomainId);
									Message = App.StringResourcesService["accessRequested"];
								}
								App.ShellService.AddAction(new Action(() => MB.Show(App.StringResourcesService["errorWhileGettingToken"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null)));
							}
						}
						break;
				}
			}
			catch(Exception ex)
            {
				App.LogService.Print(ex);
            }
        }

		/// <summary>
		/// Because this is async void, failures never reach the caller; any exception from the
		/// request, status check or media setup is logged and shown as noVideo.
		/// </summary>
		private async void RequestRecord()
        {
			try
			{
				// The header is set on the client's defaults, so a later call replaces the
				// previous token.
				httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken.AccessToken);
				HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, RecordURL);
				HttpResponseMessage response = await httpClient.SendAsync(httpRequest);
				// A non-success HTTP status throws here and lands in the catch.
				response.EnsureSuccessStatusCode();
				byte[] video = await response.Content.ReadAsByteArrayAsync();

				// Читка данных видео
				MemoryStream memoryStream = new MemoryStream(video);
				// The whole clip stays buffered in memory for the media's lifetime, and assigning
				// Media raises MediaChanged, which plays it.
				MediaPlayer.Media = new Media(libVlc, new StreamMediaInput(memoryStream));

				App.LogService.Print(video.ToString());
			}
			catch (Exception ex)
			{
				Message = App.StringResourcesService["noVideo"];
				App.LogService.Print(ex);
			}
		}

		private void MediaPlayer_Playing(object sender, EventArgs e)
		{
			// A Duration of -1 means no known length and is treated as no video: the player area
			// is hidden and noVideo is shown.
			if (MediaPlayer.Media.Duration == -1)
			{
				Message = App.StringResourcesService["noVideo"];
				IsPlayerVisible = false;
			}
			else
				IsPlayerVisible = true;
		}

		private void MediaPlayer_MediaChanged(object sender, MediaPlayerMediaChangedEventArgs e)
        {
			if (e.Media != null)
			{
				MediaPlayer.Play();
			}
        }

		private void MediaPlayer_Stopped(object sender, EventArgs e)
		{
			// Оповещаем экран об изменении продолжительности и продвижения записи
			App.ShellService.AddAction(new Action(() => RaisePropertyChanged(nameof(RecordDuration))));
			App.ShellService.AddAction(new Action(() => RaisePropertyChanged(nameof(RecordProgressTime))));
		}

		private void MediaPlayer_LengthChanged(object sender, MediaPlayerLengthChangedEventArgs e)
		{
			// Оповещаем экран об изменении продолжительности и продвижения записи
			App.ShellService.AddAction(new Action(() => RaisePropertyChanged(nameof(RecordDuration))));
			App.ShellService.AddAction(new Action(() => RaisePropertyChanged(nameof(RecordProgressTime))));
		}

		private void MediaPlayer_TimeChanged(object sender, MediaPlayerTimeChangedEventArgs e)
		{
			// Оповещаем экран о продвижении записи
			App.ShellService.AddAction(new Action(() =>
			{
				RaisePropertyChanged(nameof(VideoPosition));
				RaisePropertyChanged(nameof(RecordProgressTime));
			}));
		}

		public void PlayRecord()
		{
			if (MediaPlayer.Media != null) MediaPlayer.Play();
		}

		public void PauseRecord()
		{
			if (MediaPlayer.Media != null && MediaPlayer.CanPause) MediaPlayer.Pause();
		}

		public void StopRecord()
		{
			if (MediaPlayer.Media != null) MediaPlayer.Stop();
		}

		public void MoveTo(float positionToMove)
		{
			// Иногда плэйер возвращался к началу записи, когда мы её закончили
			// дабы не возникало проблем, нужно проверить, если уже закончили, то начинаем
			// воспроизводить с точки, которую пользователь выбрал
			if (MediaPlayer.State == VLCState.Stopped)
			{
				MediaPlayer.Play();
			}
			// positionToMove is a fraction of the clip length, from 0 to 1, the same scale as
			// VideoPosition.
			MediaPlayer.Position = positionToMove;
		}

        public void Dispose()
        {
			// The handler is detached first, then the media and player are released before the
			// LibVLC instance that created them, and the HTTP client last.
			App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
			MediaPlayer.Stop();
			MediaPlayer.Media?.Dispose();
			MediaPlayer.Dispose();
			libVlc.Dispose();
			httpClient.Dispose();
        }
    }
}
