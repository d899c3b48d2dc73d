using ArmCross.Models;
using ArmCross.Services.ResponseService.Responsers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace ArmCross.Services.ResponseService
{
    /// <summary>
    /// Routes the server packets: BeforeResponseHandled, the [Response] methods of the responsers
    /// (they update DataService and the services), then AfterResponseHandled.
    /// IPC packets that come before the preloader has finished are kept and handled after it.
    /// </summary>
    public class ResponseService : IService, IResponseService
    {
        public bool HasReady { get; set; }

        public event ResponseHandler BeforeResponseHandled;
        public event ResponseHandler AfterResponseHandled;
        public event ResponseFinishEmptyHandler OnFinishResponseEmpty;

        // query -> responser methods, found once in the assembly
        private static readonly Dictionary<string, MethodInfo[]> routes = typeof(Responser).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(Responser)) && !t.IsAbstract)
            .SelectMany(t => t.GetMethods())
            .SelectMany(m => m.GetCustomAttributes<ResponseAttribute>().Select(a => (a.Command, Method: m)))
            .GroupBy(r => r.Command)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Method).ToArray());

        private readonly object handleLock = new object();
        private readonly List<ResponseActivePacket> delayed = new List<ResponseActivePacket>();
        private bool loaded;

        public ResponseService()
        {
            HasReady = true;
        }

        public void Stop()
        {
            HasReady = false;
        }

        /// <summary>
        /// A packet from the server (NetService thread)
        /// </summary>
        public void AddPacket(string packet)
        {
            if (string.IsNullOrEmpty(packet) || packet[0] != '{') return; // not JSON ('H': the HTTP header of the handshake)

            var model = JsonConvert.DeserializeObject<VallalinEmptyResponseModel>(packet);
            var active = new ResponseActivePacket
            {
                Model = model,
                Type = model.Id == 0 ? ResponcePacketType.IPC : ResponcePacketType.Response,
                Packet = packet
            };

            lock (handleLock)
            {
                if (!loaded && active.Type == ResponcePacketType.IPC)
                {
                    delayed.Add(active);
                    return;
                }
                Handle(active);
                HandleDelayed();
            }
        }

        /// <summary>
        /// The preloader has filled the data: the IPC packets kept during it are handled now
        /// (after the packet being handled, when the preloader finishes inside its After handler)
        /// </summary>
        public void PreloaderService_Loaded(object sender, EventArgs e)
        {
            App.PreloaderService.Loaded -= PreloaderService_Loaded;
            loaded = true;
            if (Monitor.IsEntered(handleLock)) return;
            lock (handleLock) HandleDelayed();
        }

        private void HandleDelayed()
        {
            while (loaded && delayed.Count > 0)
            {
                var active = delayed[0];
                delayed.RemoveAt(0);
                Handle(active);
            }
        }

        private void Handle(ResponseActivePacket active)
        {
            var model = (VallalinEmptyResponseModel)active.Model;
            Raise(BeforeResponseHandled, model, active.Packet);

            try
            {
                App.CacheService.AddPacket(model.Query, active.Packet);
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }

            if (model.Query != null && routes.TryGetValue(model.Query, out var methods))
            {
                foreach (var method in methods)
                {
                    try
                    {
                        var responser = (Responser)Activator.CreateInstance(method.DeclaringType);
                        responser.Packet = active.Packet;
                        responser.EmptyResponse = model;
                        method.Invoke(responser, null);
                    }
                    catch (Exception ex)
                    {
                        App.LogService.Print(ex.InnerException ?? ex);
                    }
                }
            }

            Raise(AfterResponseHandled, model, active.Packet);
        }

        // every subscriber gets the packet even if another one fails
        private static void Raise(ResponseHandler handler, VallalinEmptyResponseModel model, string packet)
        {
            if (handler == null) return;
            foreach (ResponseHandler subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(model, packet);
                }
                catch (Exception ex)
                {
                    App.LogService.Print(ex);
                }
            }
        }
    }
}
