/*
 * Keeps an in-memory table of reference values, keyed by type and id and filled from server
 * replies. Callers queue ReferenceTask objects. A low-priority background thread takes the first
 * New task under a mutex, sends a multiple-reference request and stores the returned request id on
 * the task. When a REFERENCES reply arrives through the response service event, the task is
 * matched by that id and its entries are merged into References through the shell's action queue.
 * For event-style tasks, the task's back identifiers then go to the classes service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading;

using ArmCross.Models;
using ArmCross.Services.ResponseService;

using ReactiveUI;

using Newtonsoft.Json;

namespace ArmCross.Services.ReferenceService;

public enum ReferenceTypeCode : int {
    Command = 0,
    ParameterKind = 1,
    ParameterType = 2
}

public class ReferenceService : IService {
    /// <summary>
    /// Held by AddReferenceTask and by each worker pass while they touch referenceTasks.
    /// </summary>
    Mutex mutex;

    List<ReferenceTask> referenceTasks = new List<ReferenceTask>();

    /// <summary>
    /// Loop condition of the worker thread; InitWorker sets it before starting the thread and Stop
    /// clears it.
    /// </summary>
    public bool WorkerIsLive { get; private set; } = false;

    public ReferenceService() {
        References = new List<ReferenceDataModel>();

        HasReady = true;

        App.ResponseService.AfterResponseHandled += OnResponseHandler;

        // Must exist before InitWorker, because the worker thread waits on it in its first pass.
        mutex = new Mutex();
        
        InitWorker();
    }

    /// <summary>
    /// Clears the loop flag, so the worker exits after its current pass or sleep; the response
    /// event subscription stays in place.
    /// </summary>
    public void Stop() {
        HasReady = false;
        WorkerIsLive = false;
    }

    /// <summary>
    /// Picks the typed model by the query name of the already parsed envelope and deserializes the
    /// raw packet again; any exception is logged, not rethrown.
    /// </summary>
    private void OnResponseHandler(DozorEmptyResponseModel response, string packet) {
        try {
            DozorResponseModel<ReferenceResponseModel> referencesPacket;
            ReferenceTask _task;
            switch(response.Query) {
                case "REFERENCES":
                    referencesPacket = JsonConvert.DeserializeObject<DozorResponseModel<ReferenceResponseModel>>(packet);
                    // Replies are matched by the request id the worker stored; a reply with no
                    // matching task is ignored.
                    _task = referenceTasks.FirstOrDefault(t => t.RequestId == referencesPacket.Id);
                    if (_task is null)
                        break;

                    // The merge and the event call run through the shell service's action queue,
                    // not on this callback's thread.
                    App.ShellService.AddAction(() => {
                        _task.State = ReferenceTaskState.Finished;
                        // Upsert: an entry whose type and id already exist gets its data
                        // overwritten, otherwise a new entry tagged with the task's data type is
                        // added. If one Command reply lists id 5 twice, the first adds and the
                        // second overwrites.
                        foreach(var _ref in referencesPacket.Data.Data) {
                            var refDataModel = new ReferenceDataModel { 
                                Type = _task.DataType,
                                Id = _ref.Id,
                                Data = _ref.Data
                            };
                            if(References.Any(r => r.Type == refDataModel.Type && r.Id == _ref.Id)) {
                                var ex_ref = References.First(r => r.Type == refDataModel.Type && r.Id == _ref.Id);
                                ex_ref.Data = _ref.Data;
                            }
                            else
                                References.Add(refDataModel);
                        }

                        // Событие на обработку ссылок
                        if(_task.BackType == ReferenceBackType.Event)
                            App.ClassesService.ProcessingReferenceEvents(_task.BackIdentificators);
                    });

                    break;
                case "REFERENCE":
                    var packet_ = JsonConvert.DeserializeObject<DozorResponseModel<ReferenceResponseModel>>(packet);
                    Console.WriteLine();

                    break;
            }
        } catch(Exception exception) {
            App.LogService.Print(exception);
        }
    }


    /// <summary>
    /// Holds at most one entry per type and id pair, because the merge updates in place instead of
    /// adding again.
    /// </summary>
    public List<ReferenceDataModel> References { get; private set; }

    public bool HasReady { get; set; }

    /// <summary>
    /// Only queues the task; the worker sends it on a later pass, and only if its State is New.
    /// </summary>
    public void AddReferenceTask(ReferenceTask _task) {
        mutex.WaitOne();
        referenceTasks.Add(_task);
        mutex.ReleaseMutex();
    }

    /// <summary>
    /// Returns null when no entry has this type and id, for example before the reply has been
    /// merged; the default type is Command.
    /// </summary>
    public string? GetReferenceValue(int _id, ReferenceType _type = ReferenceType.Command) {
        if(!References.Any(r => r.Type == _type && r.Id == _id))
            return null;
        else {
            var _ref = References.FirstOrDefault(r => r.Type == _type && r.Id == _id);
            return _ref.Data;
        }
    }

    private void InitWorker() {
        // As a background thread it does not keep the process alive; it is registered with the
        // thread service before it starts.
        Thread _thread = new Thread(WorkerHandler) { Name = "References worker", IsBackground = true, Priority = ThreadPriority.Lowest };
        App.ThreadService.AddThread(_thread);

        WorkerIsLive = true;

        _thread.Start();
    }

    private void WorkerHandler() {
        while(WorkerIsLive) {
            mutex.WaitOne();

            // Sends one task per pass and loops again without sleeping, so queued New tasks go out
            // back to back; the worker sleeps only when none is New.
            if(referenceTasks.Any(r => r.State == ReferenceTaskState.New)) {
                var _task = referenceTasks.FirstOrDefault(r => r.State == ReferenceTaskState.New);
                // Command tasks are requested as "command", and every other data type as "name".
                var _reqType = _task is {DataType: ReferenceType.Command} ? "command" : "name";
                var reqId = App.RequestService.MultipleReferenceRequest(_task.Identificators, _reqType);
                _task.State = ReferenceTaskState.Requested;
                // Stored as int so OnResponseHandler can compare it with the reply's Id.
                _task.RequestId = (int)reqId;

                mutex.ReleaseMutex();
            }
            else {
                mutex.ReleaseMutex();
                Thread.Sleep(App.ConfigurationService.App_BackgroundWorkersTimeout);
            }
        }
    }
}

public enum ReferenceTaskTypeCode : int {
    Single = 0,
    Multiple = 1
}

public enum ReferenceBackTypeCode : int {
    Default = 0,
    Event = 1
}

public enum ReferenceTaskStateCode : int {
    New = 0,
    Captured = 1,
    Requested = 2,
    Waiting = 3,
    Parsing = 4,
    Parsed = 5,
    Error = 6,
    Timeout = 7,
    Finished = 8
}

/// <summary>
/// One reference lookup: the ids to fetch and their data type, plus back ids that go to the classes
/// service after the merge when BackType is Event.
/// </summary>
public class ReferenceTask {
    public ReferenceTaskType Type { get; private init; }

    public ReferenceType DataType { get; private init; }

    public ReferenceTaskState State { get; set; }

    public ReferenceBackType BackType { get; private set; }

    public int RequestId { get; set; }

    /// <summary>
    /// Multiple form: copies both optional collections as given, duplicates included, because it
    /// adds without the checks in AddIdentificator.
    /// </summary>
    public ReferenceTask(ReferenceType _dataType = ReferenceType.Command, ICollection<int>? _identificators = null, ReferenceBackType _backType = ReferenceBackType.Event, ICollection<int>? _backIdentificators = null) {
        Type = ReferenceTaskType.Multiple;
        DataType = _dataType;
        BackType = _backType;

        if(_identificators is not null)
            foreach(var id in _identificators)
                Identificators.Add(id);

        if(_backIdentificators is not null)
            foreach(var bid in _backIdentificators)
                BackIdentificators.Add(bid);
    }

    /// <summary>
    /// Single form with one id; a back identificator of 0 means none, so 0 can't be passed as a
    /// back id this way.
    /// </summary>
    public ReferenceTask(int _id, ReferenceType _dataType = ReferenceType.Command, ReferenceBackType _backType = ReferenceBackType.Event, int backIdentificator = 0) {
        Type = ReferenceTaskType.Single;
        DataType = _dataType;
        Identificators.Add(_id);
        BackType = _backType;
        if(backIdentificator != 0)
            BackIdentificators.Add(backIdentificator);
    }


    /// <summary>
    /// Field initializers run before either constructor body, so both lists exist when the
    /// constructors add to them.
    /// </summary>
    public List<int> Identificators { get; private set; } = new List<int>();

    public List<int> BackIdentificators { get; private set; } = new List<int>();

    /// <summary>
    /// Adds the id only if it isn't listed yet and reports whether it did; adding 7 twice returns
    /// true, then false.
    /// </summary>
    public bool AddIdentificator(int _id) {
        if(Identificators.Any(i => i == _id))
            return false;
        else {
            Identificators.Add(_id);
            return true;
        }
    }

    public bool AddBackIdentificator(int _id) {
        if(BackIdentificators.Any(b => b == _id))
            return false;
        else {
            BackIdentificators.Add(_id);
            return true;
        }
    }
}
