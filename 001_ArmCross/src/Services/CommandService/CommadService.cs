/*
 * Keeps every command result that arrives and hands each one to whoever asks for it by id, whether
 * it arrived before or after the request. A result that is already in CommandRs is passed to the
 * callback at once. Otherwise the callback is parked as a Waiter around a Subject, and
 * AddCommandResult later pushes the matching result through it and drops the waiter. Results stay
 * in CommandRs after delivery, so later requests for the same id are answered immediately.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ArmCross.Models;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;

namespace ArmCross.Services.CommandService;

public class CommandService 
    : IService
{

  

        /// <summary>
        /// Pending requests whose result has not arrived yet; each entry is removed as soon as it
        /// has been served.
        /// </summary>
        private List<Waiter> _waitingIds { get; set; }

        public CommandService()
        {
            CommandRs= new ObservableCollection<CommandResult>();
            _waitingIds = new List<Waiter>();
        }

        public void Stop()
        {
            
            HasReady = false;
        }

        public ObservableCollection<CommandResult> CommandRs { get; set; }
        public bool HasReady
        {
            get => true;
            set { }
        }

        public void AddCommandResult(CommandResult commandR)
        {
            CommandRs.Add(commandR);
            // Only the first waiter with this id is served and removed; a second waiter for the
            // same id stays until another result with that id is added. Example: two requests for
            // id 5, then one result 5, calls only the first callback.
            var waiter = _waitingIds.FirstOrDefault(t => t.Id == commandR.Id);
            if (waiter != null)
            {
                waiter.Observer.OnNext(commandR);
                _waitingIds.Remove(waiter);
            }
        }

        public void GetCommandResult(int commandId, Action<CommandResult> action)
        {
            var result = CommandRs.FirstOrDefault(t => t.Id == commandId);
            if (result == null)
            {
                // The callback is subscribed before the waiter is registered, so the OnNext call
                // in AddCommandResult always has a subscriber.
                var observer = new System.Reactive.Subjects.Subject<CommandResult>();
                observer.Subscribe(cr =>
                {
                  action.Invoke(cr);
                });
                _waitingIds.Add(new Waiter()
                {
                    Id = commandId,
                    Observer = observer,
                    
                });
            }
            else
            {
            
                action.Invoke(result);
            }
        }
}


public class Waiter
{
    public int Id { get; set; }
    public System.Reactive.Subjects.Subject<CommandResult> Observer { get; set; }
}
