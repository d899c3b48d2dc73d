/*
 * Runs the startup data load as a queue of LoaderItem steps sent one at a time. Start subscribes
 * to every handled response and sends RolesQuery; when the ROLES_GET answer arrives,
 * initDataRequests fills loadList from the role flags. After each later response,
 * iterationResponse marks the matching Sending step Finish, and iterationRequest queues the next
 * NonSending step's action through ShellService and advances the progress view model. When event
 * loading is on, AFFECTS, cached-event, PREVENTS and EVENTS steps are appended as earlier ones
 * finish, with paging while the server reports more. Once the list is complete, Stop unsubscribes
 * and Loaded is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmCross.Models;
using ArmCross.Utils.TimeUtils;
using ArmCross.ViewModels;

namespace ArmCross.Services.PreloaderService;
    public class PreloaderService : IService
    {
        /// <summary>
        /// Becomes true only after a completion path in iterationResponse has run.
        /// </summary>
        public bool HasLoaded { get; private set; } = false;
        /// <summary>
        /// Guards the finish block so collection and the Loaded event run once; it is set back to
        /// false right after Loaded returns.
        /// </summary>
        public bool CollectInProcess { get; private set; } = false;
        /// <summary>
        /// True when at least one handler is attached to Loaded, which Start arranges by
        /// subscribing DataService and ResponseService.
        /// </summary>
        public bool ExistBindersLoaded => Loaded != null;
        public bool HasReady { get; set; } = false;

        public event EventHandler Loaded;
        /// <summary>
        /// Ordered queue of load steps: steps are sent in list order, and later steps are appended
        /// to the end as earlier ones finish. The 100 is only an initial capacity.
        /// </summary>
        private List<LoaderItem> loadList = new List<LoaderItem>(100);
        /// <summary>
        /// Event id that event paging continues from. The EVENTS request lambdas read this field
        /// when they run, not when they are created, so a later change is seen by a step still
        /// waiting in the queue.
        /// </summary>
        private uint lastEvent = 0;

        /// <summary>
        /// Earliest and latest time among the events taken from the cache, filled by
        /// TryGetEventsFromCache; the earliest one bounds the PREVENTS requests.
        /// </summary>
        private uint firstEventTimeFromCache = 0, lastEventTimeFromCache = 0;

        public uint firstEventIdFromCache, lastEventIdFromCache;
        /// <summary>
        /// tryedGetEventsFromCache makes the cache read happen once per instance, since Start does
        /// not reset it. eventsFromCacheReceived is set only when the cache yields at least one
        /// event with Affect 0 and a class other than 4.
        /// </summary>
        private bool tryedGetEventsFromCache = false, eventsFromCacheReceived = false;
        /// <summary>
        /// Shown in the events progress label; nothing in this class changes it.
        /// </summary>
        public int loadedEventsCount = 0;

        /// <summary>
        /// Assigned outside this class. When an EVENTS response reports More, a non-null value
        /// becomes the new lastEvent and is cleared, which appends one more paged request; a null
        /// value lets a More result fall through as if it were the last page.
        /// </summary>
        public uint? lastEventId = null;
        private ArmCross.ViewModels.PreloaderWindowViewModel vm;

        /// <summary>
        /// Subscribes to responses before sending RolesQuery, so the ROLES_GET answer reaches the
        /// handler that builds loadList. Loaded handlers run in subscription order: DataService's
        /// runs before ResponseService's.
        /// </summary>
        public void Start(ArmCross.ViewModels.PreloaderWindowViewModel vm)
        {
            this.vm = vm;
            loadList.Clear();
            HasLoaded = false;
            CollectInProcess = false;
            lastEvent = 0;
            App.LogService.Print("Preloader start", canPrint: true);
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            Loaded += App.DataService.PreloaderService_Loaded;
            App.RequestService.RolesQuery();
            App.RequestService.OperatorDataGet("apperance");
            Loaded += App.ResponseService.PreloaderService_Loaded;
        }
        /// <summary>
        /// Detaches only the response handler; handlers attached to Loaded stay subscribed.
        /// </summary>
        public void Stop()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }

        /// <summary>
        /// A ROLES_GET answer first rebuilds loadList from App.DataService.Roles. Every response
        /// then goes through iterationResponse, which finishes a step and may append new ones, and
        /// then iterationRequest, which sends the next step. Exceptions are logged and not
        /// rethrown, so after one, this call sends no further request.
        /// </summary>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case "ROLES_GET":
                    {
                        // Rebuilding here discards any earlier list, so a second ROLES_GET
                        // restarts the plan.
                        initDataRequests(App.DataService.Roles);

                        break;
                    }
                }

                // The order matters: the answered step must be Finish before iterationRequest
                // looks for a moment when nothing is Sending.
                iterationResponse(response, packet);
                iterationRequest();
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
        }

        /// <summary>
        /// Appends a step whose Name is the API command used to match its response. TypeName, which
        /// picks the progress label and the event branches, defaults to that same command. Id and
        /// State are left at LoaderItem's defaults.
        /// </summary>
        private void AddLoaderTask(
            string apiCommand,
            Action requestAction,
            string typeName = null)
        {
            var loadItem = new LoaderItem
            {
                Name = apiCommand,
                TypeName = typeName == null ? apiCommand : typeName,
                Action = requestAction,
            };

            loadList.Add(loadItem);
        }

        /// <summary>
        /// Gives an id to the first step with this name that has none yet (Id 0), so several steps
        /// of one name, such as repeated EVENTS steps, receive ids in list order. An unknown name,
        /// or matching steps that all have ids, changes nothing.
        /// </summary>
        public void LoadItemSetId(
            string name,
            uint id)
        {
            var item = loadList.FirstOrDefault(o => o.Name.CompareTo(name) == 0 && o.Id == 0);
            if (item == null)
                return;

            item.Id = id;
        }

        /// <summary>
        /// True when roles are not loaded yet, or when the user has any of Operator, Officer,
        /// Engineer, HozOrgan, PoliceSquad, SquadDispatcher, CrmAdmin, NotDomainEngineer or
        /// SuperIXTEREN; the negated AND chain equals an OR of those flags. For example, a user
        /// with only Lawyer gets false and finishes through the plain all-Finish check at the end
        /// of iterationResponse.
        /// </summary>
        private bool canLoadEvents()
        {
            if (App.DataService.Roles == null) return true;
            else
                return !(
                    !App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator)
                    && !App.DataService.Roles.Roles.HasFlag(RolesEnum.Officer)
                    && !App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer)
                    && !App.DataService.Roles.Roles.HasFlag(RolesEnum.HozOrgan)
                    && !App.DataService.Roles.Roles.HasFlag(RolesEnum.PoliceSquad)
                    && !App.DataService.Roles.Roles.HasFlag(RolesEnum.SquadDispatcher)
                    && !App.DataService.Roles.Roles.HasFlag(RolesEnum.CrmAdmin)
                    && !App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer)) || App.DataService.Roles.Roles.HasFlag(RolesEnum.SuperIXTEREN);
        }

        /// <summary>
        /// Advances the load plan after one response by finishing the matching step, then either
        /// ending the load or appending the next event step. Each early return keeps later checks
        /// from appending a second step for the same response.
        /// </summary>
        private void iterationResponse(VallalinEmptyResponseModel response, string packet)
        {
            // Steps are matched by Name, not TypeName, and only while Sending, so AFFECTS and
            // PREVENTS steps, whose Name is EVENTS, are finished only by a response whose query is
            // EVENTS. A response with no Sending step of that name leaves stage null and finishes
            // nothing.
            var stage = loadList.FirstOrDefault(it =>
                it.Name == response.Query
                && it.State == LoaderItemState.Sending);

            // ROLES_GET is not a step in loadList; it only built the list, so nothing is finished
            // for it.
            if (response.Query == "ROLES_GET") return;
            
                if (stage != null)
                {
                    stage.Id = response.Id;
                    stage.State = LoaderItemState.Finish;
                }


                // Users allowed to load events take this branch and always return at its end, so
                // the all-Finish check below serves only the other users.
                if (canLoadEvents())
                {
                    // takeEvents chooses between two plans. Without it, the list already holds an
                    // AFFECTS step, and loading ends when the last step answers. With it, AFFECTS,
                    // cache and EVENTS steps are appended after the initial list finishes.
                    var takeEvents = App.ConfigurationService.App_TakeEvents;
                    // Completion is considered in only two cases. With takeEvents off, it waits
                    // for the response matching the last step's TypeName (DISTRICTS, the last step
                    // initDataRequests adds). With takeEvents on, it waits for an EVENTS response
                    // whose step has TypeName EVENTS. Because steps go out one at a time in list
                    // order, the last step answers after all earlier ones.
                    if (takeEvents == false && response.Query == loadList?.LastOrDefault()?.TypeName
                        || takeEvents == true && response.Query == "EVENTS" && stage?.TypeName == "EVENTS")
                    {
                        // A More result with a pending lastEventId appends another EVENTS page and
                        // returns before the finish check, because the new step is not yet Finish.
                        // Example: Events_HoursLimit 24 gives dt = now minus 24 hours, and
                        // lastEventId 5000 becomes lastEvent 5000 for the next request.
                        if ((EventsResultEnum)response.Result == EventsResultEnum.More && takeEvents)
                        {
                            if (lastEventId.HasValue)
                            {
                                lastEvent = lastEventId.Value;
                                lastEventId = null;
                                var dt = DateTime.Now.AddHours(-1 * App.ConfigurationService.Events_HoursLimit);
                                loadList.Add(new LoaderItem
                                {
                                    Id = 0,
                                    Name = "EVENTS",
                                    State = LoaderItemState.NonSending,
                                    TypeName = "EVENTS",
                                    Action = () => App.RequestService.EventsRequest(dt, lastEvent)
                                });
                                return;
                            }
                        }

                        // Both plans need every step to be Finish. With takeEvents there must also
                        // be an EVENTS-type step, so the finish cannot fire before events were
                        // requested.
                        if ((!takeEvents && loadList.All(it => it.State == LoaderItemState.Finish))
                            || (takeEvents && loadList.All(it => it.State == LoaderItemState.Finish)
                                && loadList.Any(i => i.TypeName == "EVENTS")))
                        {
                            // Keeps a nested call made while this block runs from repeating the
                            // finish.
                            if (!CollectInProcess)
                            {
                                CollectInProcess = true;
                                // CollectEvents runs only in the takeEvents plan, and before
                                // Loaded is raised.
                                if (takeEvents)
                                    App.DataService.CollectEvents();
                                vm.ValueProgress = 14;
                                App.LogService.Print("Preloader finish", canPrint: true);
                                // Stop runs before Loaded is raised, so responses caused by Loaded
                                // handlers no longer reach this handler.
                                Stop();
                                Loaded?.Invoke(this, EventArgs.Empty);
                                HasLoaded = true;
                                CollectInProcess = false;
                                return;
                            }
                        }
                    }

                    if (takeEvents)
                    {
                        // A response for a PREVENTS step, which covers events older than the
                        // cache, pages the same way. While More is reported and lastEventId is
                        // set, another PREVENTS step is appended, passing dt, the earliest cached
                        // time and lastEvent.
                        if (response.Query == "EVENTS" && stage?.TypeName == "PREVENTS")
                        {
                            if ((EventsResultEnum)response.Result == EventsResultEnum.More)
                            {
                                if (lastEventId.HasValue)
                                {
                                    lastEvent = lastEventId.Value;
                                    lastEventId = null;
                                    var dt = DateTime.Now.AddHours(-1 * App.ConfigurationService.Events_HoursLimit);
                                    loadList.Add(new LoaderItem
                                    {
                                        Id = 0,
                                        Name = "EVENTS",
                                        State = LoaderItemState.NonSending,
                                        TypeName = "PREVENTS",
                                        Action = () => App.RequestService.EventsRequest(dt, TimeUtils.UnixTimestampToDateTime(firstEventTimeFromCache, false), lastEvent)
                                    });
                                    return;
                                }
                            }

                        }

                        // Once the initial list is all Finish and has no AFFECTS step, one AFFECTS
                        // step (Name EVENTS) is appended. No return follows, but the next check
                        // then sees this new step unfinished and does nothing. Count > 0 keeps an
                        // empty list, for which All is true, from qualifying.
                        if (loadList.Count > 0 && loadList.All(o => o.State == LoaderItemState.Finish) &&
                            loadList.All(o => o.TypeName != "AFFECTS"))
                        {
                            loadList.Add(new LoaderItem
                            {
                                Id = 0,
                                Name = "EVENTS",
                                State = LoaderItemState.NonSending,
                                TypeName = "AFFECTS",
                                Action = () => App.RequestService.AffectsRequest()
                            });
                        }

                        // Reached after AFFECTS has finished, and again after each PREVENTS step
                        // finishes without paging. dt is computed here and captured by the
                        // appended step's lambda, so the time window is fixed when the step is
                        // added, not when it is sent.
                        if (loadList.Count > 0 && loadList.All(o => o.State == LoaderItemState.Finish) &&
                            loadList.Any(it => it.TypeName == "AFFECTS"))
                        {
                            var dt = DateTime.Now.AddHours(-1 * App.ConfigurationService.Events_HoursLimit);
                            // The cache is read only once. If it yields events, a PREVENTS step
                            // fetches from dt up to one second before the earliest cached time,
                            // lastEvent becomes the highest cached id, and the return defers the
                            // EVENTS step until the PREVENTS response. Example: an earliest cached
                            // time of 1000 gives an upper bound built from timestamp 999.
                            if (!tryedGetEventsFromCache)
                            {
                                TryGetEventsFromCache(dt);
                                if (eventsFromCacheReceived)
                                {
                                    loadList.Add(
                                        new LoaderItem
                                        {
                                            Id = 0,
                                            Name = "EVENTS",
                                            State = LoaderItemState.NonSending,
                                            TypeName = "PREVENTS",
                                            Action = () => App.RequestService.EventsRequest(dt, TimeUtils.UnixTimestampToDateTime(firstEventTimeFromCache - 1L, false))
                                        });
                                    lastEvent = lastEventIdFromCache;
                                    return;
                                }
                            }

                            if (!CollectInProcess)
                            {
                                // With no id to continue from, EVENTS asks for everything since
                                // dt. Otherwise it continues after lastEvent, which is either the
                                // highest cached id set above or an id taken during PREVENTS
                                // paging.
                                if (lastEvent == 0)
                                { 
                                    loadList.Add(new LoaderItem
                                    {
                                        Id = 0,
                                        Name = "EVENTS",
                                        State = LoaderItemState.NonSending,
                                        TypeName = "EVENTS",
                                        Action = () => App.RequestService.EventsRequest(dt)
                                    });
                                }
                                else
                                {
                                    loadList.Add(new LoaderItem
                                    {
                                        Id = 0,
                                        Name = "EVENTS",
                                        State = LoaderItemState.NonSending,
                                        TypeName = "EVENTS",
                                        Action = () => App.RequestService.EventsRequest(dt, lastEvent)
                                    });
                                }
                            }
                        }
                    }

                    return;
                }

                // Users who cannot load events finish once every step is Finish, without
                // CollectEvents or CollectInProcess; here HasLoaded is set before Loaded is
                // raised.
                if (loadList.All(it => it.State == LoaderItemState.Finish))
                {
                    HasLoaded = true;
                    Stop();
                    Loaded?.Invoke(this, EventArgs.Empty);
                }
        }

        /// <summary>
        /// Reads cached affects, and cached events in the window from startTime to now, converted
        /// to unix seconds and cast to uint.
        /// </summary>
        private void TryGetEventsFromCache(DateTime startTime)
        {
            // Set first, so the method runs once even if no events are found or a later line
            // throws.
            tryedGetEventsFromCache = true;
            var cachedAffects = App.CacheService.CacheController.GetAffectEvents();

            // tempArmEvents is replaced with a new list on every call, even when the cache holds
            // no events.
            App.DataService.tempArmEvents = new List<EventModel>();
            var cachedEvents = App.CacheService.CacheController.GetEvents((uint)TimeUtils.DateTimeToUnixTimestamp(startTime, false),
                  (uint)TimeUtils.DateTimeToUnixTimestamp(DateTime.Now, false));

            if (cachedEvents != null && cachedEvents.Length != 0)
            {
                var eventList = new List<EventModel>();

                // Only events with Affect 0 are used. Class 4 events go to tempArmEvents and the
                // rest to eventList, so only the non-class-4 ones set eventsFromCacheReceived and
                // the bounds.
                foreach (var ev in cachedEvents.Where(e => e.Affect == 0))
                {
                    if (ev.Class == 4)
                        App.DataService.tempArmEvents.Add(ev);
                    else
                        eventList.Add(ev);
                }

                // A cache holding only class 4 or affected events leaves eventsFromCacheReceived
                // false, and the flow goes straight to the EVENTS step.
                if (eventList != null && eventList.Count > 0)
                {
                    vm.LoadingProgress = string.Format(App.StringResourcesService["eventsFromCache"]);
                    eventsFromCacheReceived = true;
                    // Time bounds and id bounds are taken separately, so the earliest time and the
                    // lowest id may come from different events. The earliest time bounds PREVENTS,
                    // and the highest id becomes lastEvent.
                    firstEventTimeFromCache = eventList.Min(e => e.Time);
                    lastEventTimeFromCache = eventList.Max(e => e.Time);
                    firstEventIdFromCache = eventList.Min(e => e.Id);
                    lastEventIdFromCache = eventList.Max(e => e.Id);
                    App.DataService.FillEvents(eventList);
                }
            }

            // Cached affects are passed on whenever present, whether or not any events were found.
            if (cachedAffects != null && cachedAffects.Length != 0)
            {
                App.DataService.CompareAffectsFromCache(cachedAffects.ToList());
            }
        }

        /// <summary>
        /// Sends at most one step per call, and only when no step is Sending, so requests go out
        /// one at a time in list order. The chosen step is marked Sending before its action is
        /// queued.
        /// </summary>
        private void iterationRequest()
        {
            if (!loadList.Any(o => o.State == LoaderItemState.Sending)
                && loadList.Any(o => o.State == LoaderItemState.NonSending))
            {
                var it = loadList.FirstOrDefault(it => it.State == LoaderItemState.NonSending);
                it.State = LoaderItemState.Sending;
                // Known TypeNames update the progress text and add one to ValueProgress. Other
                // steps, such as SCHEDULES, ORGS, SCRIPTS_EXTRA or MALFUNCTIONS, are sent with no
                // progress change. PREVENTS and EVENTS share a label that shows loadedEventsCount.
                switch (it.TypeName)
                {
                    case "OPTIONS":
                        vm.LoadingProgress = App.StringResourcesService["serverConfigs"];
                        vm.ValueProgress++;
                        break;
                    case "OPERATORS":
                        vm.LoadingProgress = App.StringResourcesService["users"];
                        vm.ValueProgress++;
                        break;
                    case "DOMAINS":
                        vm.LoadingProgress = App.StringResourcesService["domains"];
                        vm.ValueProgress++;
                        break;
                    case "LOCALES":
                        vm.LoadingProgress = App.StringResourcesService["languages"];
                        vm.ValueProgress++;
                        break;
                    case "CONTRACTS":
                        vm.LoadingProgress = App.StringResourcesService["contracts"];
                        vm.ValueProgress++;
                        break;
                    case "CONTRACTORS":
                        vm.LoadingProgress = App.StringResourcesService["contragents"];
                        vm.ValueProgress++;
                        break;
                    case "CLUSTERS":
                        vm.LoadingProgress = App.StringResourcesService["clusters"];
                        vm.ValueProgress++;
                        break;
                    case "SITES":
                        vm.LoadingProgress = App.StringResourcesService["sites"];
                        vm.ValueProgress++;
                        break;
                    case "DEVICES":
                        vm.LoadingProgress = App.StringResourcesService["devices"];
                        vm.ValueProgress++;
                        break;
                    case "DEVICE_SITES":
                        vm.LoadingProgress = App.StringResourcesService["deviceSitesConnections"];
                        vm.ValueProgress++;
                        break;
                    case "AFFECTS":
                        vm.LoadingProgress = App.StringResourcesService["affects"];
                        vm.ValueProgress++;
                        break;
                    case "PREVENTS":
                    case "EVENTS":
                        vm.LoadingProgress = string.Format(App.StringResourcesService["eventsPcs"], loadedEventsCount);
                        vm.ValueProgress++;
                        break;
                    case "ALARMS":
                        vm.LoadingProgress = App.StringResourcesService["alarms"];
                        vm.ValueProgress++;
                        break;
                    case "ALARM_GUARDS":
                        vm.LoadingProgress = App.StringResourcesService["policeSquads"];
                        vm.ValueProgress++;
                        break;
                }

                // The action is handed to ShellService rather than called here, so the request is
                // made whenever ShellService runs it.
                App.ShellService.AddAction(it.Action);
            }
        }

        /// <summary>
        /// Rebuilds loadList from the role flags; steps will be sent in the order they are added
        /// below.
        /// </summary>
        private void initDataRequests(RolesModel model)
        {
            var roles = model.Roles;

            loadList.Clear();
            // OPTIONS and SCHEDULES come first, for every role.
            loadList.Add(new LoaderItem
            {
                State = LoaderItemState.NonSending,
                Id = 0,
                Name = "OPTIONS",
                TypeName = "OPTIONS",
                Action = () =>
                {
                    App.RequestService.OptionsRequest();
                },
            });
            
            loadList.Add(new LoaderItem
            {
                State = LoaderItemState.NonSending,
                Id = 0,
                Name = "SCHEDULES",
                TypeName = "SCHEDULES",
                Action = () =>
                {
                    App.RequestService.GetSchedules();
                },
            });  
            
            // ORGS is requested only for SuperAdmin.
            if (roles.HasFlag(RolesEnum.SuperAdmin))
            {
                loadList.Add(new LoaderItem
                {
                    State = LoaderItemState.NonSending,
                    Id = 0,
                    Name = "ORGS",
                    TypeName = "ORGS",
                    Action = () =>
                    {
                        App.RequestService.OrgsRequest();
                    },
                });      
                
                
            }

            if (roles.HasFlag(RolesEnum.Lawyer) || roles.HasFlag(RolesEnum.LawyerDom))
            {
                loadList.Add(new LoaderItem
                {
                    State = LoaderItemState.NonSending,
                    Id = 0,
                    Name = "CONTRACTORS",
                    TypeName = "CONTRACTORS",
                    Action = () =>
                    {
                        App.RequestService.ContractorsRequest();
                    },
                });
            }

            if (roles.HasFlag(RolesEnum.Lawyer) || roles.HasFlag(RolesEnum.LawyerDom) ||
                roles.HasFlag(RolesEnum.CrmAdmin) || roles.HasFlag(RolesEnum.Operator) ||
                roles.HasFlag(RolesEnum.PoliceSquad) || roles.HasFlag(RolesEnum.Officer) ||
                roles.HasFlag(RolesEnum.SquadDispatcher) || roles.HasFlag(RolesEnum.Engineer) || roles.HasFlag(RolesEnum.NotDomainEngineer))
            {
                loadList.Add(new LoaderItem
                {
                    State = LoaderItemState.NonSending,
                    Id = 0,
                    Name = "CONTRACTS",
                    TypeName = "CONTRACTS",
                    Action = () =>
                    {
                        App.RequestService.ContractsRequest();
                    },
                });
            }

            if (roles.HasFlag(RolesEnum.SuperAdmin) || roles.HasFlag(RolesEnum.OrgAdmin) ||
                roles.HasFlag(RolesEnum.DomainAdmin) ||
                roles.HasFlag(RolesEnum.CrmAdmin) || roles.HasFlag(RolesEnum.Operator) ||
                roles.HasFlag(RolesEnum.PoliceSquad) || roles.HasFlag(RolesEnum.Officer) ||
                roles.HasFlag(RolesEnum.SquadDispatcher))
            {
                loadList.Add(new LoaderItem
                {
                    State = LoaderItemState.NonSending,
                    Id = 0,
                    Name = "OPERATORS",
                    TypeName = "OPERATORS",
                    Action = () =>
                    {
                        App.RequestService.OperatorsRequest();
                    },
                });
            }

            // DOMAINS, CLUSTERS and LOCALES are requested for every role.
            loadList.Add(new LoaderItem
            {
                State = LoaderItemState.NonSending,
                Id = 0,
                Name = "DOMAINS",
                TypeName = "DOMAINS",
                Action = () =>
                {
                    App.RequestService.DomainsRequest();
                }
            });

            loadList.Add(new LoaderItem
            {
                State = LoaderItemState.NonSending,
                Id = 0,
                Name = "CLUSTERS",
                TypeName = "CLUSTERS",
                Action = () =>
                {
                    App.RequestService.ClustersRequest();
                },
            });

            loadList.Add(new LoaderItem
            {
                State = LoaderItemState.NonSending,
                Id = 0,
                Name = "LOCALES",
                TypeName = "LOCALES",
                Action = () =>
                {
                    App.RequestService.LocalesRequest();
                },
            });

            if (roles.HasFlag(RolesEnum.Engineer) || roles.HasFlag(RolesEnum.CrmAdmin) ||
                roles.HasFlag(RolesEnum.NotDomainEngineer) || roles.HasFlag(RolesEnum.Officer) ||
                roles.HasFlag(RolesEnum.Operator) || roles.HasFlag(RolesEnum.SquadDispatcher) ||
                roles.HasFlag(RolesEnum.PoliceSquad) || roles.HasFlag(RolesEnum.HozOrgan))
            {
                // DEVICE_SITES is queued ahead of DEVICES, so its response is handled first.
                loadList.Add(new LoaderItem
                {
                    State = LoaderItemState.NonSending,
                    Id = 0,
                    Name = "DEVICE_SITES",
                    TypeName = "DEVICE_SITES",
                    Action = () =>
                    {
                        App.RequestService.DeviceSitesRequest();

                    },
                });

                loadList.Add(new LoaderItem
                {
                    State = LoaderItemState.NonSending,
                    Id = 0,
                    Name = "DEVICES",
                    TypeName = "DEVICES",
                    Action = () =>
                    {
                        App.RequestService.DevicesRequest();
                    },
                });
            }

            if (roles.HasFlag(RolesEnum.Lawyer) || roles.HasFlag(RolesEnum.LawyerDom))
            {
                loadList.Add(new LoaderItem
                {
                    State = LoaderItemState.NonSending,
                    Id = 0,
                    Name = "CONTRACTS",
                    TypeName = "CONTRACTS",
                    Action = () =>
                    {
                        App.RequestService.ContractsRequest();
                    },
                });
            }

            if (roles.HasFlag(RolesEnum.Operator) || roles.HasFlag(RolesEnum.Officer)
                                                  || roles.HasFlag(RolesEnum.Engineer) ||
                                                  roles.HasFlag(RolesEnum.LawyerDom) ||
                                                  roles.HasFlag(RolesEnum.SquadDispatcher)
                                                  || roles.HasFlag(RolesEnum.PoliceSquad) || roles.HasFlag(RolesEnum.CrmAdmin)
                                                  || roles.HasFlag(RolesEnum.Lawyer) || roles.HasFlag(RolesEnum.NotDomainEngineer) || roles.HasFlag(RolesEnum.SuperIXTEREN)
                                                  || roles.HasFlag(RolesEnum.HozOrgan))
            {
                loadList.Add(new LoaderItem
                {
                    State = LoaderItemState.NonSending,
                    Id = 0,
                    Name = "SITES",
                    TypeName = "SITES",
                    Action = () =>
                    {
                        App.RequestService.SitesRequest();
                    },
                });

                loadList.Add(new LoaderItem
                {
                    State = LoaderItemState.NonSending,
                    Id = 0,
                    Name = "SCRIPTS_EXTRA",
                    TypeName = "SCRIPTS_EXTRA",
                    Action = () =>
                    {
                        App.RequestService.ScriptsExtraRequest();
                    },
                });
            }

            if (roles.HasFlag(RolesEnum.Officer) || roles.HasFlag(RolesEnum.Operator)
                                                  || roles.HasFlag(RolesEnum.SquadDispatcher) || roles.HasFlag(RolesEnum.PoliceSquad))
            {
                loadList.Add(new LoaderItem
                {
                    State = LoaderItemState.NonSending,
                    Id = 0,
                    Name = "ALARMS",
                    TypeName = "ALARMS",
                    Action = () =>
                    {
                        App.RequestService.AlarmsRequest();
                    },
                });
            }

            // With takeEvents off, AFFECTS is part of the initial list; with it on,
            // iterationResponse appends AFFECTS after this list has finished.
            if (!App.ConfigurationService.App_TakeEvents)
            {
                loadList.Add(new LoaderItem
                {
                    Id = 0,
                    Name = "EVENTS",
                    State = LoaderItemState.NonSending,
                    TypeName = "AFFECTS",
                    Action = () => App.RequestService.AffectsRequest()
                });
            }

            // MALFUNCTIONS needs both the Operator role and the configuration switch.
            if (roles.HasFlag(RolesEnum.Operator) && App.ConfigurationService.Malfunction_UseMalfManager)
            {
                loadList.Add(new LoaderItem
                {
                    State = LoaderItemState.NonSending,
                    Id = 0,
                    Name = "MALFUNCTIONS",
                    TypeName = "MALFUNCTIONS",
                    Action = () =>
                    {
                        App.RequestService.MalfunctionsRequest();
                    },
                });
            }

            if (roles.HasFlag(RolesEnum.SquadDispatcher) || roles.HasFlag(RolesEnum.Officer))
            {
                // This and the following steps leave State and Id at LoaderItem's defaults, as
                // AddLoaderTask does.
                loadList.Add(new LoaderItem
                {
                    Name = "ALARM_GUARDS",
                    TypeName = "ALARM_GUARDS",
                    Action = () =>
                    {
                        App.RequestService.AlarmGuardsRequest();
                    },
                });
            }

            if (roles.HasFlag(RolesEnum.DomainAdmin) ||
                roles.HasFlag(RolesEnum.Engineer))
            {
                loadList.Add(new LoaderItem
                {
                    Name = "IV_GET_RELATIONS",
                    TypeName = "IV_GET_RELATIONS",
                    Action = () =>
                    {
                        App.RequestService.GetRelations();
                    },
                });       
                
            }

            loadList.Add(new LoaderItem
            {
                Name = "DIRECTORY_TYPES",
                TypeName = "DIRECTORY_TYPES",
                Action = () => App.RequestService.DirectoryTypes()
            });

            // ALARM_CLOSE_REASONS is requested for every role except SuperAdmin.
            if (!roles.HasFlag(RolesEnum.SuperAdmin))
            {
                loadList.Add(new LoaderItem
                {
                    Name = "ALARM_CLOSE_REASONS",
                    TypeName = "ALARM_CLOSE_REASONS",
                    Action = () =>
                    {
                        App.RequestService.ReasonsRequest();
                    },
                });
            }

            if (roles.HasFlag(RolesEnum.SuperAdmin))
            {
                // SuperAdmin also gets LOCALES_ALL and DIRECTORY_ALL, each with TypeName equal to
                // its command.
                AddLoaderTask("LOCALES_ALL", () => App.RequestService.LocalesAll());
                AddLoaderTask("DIRECTORY_ALL", () => App.RequestService.DirectoryResources());
            }

            // DIRECTORY is skipped for SuperAdmin and SuperIXTEREN.
            if (!roles.HasFlag(RolesEnum.SuperAdmin) && !roles.HasFlag(RolesEnum.SuperIXTEREN))
            {
                loadList.Add(new LoaderItem
                {
                    Name = "DIRECTORY",
                    TypeName = "DIRECTORY",
                    Action = () => App.RequestService.Directory()
                });
            }
            
            // DISTRICTS is added last for every role; adding a step after it changes which
            // response the takeEvents-off finish check waits for.
            loadList.Add(new LoaderItem
            {
                Name = "DISTRICTS",
                TypeName = "DISTRICTS",
                Action = () => App.RequestService.DistrictsRequest()
            });
        }
    }
