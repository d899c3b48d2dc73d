/*
 * Drives the window shown after a connection drop. The constructor picks the first message from
 * the drop reason and subscribes to App.NetService's reconnect status. Later Start, Fail and
 * Connected events replace that text through the notifying MessageReason property. The two command
 * handlers pass the user's choice to App.ShellService as a logout or a re-login.
 */
using ArmCross.Models;
using ArmCross.Models.DozorResponseModel;
using ArmCross.Services;
using NetService = ArmCross.Services.NetService;
using ReactiveUI;
using System;
using System.Diagnostics;

namespace ArmCross.ViewModels
{
    public class ConnectionDropWindowViewModel : ViewModelBase
    {
        public string MessageReason { get => _messageReason; set => this.RaiseAndSetIfChanged(ref _messageReason, value); }

        /// <summary>
        /// The ProcessStartInfo built here is never null, so this is true whenever the current
        /// process's main module file name can be read. Only an exception, such as one from a null
        /// MainModule, makes it false.
        /// </summary>
        public bool ReloginVisible
        {
            get
            {
                var startInfo = new ProcessStartInfo();
                try
                {
                    startInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
                }
                catch (Exception)
                {
                    return false;
                }

                return startInfo != null;
            }
        }

        /// <summary>
        /// Built per instance from the strings current at creation. Indexes 0–3 match the drop
        /// reasons and 4–6 the reconnect statuses, so the order must stay in step with both
        /// switches.
        /// </summary>
        private string[] reasons = new string[] { App.StringResourcesService["connectionDropUnknownReason"],
                                                  App.StringResourcesService["anotherUserWasLoggedInWhitThisLogin"],
                                                  App.StringResourcesService["thisUserWasChanged"],
                                                  App.StringResourcesService["networkConnectionProblem"],
                                                  App.StringResourcesService["connectionWillRestoredAutomatically"],
                                                  App.StringResourcesService["unsuccessfulAttempt"],
                                                  App.StringResourcesService["connectionRestored"],
        };

        public ConnectionDropWindowViewModel(ConnectionDropModel model) 
        {
            // A reason outside these four cases leaves MessageReason as the empty string.
            switch (model.Reason)
            {
                case ConnectionDropReasons.CommonReason:
                    MessageReason = reasons[0];
                    break;
                case ConnectionDropReasons.OtherUserConnection:
                    MessageReason = reasons[1];
                    break;
                case ConnectionDropReasons.UserUpdate:
                    MessageReason = reasons[2];
                    break;
                case ConnectionDropReasons.NetworkProblem:
                    MessageReason = reasons[3];
                    break;
            }
            App.NetService.ChangeReconnectStatus += OnReconnectChangeStatus;
        }


        /// <summary>
        /// Any other status leaves the current text unchanged.
        /// </summary>
        private void OnReconnectChangeStatus(NetService.ReconnectStatus status)
        {
            switch (status)
            {
                case NetService.ReconnectStatus.Start:
                    MessageReason = reasons[4];
                    break;
                case NetService.ReconnectStatus.Fail:
                    MessageReason = reasons[5];
                    break;
                case NetService.ReconnectStatus.Connected:
                    MessageReason = reasons[6];
                    break;
            }
        }

        private string _messageReason = "";

        public void CloseArmCommandHandler()
        {
            App.ShellService.Logout();
        }

        public void ReloginArmCommandHandler()
        {
            App.ShellService.ReLogin();
        }
    }
}
