/*
 * Lets the user pick a video camera and bind it to a zone of a device section. Construction
 * subscribes to App.ResponseService and requests an access token for the domain. When the matching
 * IV_GET_TOKEN reply arrives, the token is parsed and the camera list is fetched over REST and
 * copied into Cameras. BindCamera sends a relation request for SelectedCamera, and the matching
 * IV_BIND_CAM reply records the camera on Zone, informs the user and closes the window. Replies
 * are matched by stored request ids, and Close or Dispose detaches the handler.
 */
using ArmCross.Models;
using ArmCross.Models.AccessTokenModel;
using ArmCross.Models.CameraModel;
using ArmCross.Models.IvideonResponseModel;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Utils.IvideonUtils;
using ArmCross.Views.VideoMonitoring;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;

namespace ArmCross.ViewModels.VideoMonitoring
{
    public class CamerasViewModel : ViewModelBase, IDisposable
	{
		#region Private Fields
		private CameraModel selectedCamera;
		private ObservableCollection<CameraModel> cameras;
		private string status;
		private string windowTitle;
		private AccessTokenModel accessToken;
		private bool wait;
        #endregion Private Fields

        /// <summary>
        /// The constructor does not set Zone, yet BindCamera and the IV_BIND_CAM reply read
        /// Zone.Name and write Zone.CameraId, so it must be assigned before a camera is bound.
        /// </summary>
        private ZoneModel zone;
		private uint deviceId;
		private uint sectionId;
		private uint zoneId;
		private uint domainId;
		#region Public Properties
		public CameraModel SelectedCamera { get => selectedCamera; set => this.RaiseAndSetIfChanged(ref selectedCamera, value); }
		public ObservableCollection<CameraModel> Cameras { get => cameras; set => this.RaiseAndSetIfChanged(ref cameras, value); }
		public string Status { get => status; set => this.RaiseAndSetIfChanged(ref status, value); }
		public string WindowTitle { get => windowTitle; set => this.RaiseAndSetIfChanged(ref windowTitle, value); }
        public AccessTokenModel AccessToken { get => accessToken; set => this.RaiseAndSetIfChanged(ref accessToken, value); }
        public bool Wait { get => wait; set => this.RaiseAndSetIfChanged(ref wait, value); }
        public ZoneModel Zone { get => zone; set => this.RaiseAndSetIfChanged(ref zone, value); }
        #endregion Public Properties

        /// <summary>
        /// These hold the ids returned by App.RequestService for the last token and bind requests;
        /// the response handler compares each reply id with them so replies to other requests are
        /// skipped.
        /// </summary>
        private uint getTokenRequestId;
		private uint setRelationRequestId;
		public CamerasViewModel(uint deviceId, uint sectionId, uint zoneId, uint domainId)
		{
			this.deviceId = deviceId;
			this.sectionId = sectionId;
			this.zoneId = zoneId;
			this.domainId = domainId;

			Init();
		}

		private void Init()
		{
			// The handler is attached before the token request is sent, so even a quick reply
			// finds it subscribed.
			App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

			Cameras = new ObservableCollection<CameraModel>();

			getTokenRequestId = App.RequestService.GetAccessToken(domainId);
			Status = App.StringResourcesService["accessRequested"];
		}

