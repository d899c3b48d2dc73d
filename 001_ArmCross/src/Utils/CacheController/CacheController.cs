/*
 * Wraps a native cache library, reached through the IDllImport object from DllImporter.ImportDll,
 * behind typed methods that take JSON strings and return model objects. Most native calls are made
 * while holding mutex, so only one thread at a time is inside the library. Add*, Delete*, Clear*
 * and SetServerIp calls do not run at once: each is queued with AddAction and run in order by the
 * worker thread that LaunchCache starts, so their results are only logged. Get* and Update* calls
 * run on the caller's thread and either convert a returned struct or copy a native array through a
 * marshaler, free it and map it to models. LaunchCache must run before any other member because it
 * creates LibFunctions, the queue and mutex, and StopWorker ends the worker loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ArmCross.Models;
using ArmCross.Models.ContractModel;
using ArmCross.Models.OrganizationModel;
using ArmCross.Utils.CacheController.Interfaces;
using ArmCross.Utils.CacheController.Marshalers;
using ArmCross.Utils.CacheController.Structures;
using ArmCross.Services.ThreadService;

namespace ArmCross.Utils.CacheController;

/// <summary>
/// One instance owns one action queue, one worker thread and one call lock, while dbThread is
/// static and shared by all instances.
/// </summary>
public class CacheController : ICacheController
{
    /// <summary>
    /// Set by LaunchCache. Before that call, methods that use it fail with a
    /// NullReferenceException, because both this property and mutex are still null.
    /// </summary>
    public IDllImport LibFunctions { get; private set; }

    /// <summary>
    /// Clearing cacheLive lets CacheWorker leave its loop at its next check. That can take up to
    /// one 300 ms sleep, or as long as the action in progress runs. Actions still queued at that
    /// point are not run by this worker. The thread is also removed from App.ThreadService, where
    /// LaunchCache registered it.
    /// </summary>
    public void StopWorker()
    {
        cacheLive = false;
        App.ThreadService.RemoveThread(cacheQueriesThread);
    }
        
    /// <summary>
    /// Static, so it is shared across instances: the native Start call is launched only by a
    /// LaunchCache call that finds this field null.
    /// </summary>
    private static Thread dbThread;
    /// <summary>
    /// FIFO queue of deferred native calls. AddAction appends at the end and CacheWorker takes
    /// index 0, so queued writes run in the order they were submitted. It is read and changed under
    /// listMutex.
    /// </summary>
    private List<Action> actions;
    /// <summary>
    /// Guards actions. The worker holds it for the whole run of a dequeued action, so AddAction
    /// callers on other threads wait while that action executes.
    /// </summary>
    private Mutex listMutex = new Mutex();
    /// <summary>
    /// Serializes calls into LibFunctions across the worker, caller threads and InvokeAction tasks.
    /// A Mutex is owned by the thread that acquired it and must be released by that same thread, so
    /// each WaitOne and ReleaseMutex pair here stays within one synchronous block.
    /// </summary>
    private Mutex mutex;
    /// <summary>
    /// Read by CacheWorker on each pass. LaunchCache sets it before starting the worker, so the
    /// loop does not exit at once.
    /// </summary>
    public bool cacheLive;
    /// <summary>
    /// Foreground worker created by each LaunchCache call. Because IsBackground is false, it keeps
    /// the process alive until StopWorker ends its loop.
    /// </summary>
    private Thread cacheQueriesThread;

    /// <summary>
    /// Brings the cache up and blocks the caller until a ResponseTimer reports an outcome. The
    /// order matters: the library object, queue and mutex must exist before the worker starts,
    /// since CacheWorker reads actions at once and queued actions take mutex. A failed start is
    /// only printed to the console, and the method returns normally either way.
    /// </summary>
    public void LaunchCache()
    {
        // Loads the native functions; every later library call on this instance goes through the
        // returned object.
        LibFunctions = DllImporter.ImportDll();
        // The capacity of 100 only presizes the list; the list grows when more actions are queued.
        actions = new List<Action>(100);
        mutex = new Mutex();

        // AboveNormal raises the worker's scheduling priority relative to normal threads. The name
        // identifies the thread in debuggers.
        cacheQueriesThread = new Thread(CacheWorker)
            { Priority = ThreadPriority.AboveNormal, Name = "CacheService Worker", IsBackground = false };
        cacheLive = true;
        // Registered with App.ThreadService before Start; StopWorker removes it again.
        App.ThreadService.AddThread(cacheQueriesThread);
        cacheQueriesThread.Start();

        // Only the first LaunchCache in the process creates this thread; later calls leave the
        // existing one untouched.
        if (dbThread == null)
        {
            // Start runs on a separate thread rather than inline, so LaunchCache goes on to the
            // readiness check without waiting for Start to return.
            dbThread = new Thread(() =>
            {
                LibFunctions.Start();
            });
            // Highest priority for the thread that runs the native Start call. It stays a
            // foreground thread, because a new Thread's IsBackground defaults to false.
            dbThread.Priority = ThreadPriority.Highest;
            dbThread.Start();
        }

        //Проверка, что база данных начала работать
        ResponseTimer timer = new ResponseTimer(this, 20, 500, true);

        // The timer is built with this controller and then started. WaitOne on IsEndedEvent blocks
        // LaunchCache until the timer signals that it has finished, however long that takes.
        timer.Start();
        timer.IsEndedEvent.WaitOne();

        // Only State.Started counts as success. Any other final state is written to the console
        // rather than to App.LogService, and no exception is raised.
        if (timer.CacheState != ICacheController.State.Started)
        {
            Console.WriteLine("Error: cache has not started!");
        }
    }


    /// <summary>
    /// Queues a deferred call without running it; the caller returns as soon as the list lock is
    /// free. The action later runs on the worker thread, so an exception from it reaches only the
    /// worker's catch, which logs it.
    /// </summary>
    public void AddAction(Action action)
    {
        listMutex.WaitOne();
        actions.Add(action);
        listMutex.ReleaseMutex();
    }

    /// <summary>
    /// Runs the action on a thread-pool thread while holding mutex. It is serialized with other
    /// library calls but bypasses the queue. Acquire and release sit in the same delegate because a
    /// Mutex must be released by its owning thread; releasing after an await could resume on
    /// another thread and throw.
    /// </summary>
    public async Task InvokeAction(Action action)
    {
        await Task.Run(() =>
        {
            mutex.WaitOne();
            action();
            mutex.ReleaseMutex();
        });
    }

    /// <summary>
    /// Runs func under mutex on the caller's thread and returns its value; for example,
    /// MakeQuery(() =&gt; LibFunctions.GetState()) yields what GetState returns. A Mutex can be
    /// reacquired by the thread that holds it, so func may call methods of this class such as
    /// GetUser without blocking itself.
    /// </summary>
    public M MakeQuery<M>(Func<M> func)
    {
        mutex.WaitOne();
        M ret = func.Invoke();
        mutex.ReleaseMutex();
        return ret;
    }

    /// <summary>
    /// Single consumer of the action queue. Each pass either dequeues and runs one action or, when
    /// the queue is empty, sleeps 300 ms. A newly queued action therefore waits up to about that
    /// long, plus the time taken by any actions ahead of it.
    /// </summary>
    private void CacheWorker()
    {
        while (cacheLive)
        {
            if (actions.Count > 0)
            {
                try
                {
                    listMutex.WaitOne();
                    // actions[0] is the oldest entry. Remove deletes the first element equal to
                    // it, which is this same index-0 entry, so a delegate queued twice is still
                    // run twice.
                    var action = actions[0];
                    actions.Remove(action);
                    // The action runs while listMutex is still held, so AddAction calls from other
                    // threads block until it returns. An action that itself calls AddAction still
                    // works, because the worker already owns listMutex and can reacquire it.
                    action.Invoke();
                    listMutex.ReleaseMutex();
                }
                catch (Exception e)
                {
                    // An exception from the indexer, Remove or the action lands here. If the
                    // action threw, its entry was already removed, so a failing action is dropped
                    // rather than retried. The release below stands in for the one that the
                    // success path skipped.
                    App.LogService.Print("Exception on CacheWorker: " + e.Message, "CacheWorker");
                    listMutex.ReleaseMutex();
                }
            }
            else
                Thread.Sleep(300);
        }
    }

    /// <summary>
    /// Queued like the other writes. The new address is set only when the worker reaches this
    /// entry, so a GetServerIp call right after may still return the previous value.
    /// </summary>
    public void SetServerIp(string ipString)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.SetServerIp(ipString);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print($"Error while setting server ip in cache: {res}");
            }
        });
    }

    /// <summary>
    /// Synchronous read that hands the library's Result straight to the caller. Unlike the model
    /// getters, it logs nothing.
    /// </summary>
    public Result GetServerIp(out string ipString)
    {
        return LibFunctions.GetServerIp(out ipString);
    }

    /// <summary>
    /// Raised on the worker thread by ClearAll with the library's result, Ok or not, before the log
    /// line. Handlers run while the worker holds listMutex, so other threads' AddAction calls wait
    /// until the handlers return.
    /// </summary>
    public event EventHandler<Result> CasheClearingResultartion;

    /// <summary>
    /// The method returns before the clear has run, so subscribing to CasheClearingResultartion is
    /// how a caller learns the outcome. This is the only queued write that also logs success.
    /// </summary>
    public void ClearAll()
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.ClearAll();
            mutex.ReleaseMutex();

            CasheClearingResultartion?.Invoke(this, res);

            if (res != Result.Ok)
            {
                App.LogService.Print($"Error while clearing all in cache: {res}");
            }
            else App.LogService.Print("The cache has been cleared successfully");
        });
    }

    /// <summary>
    /// Same queued pattern as ClearAll, but it raises no event and logs only failures, so nothing
    /// signals when it has finished.
    /// </summary>
    public void ClearAllExceptEvents()
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.ClearAllExceptEvents();
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print($"Error while clearing all except events in cache: {res}");
            }
        });
    }

    /// <summary>
    /// Reads the library's state under mutex. Writes still waiting in the queue have not been
    /// applied, so this shows only what the library reports at this moment.
    /// </summary>
    public ICacheController.State GetState()
    {
        mutex.WaitOne();
        ICacheController.State state = LibFunctions.GetState();
        mutex.ReleaseMutex();
        return state;
    }

    /// <summary>
    /// Calls the library's Finish without touching the queue or the worker; ending CacheWorker is
    /// the separate StopWorker step.
    /// </summary>
    public void ExitCache()
    {
        LibFunctions.Finish();
    }

    /// <summary>
    /// Deferred write: json is passed unchanged to the library on the worker thread, and a failure
    /// is logged, never returned.
    /// </summary>
    public void AddLocales(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.AddLocales(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print($"Error while adding locales to cache: {res}");
            }
        });
    }

    /// <summary>
    /// Single-item read under mutex. It returns null when the library reports anything other than
    /// Ok, and converts the out struct only on success.
    /// </summary>
    public LocaleModel GetLocale(uint localeId)
    {
        mutex.WaitOne();
        Result res = LibFunctions.GetLocale(out Locale locale, localeId);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while getting locale with id = {localeId} from cache: {res}");
            return null;
        }

        return locale.ToLocaleModel();
    }

    /// <summary>
    /// Array-read pattern repeated below for the other entity types. The native query runs under
    /// mutex and fills a pointer and a count. The marshaler then copies the elements, the native
    /// array is freed and the copies are converted to models. The lock is released before the copy,
    /// so only the query itself is serialized.
    /// </summary>
    public LocaleModel[] GetLocales(string fieldName = null, string value = null)
    {
        mutex.WaitOne();
        Result res;
        IntPtr arrayPtr;
        uint arraySize;
        // A null fieldName selects the unfiltered overload, and value is then ignored; any other
        // fieldName goes to the filtered overload together with value.
        if (fieldName == null)
            res = LibFunctions.GetLocales(out arrayPtr, out arraySize);
        else res = LibFunctions.GetLocales(out arrayPtr, out arraySize, fieldName, value);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            string addition = fieldName == null ? "" : $" with parameter {fieldName} = {value}";
            App.LogService.Print($"Error while getting domains{addition} from cache: {res}");
            // Failure yields Array.Empty, a shared zero-length array rather than null, so callers
            // can iterate the result without a null check.
            return Array.Empty<LocaleModel>();
        }

        LocaleMarshaler marshaler = (LocaleMarshaler)LocaleMarshaler.GetInstance();
        // Copies arraySize elements starting at arrayPtr into managed Locale structs. This must
        // happen before FreeArray, since the native memory must not be read once it is freed.
        Locale[] data = marshaler.GetArray(arrayPtr, arraySize);

        // A failure to free is logged, but the copied data is still converted and returned.
        res = marshaler.FreeArray(arrayPtr, arraySize);
        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while freeing array of locales: {res}");
        }

        return data.ToModels<Locale, LocaleModel>();
    }


    /// <summary>
    /// Unlike the queued Add* methods, this runs at once on the caller's thread and returns the
    /// stored event. On a non-Ok result it logs the result together with the input JSON, but still
    /// converts and returns eventData; the log line is then the only sign of failure.
    /// </summary>
    public EventModel AddEvent(string json)
    {
        mutex.WaitOne();
        Result res = LibFunctions.AddEvent(out var eventData, json);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
            App.LogService.Print("Error while adding event to cache: " + res + ". Json: " + json);
        return eventData.ToEventModel();
    }

    /// <summary>
    /// Batch form of AddEvent. The library hands back a native array that is copied, freed and
    /// converted like the getters' arrays, and a non-Ok result yields an empty array instead.
    /// </summary>
    public EventModel[] AddEvents(string json)
    {
        mutex.WaitOne();
        Result res = LibFunctions.AddEvents(out var arrayPtr, out var arraySize, json);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while adding events to cache: {res}");
            return Array.Empty<EventModel>();
        }

        EventMarshaler marshaler = (EventMarshaler)EventMarshaler.GetInstance();
        Event[] arr = marshaler.GetArray(arrayPtr, arraySize);

        res = marshaler.FreeArray(arrayPtr, arraySize);
        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while freeing an array of events: {res}");
        }

        return arr.ToModels<Event, EventModel>();
    }

    /// <summary>
    /// startTime and endTime are passed to the library unchanged; this method neither checks nor
    /// swaps them.
    /// </summary>
    public EventModel[] GetEvents(uint startTime, uint endTime)
    {
        mutex.WaitOne();
        Result res = LibFunctions.GetEvents(out var arrayPtr, out var arraySize, startTime, endTime);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while getting events from cache: {res}");
            return Array.Empty<EventModel>();
        }

        EventMarshaler marshaler = (EventMarshaler)EventMarshaler.GetInstance();
        Event[] arr = marshaler.GetArray(arrayPtr, arraySize);

        res = marshaler.FreeArray(arrayPtr, arraySize);
        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while freeing an array of events: {res}");
        }

        return arr.ToModels<Event, EventModel>();
    }

    /// <summary>
    /// Same copy-and-free sequence as GetEvents, with no filter arguments, so the library alone
    /// decides which events it returns.
    /// </summary>
    public EventModel[] GetAffectEvents()
    {
        mutex.WaitOne();
        Result res = LibFunctions.GetAffectEvents(out var arrayPtr, out var arraySize);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while getting affects: {res}");
            return Array.Empty<EventModel>();
        }

        EventMarshaler marshaler = (EventMarshaler)EventMarshaler.GetInstance();
        Event[] arr = marshaler.GetArray(arrayPtr, arraySize);

        res = marshaler.FreeArray(arrayPtr, arraySize);
        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while freeing array of affects in cache: {res}");
        }

        return arr.ToModels<Event, EventModel>();
    }

    /// <summary>
    /// Deferred like the other removals. time is captured by the lambda now, passed to the library
    /// when the worker runs it, and included in the failure log.
    /// </summary>
    public void ClearEventsBeforeDateExceptAffects(uint time)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.ClearEventsBeforeDateExceptAffects(time);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print($"Error while clearing events before date {time} except affects: {res}");
            }
        });
    }

    /// <summary>
    /// Runs synchronously and follows the same rule as AddEvent: the model is built from eventData
    /// even when the result is not Ok, and the JSON is written to the log.
    /// </summary>
    public EventModel RemoveAffectFlag(string json)
    {
        mutex.WaitOne();
        Result res = LibFunctions.RemoveAffectFlag(out var eventData, json);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
            App.LogService.Print("Error while removing affect flag on event in cache: " + res + ". Json: " + json);
        return eventData.ToEventModel();
    }

    /// <summary>
    /// Returns before the organizations are stored. A GetOrganization issued right after runs on
    /// the caller's thread at once and may reach the library before the worker has applied this
    /// add.
    /// </summary>
    public void AddOrganizations(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.AddOrganizations(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print("Error while adding events to cache: " + res);
            }
        });
    }

    /// <summary>
    /// Returns null on any non-Ok result, and the log line includes organizationId.
    /// </summary>
    public OrganizationModel GetOrganization(uint organizationId)
    {
        mutex.WaitOne();
        Result res = LibFunctions.GetOrganization(out var organization, organizationId);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while getting organization with id = {organizationId} from cache: {res}");
            return null;
        }

        return organization.ToOrganizationModel();
    }

    /// <summary>
    /// Follows the pattern of GetLocales, with Organization structs mapped to OrganizationModel.
    /// </summary>
    public OrganizationModel[] GetOrganizations(string fieldName = null, string value = null)
    {
        mutex.WaitOne();
        Result res;
        IntPtr arrayPtr;
        uint arraySize;
        if (fieldName == null)
            res = LibFunctions.GetOrganizations(out arrayPtr, out arraySize);
        else res = LibFunctions.GetOrganizations(out arrayPtr, out arraySize, fieldName, value);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            string addition = fieldName == null ? "" : $" with parameter {fieldName} = {value}";
            App.LogService.Print($"Error while getting organizations{addition} from cache: {res}");
            return Array.Empty<OrganizationModel>();
        }

        OrganizationMarshaler marshaler = (OrganizationMarshaler)OrganizationMarshaler.GetInstance();
        Organization[] data = marshaler.GetArray(arrayPtr, arraySize);

        res = marshaler.FreeArray(arrayPtr, arraySize);

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while freeing an array of organizations: {res}");
        }

        return data.ToModels<Organization, OrganizationModel>();
    }

    /// <summary>
    /// Add-or-update made synchronously so the stored organization can be returned. Here null
    /// signals failure, unlike AddEvent, which returns a model either way.
    /// </summary>
    public OrganizationModel UpdateOrganization(string json)
    {
        mutex.WaitOne();
        Result res = LibFunctions.UpdateOrganization(out var organization, json);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print("Error while adding/update organization in cache: " + res);
            return null;
        }

        return organization.ToOrganizationModel();
    }

    /// <summary>
    /// Deferred removal; json goes to the library as is and is not inspected by this class.
    /// </summary>
    public void DeleteOrganization(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.DeleteOrganization(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print("Error while deleting organization from cache: " + res);
            }
        });
    }

    /// <summary>
    /// Queued batch add of domains; its outcome appears only in the log.
    /// </summary>
    public void AddDomains(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.AddDomains(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print("Error while adding domains to cache: " + res);
            }
        });
    }

    public DomainModel GetDomain(uint domainId)
    {
        mutex.WaitOne();
        Result res = LibFunctions.GetDomain(out var organization, domainId);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while getting domain with id = {domainId} from cache: {res}");
            return null;
        }

        return organization.ToDomainModel();
    }

    public DomainModel[] GetDomains(string fieldName = null, string value = null)
    {
        mutex.WaitOne();
        Result res;
        IntPtr arrayPtr;
        uint arraySize;
        if (fieldName == null)
            res = LibFunctions.GetDomains(out arrayPtr, out arraySize);
        else res = LibFunctions.GetDomains(out arrayPtr, out arraySize, fieldName, value);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            string addition = fieldName == null ? "" : $" with parameter {fieldName} = {value}";
            App.LogService.Print($"Error while getting domains{addition} from cache: {res}");
            return Array.Empty<DomainModel>();
        }

        DomainMarshaler marshaler = (DomainMarshaler)DomainMarshaler.GetInstance();
        Domain[] data = marshaler.GetArray(arrayPtr, arraySize);

        res = marshaler.FreeArray(arrayPtr, arraySize);

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while freeing an array of domains: {res}");
        }

        return data.ToModels<Domain, DomainModel>();
    }

    /// <summary>
    /// On success the model is built from the struct the library returns, not from the input JSON.
    /// </summary>
    public DomainModel UpdateDomain(string json)
    {
        mutex.WaitOne();
        Result res = LibFunctions.UpdateDomain(out var organization, json);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print("Error while adding/updating domain in cache: " + res);
            return null;
        }

        return organization.ToDomainModel();
    }

    /// <summary>
    /// Removal is queued, so a GetDomain call made right after may still find the domain.
    /// </summary>
    public void DeleteDomain(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.DeleteDomain(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print("Error while deleting domain from cache: " + res);
            }
        });
    }

    /// <summary>
    /// Deferred batch add of users; the worker runs it after any actions already in the queue.
    /// </summary>
    public void AddUsers(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.AddUsers(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print("Error while adding users to cache: " + res);
            }
        });
    }

    /// <summary>
    /// Null on failure, with userId in the log line.
    /// </summary>
    public UserModel GetUser(uint userId)
    {
        mutex.WaitOne();
        Result res = LibFunctions.GetUser(out var user, userId);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while getting user with id = {userId} from cache: {res}");
            return null;
        }

        return user.ToUserModel();
    }

    public UserModel[] GetUsers(string fieldName = null, string value = null)
    {
        mutex.WaitOne();
        Result res;
        IntPtr arrayPtr;
        uint arraySize;
        if (fieldName == null)
            res = LibFunctions.GetUsers(out arrayPtr, out arraySize);
        else res = LibFunctions.GetUsers(out arrayPtr, out arraySize, fieldName, value);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            // Worked example: fieldName "login" and value "a1" give the addition " with parameter
            // login = a1", so the log reads "Error while getting users with parameter login = a1
            // from cache: ..."; with no filter, the addition is empty and the phrase is omitted.
            string addition = fieldName == null ? "" : $" with parameter {fieldName} = {value}";
            App.LogService.Print($"Error while getting users{addition} from cache: {res}");
            return Array.Empty<UserModel>();
        }

        var marshaler = (UserMarshaler)UserMarshaler.GetInstance();
        var data = marshaler.GetArray(arrayPtr, arraySize);

        res = marshaler.FreeArray(arrayPtr, arraySize);

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while freeing array of users: {res}");
        }

        return data.ToModels<User, UserModel>();
    }

    /// <summary>
    /// Synchronous add-or-update; the returned model comes from the library's out struct, or null
    /// when the result is not Ok.
    /// </summary>
    public UserModel UpdateUser(string json)
    {
        mutex.WaitOne();
        Result res = LibFunctions.UpdateUser(out var user, json);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print("Error while adding/updating user in cache: " + res);
            return null;
        }

        return user.ToUserModel();
    }

    /// <summary>
    /// Deferred removal; a failure cannot reach the caller, who has already returned.
    /// </summary>
    public void DeleteUser(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.DeleteUser(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print("Error while deleting user from cache: " + res);
            }
        });
    }

    /// <summary>
    /// Batch variant of AddDevice. Both go through the same queue, so their relative order of
    /// submission is kept.
    /// </summary>
    public void AddDevices(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.AddDevices(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print("Error while adding devices to cache: " + res);
            }
        });
    }

    /// <summary>
    /// Single-device add that is still deferred: it returns before the library sees the JSON.
    /// </summary>
    public void AddDevice(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.AddDevice(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print("Error while adding device to cache: " + res);
            }
        });
    }

    /// <summary>
    /// Returns null for any non-Ok result; the log line does not include deviceId.
    /// </summary>
    public DeviceModel GetDevice(uint deviceId)
    {
        mutex.WaitOne();
        Result res = LibFunctions.GetDevice(out var device, deviceId);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print("Error while getting device from cache: " + res);
            return null;
        }

        return device.ToDeviceModel();
    }

    public DeviceModel[] GetDevices(string fieldName = null, string value = null)
    {
        mutex.WaitOne();
        Result res;
        IntPtr arrayPtr;
        uint arraySize;
        if (fieldName == null)
            res = LibFunctions.GetDevices(out arrayPtr, out arraySize);
        else res = LibFunctions.GetDevices(out arrayPtr, out arraySize, fieldName, value);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            string addition = fieldName == null ? "" : $" with parameter {fieldName} = {value}";
            App.LogService.Print($"Error while getting devices{addition} from cache: {res}");
            return Array.Empty<DeviceModel>();
        }

        DeviceMarshaler marshaler = (DeviceMarshaler)DeviceMarshaler.GetInstance();
        Device[] data = marshaler.GetArray(arrayPtr, arraySize);

        res = marshaler.FreeArray(arrayPtr, arraySize);

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while freeing array of devices: {res}");
        }

        return data.ToModels<Device, DeviceModel>();
    }

    /// <summary>
    /// Synchronous firmware update that returns the device as the library reports it after the
    /// call, or null on failure.
    /// </summary>
    public DeviceModel UpdateDeviceFW(string json)
    {
        mutex.WaitOne();
        Result res = LibFunctions.UpdateDeviceFw(out var deviceData, json);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print("Error while updating device FW in cache: " + res);
            return null;
        }

        return deviceData.ToDeviceModel();
    }

    public void DeleteDevice(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.DeleteDevice(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print("Error while deleting devices from cache: " + res);
            }
        });
    }

    /// <summary>
    /// Queued add of contractors, applied when the worker reaches it.
    /// </summary>
    public void AddContractors(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.AddContractors(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print("Error while adding contractor to cache: " + res);
            }
        });
    }

    /// <summary>
    /// Converted with ToContragentModel on success, null otherwise.
    /// </summary>
    public ContragentModel GetContractor(uint contractorId)
    {
        mutex.WaitOne();
        Result res = LibFunctions.GetContractor(out var data, contractorId);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while getting contractor with id = {contractorId} from cache: {res}");
            return null;
        }

        return data.ToContragentModel();
    }

    public ContragentModel[] GetContractors(string fieldName = null, string value = null)
    {
        mutex.WaitOne();
        Result res;
        IntPtr arrayPtr;
        uint arraySize;
        if (fieldName == null)
            res = LibFunctions.GetContractors(out arrayPtr, out arraySize);
        else res = LibFunctions.GetContractors(out arrayPtr, out arraySize, fieldName, value);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            string addition = fieldName == null ? "" : $" with parameter {fieldName} = {value}";
            App.LogService.Print($"Error while getting contractors{addition} from cache: {res}");
            return Array.Empty<ContragentModel>();
        }

        ContractorMarshaler marshaler = (ContractorMarshaler)ContractorMarshaler.GetInstance();
        Contractor[] data = marshaler.GetArray(arrayPtr, arraySize);

        res = marshaler.FreeArray(arrayPtr, arraySize);

        // Unlike most array getters, a failed free here makes the method return an empty array and
        // discard the copy already in data.
        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while freeing array of contractors: {res}");
            return new ContragentModel[0];
        }

        return data.ToModels<Contractor, ContragentModel>();
    }

    /// <summary>
    /// Synchronous add-or-update; the out variable holds the contractor struct returned by the
    /// library and is converted only when the result is Ok.
    /// </summary>
    public ContragentModel UpdateContractor(string json)
    {
        mutex.WaitOne();
        Result res = LibFunctions.UpdateContractor(out var eventData, json);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print("Error while adding/updating contractor in cache: " + res);
            return null;
        }

        return eventData.ToContragentModel();
    }

    /// <summary>
    /// Deferred removal of a contractor; only failures are logged.
    /// </summary>
    public void DeleteContractor(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.DeleteContractor(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
                App.LogService.Print("Error while deleting contractor from cache: " + res);
        });
    }

    /// <summary>
    /// Deferred add of contracts; only failures are logged.
    /// </summary>
    public void AddContracts(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.AddContracts(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
                App.LogService.Print("Error while adding contract to cache: " + res);
        });
    }

    /// <summary>
    /// Null on failure, with contractId in the log line.
    /// </summary>
    public ContractModel GetContract(uint contractId)
    {
        mutex.WaitOne();
        Result res = LibFunctions.GetContract(out var data, contractId);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while getting contract with id = {contractId} from cache: {res}");
            return null;
        }

        return data.ToContractModel();
    }

    public ContractModel[] GetContracts(string fieldName = null, string value = null)
    {
        mutex.WaitOne();
        Result res;
        IntPtr arrayPtr;
        uint arraySize;
        if (fieldName == null)
            res = LibFunctions.GetContracts(out arrayPtr, out arraySize);
        else res = LibFunctions.GetContracts(out arrayPtr, out arraySize, fieldName, value);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            string addition = fieldName == null ? "" : $" with parameter {fieldName} = {value}";
            App.LogService.Print($"Error while getting contracts{addition} from cache: {res}");
            return Array.Empty<ContractModel>();
        }

        ContractMarshaler marshaler = (ContractMarshaler)ContractMarshaler.GetInstance();

        Contract[] data = marshaler.GetArray(arrayPtr, arraySize);

        res = marshaler.FreeArray(arrayPtr, arraySize);

        // As in GetContractors, a failed free discards the copied contracts and yields an empty
        // array.
        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while freeing an array of contracts: {res}");
            return Array.Empty<ContractModel>();
        }

        return data.ToModels<Structures.Contract, ContractModel>();
    }

    public ContractModel UpdateContract(string json)
    {
        mutex.WaitOne();
        Result res = LibFunctions.UpdateContract(out var data, json);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print("Error while adding/updating contract in cache: " + res);
            return null;
        }

        return data.ToContractModel();
    }

    public void DeleteContract(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.DeleteContract(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
                App.LogService.Print("Error while deleting contract from cache: " + res);
        });
    }

    /// <summary>
    /// The zone is looked up by zoneId, deviceId and sectionId together; the result is null if the
    /// library reports anything but Ok.
    /// </summary>
    public ZoneModel GetZone(uint zoneId, uint deviceId, uint sectionId)
    {
        mutex.WaitOne();
        Result res = LibFunctions.GetZone(out var zone, zoneId, deviceId, sectionId);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print("Error while getting zone from cache: " + res);
            return null;
        }

        return zone.ToZoneModel();
    }


    /// <summary>
    /// Shared tail of GetZones and GetZonesForSection: it copies the native array, frees it and
    /// converts the copies. It must run exactly once after each successful query, so that each
    /// array is freed once.
    /// </summary>
    private ZoneModel[] DoGetZones(IntPtr arrayPtr, uint arraySize)
    {
        ZoneMarshaler marshaler = (ZoneMarshaler)ZoneMarshaler.GetInstance();
        Zone[] data = marshaler.GetArray(arrayPtr, arraySize);

        Result res = marshaler.FreeArray(arrayPtr, arraySize);
        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while freeing array of zones: {res}");
        }

        return data.ToModels<Zone, ZoneModel>();
    }

    /// <summary>
    /// fieldName has no default here, so callers pass null explicitly to get every zone for
    /// deviceId.
    /// </summary>
    public ZoneModel[] GetZones(uint deviceId, string fieldName, string value)
    {
        mutex.WaitOne();
        Result res;
        IntPtr arrayPtr;
        uint arraySize;
        if (fieldName == null)
            res = LibFunctions.GetZones(out arrayPtr, out arraySize, deviceId);
        else res = LibFunctions.GetZones(out arrayPtr, out arraySize, fieldName, value, deviceId);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            string addition = fieldName == null ? "" : $" with parameter {fieldName} = {value}";
            App.LogService.Print($"Error while getting zones{addition} for device {deviceId} from cache: {res}");
            return Array.Empty<ZoneModel>();
        }

        return DoGetZones(arrayPtr, arraySize);
    }

    /// <summary>
    /// Narrows the query to one section of the device, and the failure log names both ids.
    /// </summary>
    public ZoneModel[] GetZonesForSection(uint deviceId, uint sectionId, string fieldName, string value)
    {
        mutex.WaitOne();
        Result res;
        IntPtr arrayPtr;
        uint arraySize;
        if (fieldName == null)
            res = LibFunctions.GetZonesForSection(out arrayPtr, out arraySize, deviceId, sectionId);
        else res = LibFunctions.GetZonesForSection(out arrayPtr, out arraySize, fieldName, value, deviceId, sectionId);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            string addition = fieldName == null ? "" : $" with parameter {fieldName} = {value}";
            App.LogService.Print(
                $"Error while getting zones{addition} for device {deviceId} and section {sectionId} from cache: {res}");
            return Array.Empty<ZoneModel>();
        }

        return DoGetZones(arrayPtr, arraySize);
    }

    /// <summary>
    /// Synchronous add-or-update of a zone; null means the library did not report Ok.
    /// </summary>
    public ZoneModel UpdateZone(string json)
    {
        mutex.WaitOne();
        Result res = LibFunctions.UpdateZone(out var zoneData, json);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print("Error while adding/updating zone in cache: " + res);
            return null;
        }

        return zoneData.ToZoneModel();
    }

    /// <summary>
    /// Queued removal of a zone; only failures are logged.
    /// </summary>
    public void DeleteZone(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.DeleteZone(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print("Error while deleting zone from cache: " + res);
            }
        });
    }

    /// <summary>
    /// The parameters come as sectionId, then deviceId, and are passed to the library in that same
    /// order.
    /// </summary>
    public SectionModel GetSection(uint sectionId, uint deviceId)
    {
        mutex.WaitOne();
        Result res = LibFunctions.GetSection(out var sectionData, sectionId, deviceId);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while getting section for device {deviceId} in cache: " + res);
            return null;
        }

        return sectionData.ToSectionModel();
    }

    /// <summary>
    /// Same flow as GetZones without the shared helper: the sections are copied, freed and
    /// converted inline.
    /// </summary>
    public SectionModel[] GetSections(uint deviceId, string fieldName, string value)
    {
        mutex.WaitOne();
        Result res;
        IntPtr arrayPtr;
        uint arraySize;
        if (fieldName == null)
            res = LibFunctions.GetSections(out arrayPtr, out arraySize, deviceId);
        else res = LibFunctions.GetSections(out arrayPtr, out arraySize, fieldName, value, deviceId);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            string addition = fieldName == null ? "" : $" with parameter {fieldName} = {value}";
            App.LogService.Print($"Error while getting sections{addition} for device {deviceId} from cache: {res}");
            return Array.Empty<SectionModel>();
        }

        SectionMarshaler marshaler = (SectionMarshaler)SectionMarshaler.GetInstance();
        Section[] data = marshaler.GetArray(arrayPtr, arraySize);

        res = marshaler.FreeArray(arrayPtr, arraySize);

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while freeing array of sections for device {deviceId}: {res}");
        }

        return data.ToModels<Section, SectionModel>();
    }

    /// <summary>
    /// Synchronous add-or-update; returns the library's section struct converted, or null.
    /// </summary>
    public SectionModel UpdateSection(string json)
    {
        mutex.WaitOne();
        Result res = LibFunctions.UpdateSection(out var sectionData, json);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print("Error while adding/updating section in cache: " + res);
            return null;
        }

        return sectionData.ToSectionModel();
    }

    /// <summary>
    /// Deferred removal of a section; the worker logs any failure.
    /// </summary>
    public void DeleteSection(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.DeleteSection(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print("Error while deleting section from cache: " + res);
            }
        });
    }

    /// <summary>
    /// Queued add of sites; failures appear only in the log.
    /// </summary>
    public void AddSites(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.AddSites(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print($"Error while adding sites to cache: {res}");
            }
        });
    }

    /// <summary>
    /// Null on any non-Ok result.
    /// </summary>
    public SiteModel GetSite(uint siteId)
    {
        mutex.WaitOne();
        Result res = LibFunctions.GetSite(out var site, siteId);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while getting site from cache: {res}");
            return null;
        }

        return site.ToSiteModel();
    }

    /// <summary>
    /// Returns nothing itself: the results come through name and address. Both are set to null
    /// whenever the library does not report Ok, so a null name means the lookup failed.
    /// </summary>
    public void GetSiteNameAndAddress(out string name, out string address, uint siteId)
    {
        Result res = LibFunctions.GetSiteNameAndAddress(out name, out address, siteId);

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while getting site name and address: {res}");
            name = null;
            address = null;
        }
    }

    /// <summary>
    /// Follows the GetLocales pattern, with Site structs mapped to SiteModel.
    /// </summary>
    public SiteModel[] GetSites(string fieldName = null, string value = null)
    {
        mutex.WaitOne();
        Result res;
        IntPtr arrayPtr;
        uint arraySize;
        if (fieldName == null)
            res = LibFunctions.GetSites(out arrayPtr, out arraySize);
        else res = LibFunctions.GetSites(out arrayPtr, out arraySize, fieldName, value);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            string addition = fieldName == null ? "" : $" with parameter {fieldName} = {value}";
            App.LogService.Print($"Error while getting sites{addition} from cache: {res}");
            return Array.Empty<SiteModel>();
        }

        SiteMarshaler marshaler = (SiteMarshaler)SiteMarshaler.GetInstance();
        Site[] data = marshaler.GetArray(arrayPtr, arraySize);

        res = marshaler.FreeArray(arrayPtr, arraySize);
        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while freeing sites in cache: {res}");
        }

        return data.ToModels<Site, SiteModel>();
    }

    /// <summary>
    /// Synchronous add-or-update of a site; null on failure, converted library struct on success.
    /// </summary>
    public SiteModel UpdateSite(string json)
    {
        mutex.WaitOne();
        Result res = LibFunctions.UpdateSite(out var site, json);
        mutex.ReleaseMutex();

        if (res != Result.Ok)
        {
            App.LogService.Print($"Error while site updating in cache: {res}");
            return null;
        }

        return site.ToSiteModel();
    }

    /// <summary>
    /// Deferred removal of a site; it runs after any actions already queued.
    /// </summary>
    public void DeleteSite(string json)
    {
        AddAction(() =>
        {
            mutex.WaitOne();
            Result res = LibFunctions.DeleteSite(json);
            mutex.ReleaseMutex();

            if (res != Result.Ok)
            {
                App.LogService.Print($"Error while deleting site from cache: {res}");
            }
        });
    }
}
