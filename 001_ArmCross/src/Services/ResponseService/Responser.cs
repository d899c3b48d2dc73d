using System;
using ArmCross.Models;

namespace ArmCross.Services.ResponseService.Responsers
{
    /// <summary>
    /// Base of the classes whose [Response("CMD")] methods ResponseService runs for a packet of that query
    /// </summary>
    public abstract class Responser : IResponser
    {
        public string Packet { get; internal set; }

        /// <summary>
        /// Header of the packet: query, id, result
        /// </summary>
        public DozorEmptyResponseModel EmptyResponse { get; internal set; }

        /// <summary>
        /// Runs an update of collections the UI shows: at once while the preloader runs (nothing shows them yet
        /// and the preloader reads them after the response), on the UI thread after it
        /// </summary>
        protected static void OnUI(Action action)
        {
            if (App.DataService.preloading) action();
            else App.ShellService.AddAction(action);
        }
    }

    /// <summary>
    /// Marks a Responser method that handles the packets of the given query
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ResponseAttribute : Attribute
    {
        public string Command { get; }

        public ResponseAttribute(string command)
        {
            Command = command;
        }
    }
}