		private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
		{
			try
			{
				switch (response.Query)
				{
					case "IV_GET_TOKEN":
						if (response.Id == getTokenRequestId)
						{
							// A token reply counts as success only when Result is positive; an
							// unparsable or blank token fetches nothing and leaves Status at
							// accessRequested.
							if (response.Result > 0)
							{
								AccessToken = AccessTokenModel.ParseModel(packet);
								if (AccessToken != null && !string.IsNullOrWhiteSpace(AccessToken.AccessToken))
								{
									Status = App.StringResourcesService["accessGranted"];
									GetCameras();
								}
							}
							else
							{
								Status = App.StringResourcesService["accessRequestError"];
								// Each -11 reply sends a new token request and replaces the stored
								// id, so the next matching reply is handled; the error box is
								// still queued for this failure.
								if (response.Result == -11)
								{
									getTokenRequestId = App.RequestService.GetAccessToken(domainId);
									Status = App.StringResourcesService["accessRequested"];
								}
								App.ShellService.AddAction(new Action(() => MB.Show(App.StringResourcesService["errorWhileGettingToken"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null)));
							}
						}
						break;
					case "IV_BIND_CAM":
						if (response.Id == setRelationRequestId)
						{
							// Bind replies succeed on zero or above, unlike token replies, which
							// need a positive result.
							if (response.Result >= 0)
							{
								// The zone update, message box and Close run as one queued shell
								// action; Close runs only after the awaited message box returns.
								App.ShellService.AddAction(new Action(async () =>
								{
									Zone.CameraId = SelectedCamera.Id;

									Status = App.StringResourcesService["assigned"];
									await MB.Show(
										string.Format(App.StringResourcesService["cameraAssigned"],
										SelectedCamera.Name, Zone.Name),
										App.StringResourcesService["assigned"],
										MessageBoxButton.OK, MessageBoxImage.Information);

									Close();
								}));
							}
							else
							{
								App.ShellService.AddAction(new Action(() => MB.Show(App.StringResourcesService["errorWhileCameraAssigning"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error)));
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

		/// <summary>
		/// This re-fetches with the token already held; before a token arrives it only sets the
		/// ividAccessNotReceived status.
		/// </summary>
		public void UpdateList()
		{
			GetCameras();
		}

		public void BindCamera()
		{
			// Without a selection no request is sent, and Status is cleared after the message box
			// call.
			if (SelectedCamera != null)
			{
				setRelationRequestId = App.RequestService.SetRelation(deviceId,
					sectionId, zoneId, SelectedCamera.Id, SelectedCamera.Name);

				Status = string.Format(App.StringResourcesService["assignRequested"],
					SelectedCamera.Name, Zone.Name);
			}
			else
			{
				MB.Show(App.StringResourcesService["cameraNotSelected"], App.StringResourcesService["error"],
						MessageBoxButton.OK, MessageBoxImage.Error);
				Status = "";
			}
		}

		private void GetCameras()
		{
			// Wait stays true until the list has been copied or the response holds no item list.
			Status = App.StringResourcesService["cameraListReceiving"];
			Wait = true;

			if (AccessToken != null && !string.IsNullOrWhiteSpace(AccessToken.AccessToken))
			{
				IvideonRestRequest req = new IvideonRestRequest();
				req.BaseUrl = App.ConfigurationService.ThirdPartyServices_IvideonApiServer;
				req.AddTailUrlNode("cameras");
				req.AddGetField("op", "FIND");
				req.AddGetField("access_token", AccessToken.AccessToken);

				string response;
				// SendRequest returns the body through the out parameter before deserialization
				// starts.
				req.SendRequest(out response);

				IvideonResponseModel<IvideonResponseDataModel<CameraModel>> result = JsonConvert.DeserializeObject<
						IvideonResponseModel<IvideonResponseDataModel<CameraModel>>>(response);

				// A null response, Data or Items only clears Wait, leaving Status at
				// cameraListReceiving.
				if (result?.Data?.Items != null)
				{
					var cameraList = result.Data.Items;

					// The existing collection is cleared and refilled inside a queued shell
					// action, so bindings keep the same instance; an empty Items list ends with
					// the cameraListEmpty status.
					App.ShellService.AddAction(new Action(() =>
					{
						Cameras.Clear();
						foreach (var camera in cameraList)
						{
							Cameras.Add(camera);
						}

                        if(Cameras.Count > 0)
						    Status = App.StringResourcesService["cameraListReceived"];
						else
							Status = App.StringResourcesService["cameraListEmpty"];
						Wait = false;
					}));
				}
				else
				{
					Wait = false;
				}
			}
			else
			{
				Status = App.StringResourcesService["ividAccessNotReceived"];
				Wait = false;
			}
		}

		public void Close()
		{
			// The response handler is detached before the window closes, so later replies no
			// longer reach this instance.
			Dispose();

			// The cast assumes the attached view is a CamerasWindow; with no view attached only
			// the handler is detached.
			if(UserControl != null)
                (UserControl as CamerasWindow).Close();
		}

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
