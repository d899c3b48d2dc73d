/*
 * Turns client operations into numbered JSON request packets and hands them to App.NetService for
 * sending. A typical method advances the shared numberPackets counter, wraps a payload (schema
 * object, anonymous object or dictionary) with that number and a command name in a request
 * envelope, serializes it with Newtonsoft.Json, sends it and returns the number so the caller can
 * match the reply. Commands without a payload go through EmptyRequest and an empty-request
 * envelope instead. Some methods also mark their command name as pending in loadedRequests before
 * sending. Optional fields are left out of dictionary payloads by sentinel checks such as null, 0,
 * -1 or blank strings, so the server only sees the keys the caller set. AnyRequest bypasses
 * numbering and envelopes and sends its string unchanged.
 */
using Dozor.Client.RequestsSchemes.ContractorsSchemes;
using Dozor.Client.RequestsSchemes.ContractsSchemes;
using Dozor.Client.ReviewsScheme;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ArmCross.Models;
using Dozor.Client.RequestsSchemes;
using Dozor.Client.RequestsSchemes.LocationScheme;
using Dozor.Client.RequestsSchemes.MalfunctionsScheme;
using Dozor.Client.RequestsSchemes.ReportSchemes;
using DozorRequestModel = ArmCross.Models.DozorRequestModel;

namespace ArmCross.Services.RequestService
{
    /// <summary>
    /// The instance has no connection of its own: all output goes through App.NetService.Send. Its
    /// only state is the packet counter, the pending-command dictionary and the HasReady flag. Each
    /// request method is independent, so callers may invoke them in any order; the only link
    /// between calls is the shared counter, which makes every envelope's number one higher than the
    /// one before it.
    /// </summary>
    public class RequestService : IService, IRequestService
    {
        /// <summary>
        /// Pending state per command name: false means a request with that name was sent and is
        /// waiting, and true means it was marked finished. Keys are command names, not packet
        /// numbers, so two outstanding requests of the same command (two OPERATOR_SET calls, for
        /// instance) share one entry, and the second call resets it to false. Only methods that
        /// call startRequest, directly or through EmptyRequest, create or reset entries; everything
        /// sent through DataRequest or without startRequest leaves the dictionary untouched.
        /// </summary>
        private Dictionary<string, bool> loadedRequests = new Dictionary<string, bool>();

        /// <summary>
        /// Puts the command into the pending state. The first call adds the key; a later call
        /// overwrites an earlier true, so a repeated request reads as pending again rather than as
        /// already finished.
        /// </summary>
        private void startRequest(String request)
        {
            if (this.loadedRequests.ContainsKey(request))
                this.loadedRequests[request] = false;
            else
                this.loadedRequests.Add(request, false);
        }

        /// <summary>
        /// Marks a tracked command as finished: when the command already has an entry, its flag is
        /// set to true in place.
        /// </summary>
        private void finishRequest(String request)
        {
            if (this.loadedRequests.ContainsKey(request))
                this.loadedRequests[request] = true;
            else
            if (this.loadedRequests.ContainsKey("AFFECTS"))
                this.loadedRequests["AFFECTS"] = true;
            else
                this.loadedRequests.Add(request, true);
        }

        /// <summary>
        /// Sequence number shared by every numbered request. It starts at 0 and each request
        /// increments it before building its envelope, so the first packet goes out as 1, the
        /// second as 2, and the value a method returns is the one written into its packet. Being a
        /// UInt32, it would wrap from 4294967295 back to 0 under C#'s default unchecked arithmetic.
        /// </summary>
        private UInt32 numberPackets = 0;
        /// <summary>
        /// Readiness flag for whoever hosts the service: false until the constructor runs, true
        /// afterwards, and false again after Stop.
        /// </summary>
        public bool HasReady { get; set; } = false;

        /// <summary>
        /// No connection or handshake happens at construction; the service just marks itself ready,
        /// since sending is delegated to App.NetService.
        /// </summary>
        public RequestService() => HasReady = true;
       
        /// <summary>
        /// Only the flag changes here: numberPackets and loadedRequests keep their values, so if
        /// the instance is used again, numbering continues from where it stopped.
        /// </summary>
        public void Stop()
        {
            HasReady = false;
        }

        /// <summary>
        /// The caller's object is serialized as-is as the SCHEDULE_ADD data, so its shape must
        /// already match the server's fields. The UInt32 counter is widened to long for the return
        /// value without loss.
        /// </summary>
        public long AddSchedulePeriods(object req)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(req, numberPackets, "SCHEDULE_ADD");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Sends a fire_cancel device command nested under command, with time fixed at 0. With the
        /// default zone, CancelFire(5, 2) yields the data {device_id:5,
        /// command:{fire_cancel:{section:2, zone:0}}, time:0} inside a COMMAND_SET envelope. Unlike
        /// the COMMAND_SET helpers further down, this method does not mark COMMAND_SET as pending.
        /// </summary>
        public long CancelFire(uint deviceId, uint sectionId, uint zoneId = 0)
        {
            numberPackets++;
            var schema = new
            {
                device_id = deviceId,
                command = new { fire_cancel = new { section = sectionId, zone = zoneId } },
                time = 0
            };
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "COMMAND_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Goes through DataRequest, so the LOCATION_GET packet is numbered but not tracked. Its
        /// packet number is dropped here, so this call leaves the caller nothing to match the reply
        /// against.
        /// </summary>
        internal void GetLocation(uint id)
        {
            DataRequest("LOCATION_GET", new LocationUserIdSchema(id));
        }

        /// <summary>
        /// The dictionary becomes the data object verbatim: each key is written as a JSON property,
        /// so the caller decides the exact SCHEDULE_ZONE_ASSIGN fields. The number is returned as
        /// long, like AddSchedulePeriods.
        /// </summary>
        internal long SetSchedule(Dictionary<string, object> dict)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(dict, numberPackets, "SCHEDULE_ZONE_ASSIGN");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// ROLES_GET is numbered and marked pending by EmptyRequest, but the returned number is
        /// discarded, so the reply can only be recognised by its command name.
        /// </summary>
        public void RolesQuery()
        {
            EmptyRequest("ROLES_GET");
        }

        /// <summary>
        /// Sends SITE_DELEGATES without touching loadedRequests. GetSiteDelegates further down
        /// sends the same command and payload type but does mark it pending, so the two are
        /// interchangeable on the wire and differ only in tracking.
        /// </summary>
        public uint RequestSiteDelegates(int siteId)
        {
            numberPackets++;

            SiteIdSchema schema = new SiteIdSchema(siteId);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "SITE_DELEGATES");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Site id and note text travel together in one NOTE_SET schema. The note is passed through
        /// unchanged, with no blank check, and the command is not tracked.
        /// </summary>
        public uint RequestNoteSet(int siteId, string siteNote)
        {
            numberPackets++;

            SiteNoteSetSchema schema = new SiteNoteSetSchema(siteId, siteNote);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "NOTE_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }
        
        /// <summary>
        /// Shared path for commands without a payload. The steps run in this order: number, build
        /// the empty envelope, serialize, mark the command pending, send. Because startRequest runs
        /// before Send, the false entry is already in place when the packet leaves. Every one-line
        /// method below that passes only a command name comes through here, so all of them are
        /// tracked under that name.
        /// </summary>
        private uint EmptyRequest(String apiCommand)
        {
            this.numberPackets++;
            DozorEmptyRequestModel dozorModel =
                new DozorEmptyRequestModel(this.numberPackets, apiCommand);

            var outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            startRequest(apiCommand);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Payload counterpart of EmptyRequest: the data object is wrapped with the next number
        /// under apiCommand and sent. There is no startRequest call, so commands sent this way
        /// never get an entry in loadedRequests.
        /// </summary>
        private uint DataRequest(String apiCommand, object data)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(data, this.numberPackets, apiCommand);

            var outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);

            return numberPackets;
        }

        /// <summary>
        /// These one-line list queries all go through EmptyRequest: each is numbered, marked
        /// pending under its own command name, sent, and returns the number for matching the reply.
        /// </summary>
        public UInt32 OperatorsRequest() => EmptyRequest("OPERATORS");

        public UInt32 DomainsRequest() => EmptyRequest("DOMAINS");

        public UInt32 ClustersRequest() => EmptyRequest("CLUSTERS");

        public UInt32 LocalesRequest() => EmptyRequest("LOCALES");

        public UInt32 DistrictsRequest() => EmptyRequest("DISTRICTS");

        public UInt32 SitesRequest() => EmptyRequest("SITES");

        public UInt32 ScriptsExtraRequest() => EmptyRequest("SCRIPTS_EXTRA");

        /// <summary>
        /// The caller's text is sent exactly as given. No envelope is built and numberPackets is
        /// neither advanced nor read, so the string must already carry whatever packet number the
        /// server needs. Nothing is returned to match a reply with.
        /// </summary>
        public void AnyRequest(String request)
        {
            App.NetService.Send(request);
        }

        /// <summary>
        /// Requests one alarm by id under ALARM. It uses the same AlarmSchema that AlarmEvents
        /// sends under ALARM_EVENTS, so both carry the same payload shape for the same id.
        /// </summary>
        public UInt32 AlarmRequest(Int32 alarm_id)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new ArmCross.RequestsSchemes.AlarmScheme.AlarmSchema(alarm_id), this.numberPackets, "ALARM");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Alarm, device, option, organisation and contract list queries; like the group above,
        /// each is numbered and tracked through EmptyRequest.
        /// </summary>
        public UInt32 AlarmsRequest() => EmptyRequest("ALARMS");

        public UInt32 AlarmGuardsRequest() => EmptyRequest("ALARM_GUARDS");

        public UInt32 ReasonsRequest() => EmptyRequest("ALARM_CLOSE_REASONS");

        public UInt32 MalfunctionsRequest() => EmptyRequest("MALFUNCTIONS");

        public UInt32 DevicesRequest() => EmptyRequest("DEVICES");

        public UInt32 DeviceSitesRequest() => EmptyRequest("DEVICE_SITES");

        public UInt32 OptionsRequest() => EmptyRequest("OPTIONS");

        public UInt32 OrgsRequest() => EmptyRequest("ORGS");

        /// <summary>
        /// Single-organisation lookup goes through DataRequest with the id wrapped in OrgSchema, so
        /// unlike the ORGS list query it is not tracked.
        /// </summary>
        public UInt32 OrgRequest(UInt32 org_id) => DataRequest("ORG", new OrgSchema(org_id));

        public UInt32 ContractorsRequest() => EmptyRequest("CONTRACTORS");
        
        public UInt32 ContractsRequest() => EmptyRequest("CONTRACTS");

        /// <summary>
        /// OPERATOR_SAFE_SESSION carries no payload, so EmptyRequest sends it and marks it pending;
        /// the returned number identifies the reply.
        /// </summary>
        public UInt32 GetWebToken() => EmptyRequest("OPERATOR_SAFE_SESSION");

        /// <summary>
        /// Looks up one reference entry by id. _name selects the reference kind and defaults to
        /// "command", so SingleReferenceRequest(12) asks for entry 12 of the "command" kind under
        /// REFERENCE. The command is not tracked.
        /// </summary>
        public UInt32 SingleReferenceRequest(Int32 _id, String _name = "command")
        {
            this.numberPackets++;
            var schema = new ReferenceSchema(_name, _id);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "REFERENCE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Batch form of SingleReferenceRequest: every id in the list goes out in a single
        /// REFERENCES packet, all under the same _name. ReferencesRequest further down also sends
        /// REFERENCES, built from a typed model and tracked.
        /// </summary>
        public UInt32 MultipleReferenceRequest(List<Int32> _identificators, String _name = "command")
        {
            this.numberPackets++;
            var schema = new MultipleReferenceSchema(_name, _identificators);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "REFERENCES");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return this.numberPackets++;
        }

        /// <summary>
        /// Removes a site's delegation to one domain in a single DELEGATE_REVOKE packet. The site
        /// id is signed and the domain id unsigned, matching the schema constructor.
        /// </summary>
        internal uint RequestSiteDelegationRevoke(int siteId, uint domainId)
        {
            numberPackets++;
            
            SiteDelegationRevokeSchema schema = new SiteDelegationRevokeSchema(siteId, domainId);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets,
                "DELEGATE_REVOKE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Fetches one site by id; the same SiteIdSchema is used by RequestSiteDelegates,
        /// GetSiteDelegates and GetDelegatedSiteUsers.
        /// </summary>
        public UInt32 SiteRequest(Int32 site_id)
        {
            this.numberPackets++;
            var schema = new SiteIdSchema(site_id);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "SITE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Sends EVENTS with an AffectsSchema built from 1. The EVENTS command is also used by the
        /// three EventsRequest overloads, so the command name alone does not identify this reply;
        /// the number stored in App.ShellService.requestingAffects is what distinguishes it.
        /// </summary>
        public uint AffectsRequest()
        {
            numberPackets++;
            AffectsSchema schema = new AffectsSchema(1);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "EVENTS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.ShellService.requestingAffects = numberPackets; // known before its reply can come (the NetService thread handles it)
            App.NetService.Send(outString);
            return numberPackets;
        }
        
        /// <summary>
        /// Opens a review for a device with the comment passed through unchanged; no blank
        /// normalisation is done here, unlike ReviewClose.
        /// </summary>
        public uint ReviewOpen(int _device_id, string _comment)
        {
            numberPackets++;
            ReviewOpenSchema schema = new ReviewOpenSchema(_device_id, _comment);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "REVIEW_OPEN");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// comment and extra default to empty strings and are handed to the schema as they are,
        /// unlike AlarmClose, which drops a blank extra from the payload.
        /// </summary>
        public uint AlarmOpen(int _alarm_id, string _comment = "", string _extra = "")
        {
            numberPackets++;
            AlarmOpenSchema schema = new AlarmOpenSchema(_alarm_id, _comment, _extra);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "ALARM_OPEN");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Builds the ALARM_CLOSE payload as a dictionary so optional keys can be left out.
        /// alarm_id, success (filled from level) and comment are always present, even when comment
        /// is empty. For example, AlarmClose(7, 1, "ok", 3) sends {alarm_id:7, success:1,
        /// comment:"ok", to_pass:3}, with no extra key.
        /// </summary>
        public uint AlarmClose(int alarmId, int level, string comment = "", int passed_to = -1, string extraData = "")
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            schema.Add("alarm_id", alarmId);
            schema.Add("success", level);
            schema.Add("comment", comment);
            // -1 is the "not passed on" sentinel; any other value, 0 included, adds to_pass.
            if (passed_to != -1)
                schema.Add("to_pass", passed_to);

            // Null, empty and whitespace-only extra data are all treated as absent, so the key
            // only appears when it has visible content.
            if (!String.IsNullOrWhiteSpace(extraData))
                schema.Add("extra", extraData);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "ALARM_CLOSE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Asks for the event history of one alarm, reusing the AlarmSchema id wrapper from
        /// AlarmRequest.
        /// </summary>
        public uint AlarmEvents(int alarmId)
        {
            numberPackets++;
            var schema = new ArmCross.RequestsSchemes.AlarmScheme.AlarmSchema(alarmId);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "ALARM_EVENTS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// id is always sent; comment is added only when it has visible characters, so null, "" and
        /// "  " all produce just {id}.
        /// </summary>
        public uint MalfunctionOpen(uint malfId, string comment = null)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            schema.Add("id", malfId);
            if (!string.IsNullOrWhiteSpace(comment))
                schema.Add("comment", comment);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "MALFUNCTION_OPEN");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Same blank-comment rule as MalfunctionOpen. The action enum value goes into the
        /// dictionary as is, and Newtonsoft.Json serializes it together with the id.
        /// </summary>
        public uint MalfunctionClose(uint malfId, MalfunctionActionEnum action, string comment = null)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            schema.Add("id", malfId);
            schema.Add("action", action);
            if (!string.IsNullOrWhiteSpace(comment))
                schema.Add("comment", comment);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "MALFUNCTION_CLOSE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Builds a filter in which every argument is optional. For start, limit, delegated and
        /// deviceId, both null and -1 mean "leave out"; active is left out only when null, so an
        /// explicit -1 is sent. For example, GetMalfunctionsReport(limit: 50, deviceId: -1) sends
        /// only {limit:50}, and a call with no arguments sends an empty object.
        /// </summary>
        public uint GetMalfunctionsReport(DateTime? dtmin = null, DateTime? dtmax = null, 
            int? start = null, int? limit = null, int? delegated = null, 
            int? deviceId = null, int? active = null)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            // Each bound is converted to a Unix timestamp (long) and then cast to UInt32, so tmin
            // and tmax are written as unsigned numbers; an absent date simply omits its key.
            if (dtmin != null)
                schema.Add("tmin", (UInt32) Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp((DateTime)dtmin, false));

            if (dtmax != null)
                schema.Add("tmax", (UInt32)Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp((DateTime)dtmax, false));
            
            if (start != null && start != -1)
                schema.Add("start", start);

            if (limit != null && limit != -1)
                schema.Add("limit", limit);

            if (delegated != null && delegated != -1)
                schema.Add("delegated", delegated);

            if (deviceId != null && deviceId != -1)
                schema.Add("device_id", deviceId);

            // No -1 check here, unlike the four filters above: any non-null active value, -1
            // included, is sent.
            if (active != null)
                schema.Add("active", active);


            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "REPORT_MALFUNCTIONS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// device_id is mandatory and always sent; the time bounds follow the same null-means-omit
        /// and UInt32 cast rules as GetMalfunctionsReport.
        /// </summary>
        public uint GetMalfunctionsActivities(uint deviceId, DateTime? dtmin = null, DateTime? dtmax = null)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            schema.Add("device_id", deviceId);

            if (dtmin != null)
                schema.Add("tmin", (UInt32)Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp((DateTime)dtmin, false));

            if (dtmax != null)
                schema.Add("tmax", (UInt32)Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp((DateTime)dtmax, false));

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "MALFUNCTIONS_ACTIVITIES");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Event history for one malfunction, keyed by its id in MalfunctionIdSchema.
        /// </summary>
        public uint GetMalfunctionEvents(UInt32 malfId)
        {
            numberPackets++;
            var schema = new MalfunctionIdSchema(malfId);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "MALFUNCTION_EVENTS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// The roles enum is passed to the schema as its underlying int value, so the server
        /// receives a number rather than the enum name.
        /// </summary>
        public uint OperatorsByDevice(int deviceId, RolesEnum roles)
        {
            this.numberPackets++;
            OperatorByDeviceSchema schema = new OperatorByDeviceSchema(deviceId, (int) roles);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "OPERATORS_BY_DEVICE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }
        
        /// <summary>
        /// Null or whitespace comments are normalised to String.Empty before the schema is built,
        /// so the comment is always sent as a string, never null. ReviewClose(4, 2) sends
        /// ReviewCloseSchema(4, 2, ""), while ReviewClose(4, 2, "x", 9) sends the squad variant
        /// with squad 9.
        /// </summary>
        public uint ReviewClose(int _reviewId, int _level, string _comment = "", int _squadId = -1)
        {
            numberPackets++;
            if (string.IsNullOrWhiteSpace(_comment))
                _comment = String.Empty;

            object schema;
            // -1 means "no squad"; any other id, 0 included, selects the schema that carries the
            // squad field.
            if (_squadId != -1)
                schema = new ReviewCloseWithSquadSchema(_reviewId, _level, _comment, _squadId);
            else
                schema = new ReviewCloseSchema(_reviewId, _level, _comment);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "REVIEW_CLOSE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// The default deviceId of 0 is passed into the schema unchanged; the method itself gives 0
        /// no special meaning.
        /// </summary>
        public uint ReviewsRequest(Int32 deviceId = 0)
        {
            this.numberPackets++;
            ReviewsSchema schema = new ReviewsSchema(deviceId);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "REVIEWS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Drives a relay output through COMMAND_SET using RelaySchema; time defaults to 0. Unlike
        /// the zone and user COMMAND_SET helpers below, it does not mark COMMAND_SET as pending.
        /// </summary>
        internal uint Relay(uint device, uint section, uint zone, int state, int time = 0)
        {
            numberPackets++;

            RelaySchema schema = new RelaySchema(device, section, zone, state, time);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "COMMAND_SET");

            var outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);

            return numberPackets;
        }

        /// <summary>
        /// Review history for a device from the given time value, which is passed straight into the
        /// schema without conversion.
        /// </summary>
        public uint ReviewHistory(int deviceId, int time)
        {
            this.numberPackets++;
            ReviewHistorySchema schema = new ReviewHistorySchema(deviceId, time);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "REVIEW_HIST");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// A null endTime selects the start-only schema; otherwise both bounds are converted to
        /// Unix timestamps and the start/end schema is used. The trailing 0 is passed unchanged to
        /// whichever schema is chosen. None of the EventsRequest overloads is tracked.
        /// </summary>
        public uint EventsRequest(DateTime startTime, DateTime? endTime = null)
        {
            this.numberPackets++;

            object schema = null;
            if ( endTime == null )
                schema = new EventsWithStartSchema(Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp(startTime, false), 0);
            else
                schema = new EventsWithStartEndSchema(Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp(startTime, false),
                    Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp((DateTime)endTime, false), 0);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "EVENTS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Start-time filter plus the extra start value, which goes into the schema as its second
        /// argument alongside the same trailing 0.
        /// </summary>
        public uint EventsRequest(DateTime startTime, UInt32 start)
        {
            this.numberPackets++;

            EventsWithStartAndStartIndexSchema schema =
                new EventsWithStartAndStartIndexSchema(Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp(startTime, false), start, 0);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "EVENTS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Both time bounds plus the start value; the timestamps are converted the same way as in
        /// the other overloads.
        /// </summary>
        public uint EventsRequest(DateTime startTime, DateTime endTime, UInt32 start)
        {
            this.numberPackets++;
            
            EventsWithStartEndAndStartIndexSchema schema =
                new EventsWithStartEndAndStartIndexSchema(
                    Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp(startTime, false),
                    Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp(endTime, false),
                    start, 0);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "EVENTS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Tracked REFERENCES request built from a ReferenceType and an id array via
        /// ReferencesModel. Here the pending mark is set before serialization rather than after,
        /// but either way it comes before Send.
        /// </summary>
        public uint ReferencesRequest(ReferenceService.ReferenceType type, int[] data)
        {
            this.numberPackets++;
            var referenceSchema = new Models.ReferencesModel.ReferencesModel(type, data);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(referenceSchema, this.numberPackets, "REFERENCES");

            this.startRequest("REFERENCES");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// The whole SiteModel is serialized as the SITE_SET data, so the fields sent are whatever
        /// that model exposes to Newtonsoft.Json.
        /// </summary>
        public uint SetSite(SiteModel site)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(site, this.numberPackets, "SITE_SET");

            this.startRequest("SITE_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// The site id travels in SiteGetSchemeSchema; DeleteSite and GetFiles reuse that same
        /// schema for SITE_DEL and FILES.
        /// </summary>
        public uint GetSiteScheme(int siteId)
        {
            this.numberPackets++;
            SiteGetSchemeSchema schema = new SiteGetSchemeSchema(siteId);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "SITE_PLAN_GET");

            this.startRequest("SITE_PLAN_GET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Produces the same SCHEDULE_PERIODS packet as GetSchedulePeriods further down, differing
        /// only in taking a signed id; both mark the same pending key.
        /// </summary>
        public uint RequestSchedulePeriods(int scheduleId)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { schedule_id = scheduleId }, this.numberPackets, "SCHEDULE_PERIODS");

            this.startRequest("SCHEDULE_PERIODS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Only site.Id is taken from the model, wrapped in the same schema as GetSiteScheme, and
        /// sent as SITE_DEL.
        /// </summary>
        public uint DeleteSite(SiteModel site)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new SiteGetSchemeSchema(site.Id), this.numberPackets, "SITE_DEL");

            this.startRequest("SITE_DEL");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Raises a panic for one device through DeviceIdSchema under SEND_PANIC, marked pending
        /// before sending.
        /// </summary>
        public uint SendPanic(uint deviceId)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Dozor.Client.RequestsSchemes.DeviceIdSchema(deviceId),
                    this.numberPackets, "SEND_PANIC");

            this.startRequest("SEND_PANIC");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Asks for a new delegation code for the site under DELEGATE_NEW. It is not tracked, so
        /// the caller matches the reply by the returned number.
        /// </summary>
        public uint GetDelegationCode(SiteModel site)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new SiteIdSchema(site.Id), this.numberPackets, "DELEGATE_NEW");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Presents a delegation code under DELEGATE_REQ, the counterpart of GetDelegationCode; the
        /// code string is sent unchanged.
        /// </summary>
        public uint DelegateRequest(string code)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { code = code }, this.numberPackets, "DELEGATE_REQ");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// The whole UserModel goes out as OPERATOR_SET data. EditGBR and ChangeUserActivity send
        /// the same command with smaller anonymous payloads, and all three share one pending key.
        /// </summary>
        public uint AddUser(UserModel user)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(user, this.numberPackets, "OPERATOR_SET");

            this.startRequest("OPERATOR_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Edits an operator record through OPERATOR_SET. A null password selects the payload
        /// without a password property; any other value, the empty string included, is sent, so
        /// EditGBR(…, password: "") still writes "password":"".
        /// </summary>
        public uint EditGBR(uint id, string name, string login, ulong phone, string contacts, bool active, string password = null)
        {
            this.numberPackets++;
            string outString;
            if (password == null)
                outString = Newtonsoft.Json.JsonConvert.SerializeObject(
                    new DozorRequestModel.DozorDataRequestModel(new { id, name, login, phone, contacts, active },
                        this.numberPackets, "OPERATOR_SET"));
            else
                outString = Newtonsoft.Json.JsonConvert.SerializeObject(
                    new DozorRequestModel.DozorDataRequestModel(new { id, name, login, phone, contacts, active, password },
                        this.numberPackets, "OPERATOR_SET"));

            this.startRequest("OPERATOR_SET");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Sends only id and active, so other operator fields are absent from this OPERATOR_SET
        /// payload.
        /// </summary>
        public uint ChangeUserActivity(uint id, bool active)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { id, active }, this.numberPackets, "OPERATOR_SET");

            this.startRequest("OPERATOR_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// A DomainId of 0 is treated as "no domain": the payload is then just {id}; any other
        /// value adds domain_id.
        /// </summary>
        public uint DeleteUser(UserModel user)
        {
            this.numberPackets++;
            uint? domainId = null;
            if (user.DomainId != 0)
                domainId = user.DomainId;

            object schema;
            if (domainId != null)
                schema = new { id = user.Id, domain_id = domainId };
            else
                schema = new { id = user.Id };

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "OPERATOR_DEL");

            this.startRequest("OPERATOR_DEL");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Claims a device by account and PIN into a cluster, with no domain_id; pinCode is written
        /// under the key pin. The overload below adds domain_id; both mark DEVICE_ASSIGN_DOMAIN
        /// pending.
        /// </summary>
        public uint AssignDeviceToDomain(long account, int pinCode, uint clusterId)
        {
            this.numberPackets++;
            var schema = new { account, pin = pinCode, cluster_id = clusterId };
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "DEVICE_ASSIGN_DOMAIN");

            this.startRequest("DEVICE_ASSIGN_DOMAIN");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Same as the overload above, plus an explicit domain_id.
        /// </summary>
        public uint AssignDeviceToDomain(long account, int pinCode, uint clusterId, uint domainId)
        {
            this.numberPackets++;
            var schema = new { account, pin = pinCode, cluster_id = clusterId, domain_id = domainId };
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "DEVICE_ASSIGN_DOMAIN");

            this.startRequest("DEVICE_ASSIGN_DOMAIN");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// cmd is serialized to a JSON string first, and that string becomes the command property.
        /// In the final packet, command is therefore a quoted, escaped JSON string rather than a
        /// nested object as in SetDeviceZone or DelDeviceUser. No time field is added here.
        /// </summary>
        public uint DeviceCommand(uint deviceId, object cmd)
        {
            this.numberPackets++;
            string command = Newtonsoft.Json.JsonConvert.SerializeObject(cmd);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { device_id = deviceId, command }, this.numberPackets, "COMMAND_SET");

            this.startRequest("COMMAND_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Requests ALARMS_ACTIVITIES for the given id with the role fixed to Operator, starting at
        /// local midnight 100 days before today. This is the only conversion in this service that
        /// passes true as the timestamp helper's second argument. Not tracked.
        /// </summary>
        internal uint AskActions(uint id)
        {
            DateTime fromDate = DateTime.Today.AddDays(-100);
            long fromTime = Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp(fromDate, true);
            this.numberPackets++;
            var schema = new { id, role = RolesEnum.Operator, tmin = fromTime };
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, this.numberPackets, "ALARMS_ACTIVITIES");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Builds a zone_set device command as a dictionary. index is added only for a non-zero
        /// zone, detector only when non-zero, name only when non-empty, and delay is always present
        /// as 1 or 0. A null uid would throw at the Length check below.
        /// </summary>
        public uint SetDeviceZoneUid(uint deviceId, string uid, int uidType, uint deviceZoneId = 0, int sectionId = 0, string zoneName = null, int reasonDetector = 0, bool isDelay = false)
        {
            this.numberPackets++;
            Dictionary<string, object> zone = new Dictionary<string, object>();
            if (deviceZoneId != 0)
                zone.Add("index", deviceZoneId);
            // The section key is skipped only for -1; the default 0 is sent as section 0.
            if (sectionId != -1)
                zone.Add("section", sectionId);
            if (zoneName != null && zoneName != "")
                zone.Add("name", zoneName);
            if (isDelay)
                zone.Add("delay", 1);
            else
                zone.Add("delay", 0);
            if (reasonDetector != 0)
                zone.Add("detector", reasonDetector);

            // A 4-character uid gets the type prepended as lowercase hex padded to at least two
            // digits: uidType 10 with "1A2B" gives "0a1A2B", and uidType 300 gives "12c1A2B". Any
            // other length is sent as given, with no prefix.
            string uidPrefix = uidType.ToString("x2");
            if (uid.Length == 4)
                zone.Add("uid", uidPrefix + uid);
            else
                zone.Add("uid", uid);

            // The dictionary is nested as command.zone_set next to device_id and a fixed time of
            // 0, the same envelope shape used by the other device-command helpers.
            var command = new { zone_set = zone };
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { command, device_id = deviceId, time = 0 },
                    this.numberPackets, "COMMAND_SET");

            this.startRequest("COMMAND_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Like SetDeviceZoneUid without uid or detector: index is always added, so the default 0
        /// is sent. The section is skipped only for -1, and delay is always 1 or 0.
        /// </summary>
        public uint SetDeviceZone(uint deviceId, int sectionId, uint zoneId = 0, string name = null, bool isDelay = false)
        {
            this.numberPackets++;
            Dictionary<string, object> zone = new Dictionary<string, object>();
            if (sectionId != -1)
                zone.Add("section", sectionId);
            if (name != null && name != "")
                zone.Add("name", name);
            if (isDelay)
                zone.Add("delay", 1);
            else
                zone.Add("delay", 0);
            zone.Add("index", zoneId);

            var command = new { zone_set = zone };
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { command, device_id = deviceId, time = 0 },
                    this.numberPackets, "COMMAND_SET");

            this.startRequest("COMMAND_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Removes a device from an explicit domain; the overload below sends only the device id.
        /// Both mark DEVICE_REVOKE_DOMAIN pending.
        /// </summary>
        public uint RevokeDeviceFromDomain(uint deviceId, uint domainId)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { device_id = deviceId, domain_id = domainId },
                    this.numberPackets, "DEVICE_REVOKE_DOMAIN");

            this.startRequest("DEVICE_REVOKE_DOMAIN");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Device-id-only form of RevokeDeviceFromDomain, with no domain_id.
        /// </summary>
        public uint RevokeDeviceFromDomain(uint deviceId)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Dozor.Client.RequestsSchemes.DeviceIdSchema(deviceId),
                    this.numberPackets, "DEVICE_REVOKE_DOMAIN");

            this.startRequest("DEVICE_REVOKE_DOMAIN");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Builds a user_set device command. index and sections are always present; the sections
        /// list is written as a JSON array. name is added when not null (so "" is sent), while
        /// comment and phone need at least one character. The uid prefix rule matches
        /// SetDeviceZoneUid.
        /// </summary>
        public uint SetDeviceUserUid(uint deviceId, string uid, int uidType, uint deviceUserId, List<uint> sectionsId, string nameDeviceUser = null, string comment = null, string phone = null, int reasonDetector = 0)
        {
            this.numberPackets++;
            Dictionary<string, object> user = new Dictionary<string, object>();
            user.Add("index", deviceUserId);
            user.Add("sections", sectionsId);
            if (nameDeviceUser != null)
                user.Add("name", nameDeviceUser);
            if (comment != null && comment.Length > 0)
                user.Add("comment", comment);

            // Same prefix rule as for zones: uidType 1 with "00FF" becomes "0100FF", and other
            // lengths pass through unchanged.
            string uidPrefix = uidType.ToString("x2");
            if (uid.Length == 4)
                user.Add("uid", uidPrefix + uid);
            else
                user.Add("uid", uid);

            if (phone != null && phone.Length > 0)
                user.Add("phone", phone);
            if (reasonDetector != 0)
                user.Add("detector", reasonDetector);

            var command = new { user_set = user };
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { command, device_id = deviceId, time = 0 },
                    this.numberPackets, "COMMAND_SET");

            this.startRequest("COMMAND_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Assigns a device to a site within an explicit domain. The overload below leaves
        /// domain_id out; both mark DEVICE_ASSIGN_SITE pending.
        /// </summary>
        public uint AssignDeviceToSite(uint deviceId, int siteId, uint domainId)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { device_id = deviceId, site_id = siteId, domain_id = domainId },
                    this.numberPackets, "DEVICE_ASSIGN_SITE");

            this.startRequest("DEVICE_ASSIGN_SITE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Device-and-site form with no domain_id.
        /// </summary>
        public uint AssignDeviceToSite(uint deviceId, int siteId)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { device_id = deviceId, site_id = siteId },
                    this.numberPackets, "DEVICE_ASSIGN_SITE");

            this.startRequest("DEVICE_ASSIGN_SITE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Removes a device from a site in the given domain. The two-argument overload fills
        /// domain_id from the current roles.
        /// </summary>
        public uint RevokeDeviceFromSite(uint deviceId, int siteId, uint domainId)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { device_id = deviceId, site_id = siteId, domain_id = domainId },
                    this.numberPackets, "DEVICE_REVOKE_SITE");

            this.startRequest("DEVICE_REVOKE_SITE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// domain_id comes from App.DataService.Roles.DomainId at call time, so the domain sent
        /// follows whatever roles are loaded then.
        /// </summary>
        public uint RevokeDeviceFromSite(uint deviceId, int siteId)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { device_id = deviceId, site_id = siteId, domain_id = App.DataService.Roles.DomainId },
                    this.numberPackets, "DEVICE_REVOKE_SITE");

            this.startRequest("DEVICE_REVOKE_SITE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Deletes one zone via ZONE_DEL. When the current roles have DomainId 0, domain_id is
        /// taken from the first loaded device whose Id equals deviceId, so that device must be
        /// present in App.DataService.Devices. Otherwise domain_id is left out.
        /// </summary>
        public uint DeleteZone(int deviceId, uint sectionId, uint zoneid)
        {
            this.numberPackets++;
            string outString = "";
            // The roles' own domain decides which payload is built; no domain_id argument is
            // accepted.
            if (App.DataService.Roles.DomainId == 0)
            {
                uint domainId = App.DataService.Devices.FirstOrDefault(d => d.Id == deviceId).DomainId;
                outString = Newtonsoft.Json.JsonConvert.SerializeObject(
                    new DozorRequestModel.DozorDataRequestModel(new { device_id = deviceId, section = sectionId, zone = zoneid, domain_id = domainId },
                        this.numberPackets, "ZONE_DEL"));
            }
            else
                outString = Newtonsoft.Json.JsonConvert.SerializeObject(
                    new DozorRequestModel.DozorDataRequestModel(new { device_id = deviceId, section = sectionId, zone = zoneid },
                        this.numberPackets, "ZONE_DEL"));

            this.startRequest("ZONE_DEL");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Deletes a whole section by sending ZONE_DEL with zone 0, using the same domain lookup
        /// rule as DeleteZone; both share one pending key.
        /// </summary>
        public uint DeleteSection(int deviceId, uint sectionId)
        {
            this.numberPackets++;
            string outString = "";
            if (App.DataService.Roles.DomainId == 0)
            {
                uint domainId = App.DataService.Devices.FirstOrDefault(d => d.Id == deviceId).DomainId;
                outString = Newtonsoft.Json.JsonConvert.SerializeObject(
                    new DozorRequestModel.DozorDataRequestModel(new { device_id = deviceId, section = sectionId, zone = 0, domain_id = domainId },
                        this.numberPackets, "ZONE_DEL"));
            }
            else
                outString = Newtonsoft.Json.JsonConvert.SerializeObject(
                    new DozorRequestModel.DozorDataRequestModel(new { device_id = deviceId, section = sectionId, zone = 0 },
                        this.numberPackets, "ZONE_DEL"));

            this.startRequest("ZONE_DEL");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Builds exactly the same DEVICE_ASSIGN_SITE packet and pending mark as the three-argument
        /// AssignDeviceToSite.
        /// </summary>
        public uint Get(uint deviceId, int siteId, uint domainId)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { device_id = deviceId, site_id = siteId, domain_id = domainId },
                    this.numberPackets, "DEVICE_ASSIGN_SITE");

            this.startRequest("DEVICE_ASSIGN_SITE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Sends DELEGATE_FORCE for a site and domain, both as signed ints; not tracked.
        /// </summary>
        internal uint DelegateForce(int siteId, int domainId)
        {
            this.numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { site_id = siteId, domain_id = domainId },
                    this.numberPackets, "DELEGATE_FORCE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// contractor_id, number and date (the Unix form from DateUnix) are always sent;
        /// description, status (from StatusId) and extra are added only when not null. SetContract
        /// below sends the whole model instead.
        /// </summary>
        public uint AddContract(Models.ContractModel.ContractModel contract)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            schema.Add("contractor_id", contract.ContractorId);
            schema.Add("number", contract.Number);
            schema.Add("date", contract.DateUnix);
            if (contract.Description != null)
                schema.Add("description", contract.Description);
            if (contract.StatusId != null)
                schema.Add("status", contract.StatusId);
            if (contract.Extra != null)
                schema.Add("extra", contract.Extra);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "CONTRACT_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// The entire ContractModel is the data, so the fields sent are whatever Newtonsoft.Json
        /// writes for that model, unlike the hand-picked dictionary in AddContract.
        /// </summary>
        public uint SetContract(Models.ContractModel.ContractModel contract)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(contract, numberPackets, "CONTRACT_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Only the contract id is sent under CONTRACT_DEL.
        /// </summary>
        public uint DelContract(Models.ContractModel.ContractModel contract)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            schema.Add("id", contract.Id);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "CONTRACT_DEL");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// All five keys are always added; a null property is written as JSON null, since the
        /// dictionary keeps null values and default serializer settings are used. ShortName is sent
        /// under name.
        /// </summary>
        public uint AddContragent(ContragentModel contragent)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            schema.Add("off_name", contragent.OffName);
            schema.Add("type", contragent.Type);
            schema.Add("inn", contragent.Inn);
            schema.Add("name", contragent.ShortName);
            schema.Add("extra", contragent.Extra);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "CONTRACTOR_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// The whole ContragentModel is sent under CONTRACTOR_SET, the same command AddContragent
        /// uses with a dictionary.
        /// </summary>
        public uint SetContragent(ContragentModel contragent)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(contragent, numberPackets, "CONTRACTOR_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Only the contragent id is sent under CONTRACTOR_DEL.
        /// </summary>
        public uint DelContragent(ContragentModel contragent)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            schema.Add("id", contragent.Id);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "CONTRACTOR_DEL");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// name is always sent; org_id only when orgId is above 0, and locale_id only when
        /// non-zero. AddDomain("X") therefore sends just {name:"X"}.
        /// </summary>
        public uint AddDomain(string name, uint localeId = 0, int orgId = 0)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            schema.Add("name", name);
            if (orgId > 0)
                schema.Add("org_id", orgId);
            if (localeId != 0)
                schema.Add("locale_id", localeId);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "DOMAIN_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("DOMAIN_SET");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Unlike AddDomain, id, name and org_id are always sent, even when orgId is 0; locale_id
        /// is still omitted for 0.
        /// </summary>
        public uint UpdateDomain(uint id, string name, uint orgId, uint localeId = 0)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            schema.Add("id", id);
            schema.Add("name", name);
            schema.Add("org_id", orgId);
            if (localeId != 0)
                schema.Add("locale_id", localeId);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "DOMAIN_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("DOMAIN_SET");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Deletes a domain by id, marked pending under DOMAIN_DEL.
        /// </summary>
        public uint DeleteDomain(uint id)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { id }, numberPackets, "DOMAIN_DEL");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("DOMAIN_DEL");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// The file content string is put into data unchanged, so any encoding of binary data is
        /// the caller's responsibility.
        /// </summary>
        public uint AddFile(int siteId, string fileName, string fileData)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { site_id = siteId, name = fileName, data = fileData },
                    numberPackets, "FILE_ADD");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("FILE_ADD");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Lists a site's files, reusing the site-plan schema to carry the site id.
        /// </summary>
        public uint GetFiles(int siteId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new SiteGetSchemeSchema(siteId), numberPackets, "FILES");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("FILES");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Deletes a file by its own id, not by site.
        /// </summary>
        public uint DelFile(int id)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { id }, numberPackets, "FILE_DEL");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("FILE_DEL");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Reads a device's timeout; the id is sent under device, not device_id as in most other
        /// device requests.
        /// </summary>
        public uint LoadDeviceTimeout(uint deviceId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { device = deviceId }, numberPackets, "DEVICE_GET_TIMEOUT");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("DEVICE_GET_TIMEOUT");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Writes a device's timeout, using the same device key as LoadDeviceTimeout.
        /// </summary>
        public uint SaveDeviceTimeout(uint deviceId, uint timeout)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { device = deviceId, timeout }, numberPackets, "DEVICE_SET_TIMEOUT");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("DEVICE_SET_TIMEOUT");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Builds a user_set command without uid handling. index, name and sections are always
        /// sent; comment and phone are always present but become "" when blank; password is added
        /// only when it has visible characters, so a blank password leaves the stored one
        /// unmentioned.
        /// </summary>
        public uint SetDeviceUser(uint deviceId, uint id, string name, string pass, string comment, string phone, List<uint> sections)
        {
            numberPackets++;
            Dictionary<string, object> user = new Dictionary<string, object>();
            user.Add("index", id);
            user.Add("name", name);
            if (!string.IsNullOrWhiteSpace(pass))
                user.Add("password", pass);
            if (!string.IsNullOrWhiteSpace(comment))
                user.Add("comment", comment);
            else
                user.Add("comment", "");
            if (!string.IsNullOrWhiteSpace(phone))
                user.Add("phone", phone);
            else
                user.Add("phone", "");
            user.Add("sections", sections);

            var command = new { user_set = user };
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { command, device_id = deviceId, time = 0 },
                    numberPackets, "COMMAND_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("COMMAND_SET");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Deletes a device user by index through a user_del command inside COMMAND_SET.
        /// </summary>
        public uint DelDeviceUser(uint deviceId, uint userId)
        {
            numberPackets++;
            var command = new { user_del = new { index = userId } };
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { command, device_id = deviceId, time = 0 },
                    numberPackets, "COMMAND_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("COMMAND_SET");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Sends an update command with version fixed at 0 inside the usual command/device_id/time
        /// envelope.
        /// </summary>
        public uint UpdateDevice(uint deviceId)
        {
            numberPackets++;
            var command = new { update = new { version = 0 } };
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { command, device_id = deviceId, time = 0 },
                    numberPackets, "COMMAND_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("COMMAND_SET");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// The update_apply command carries an empty object, so it serializes as {}.
        /// </summary>
        public uint UpdateDeviceApply(uint deviceId)
        {
            numberPackets++;
            var command = new { update_apply = new { } };
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { command, device_id = deviceId, time = 0 },
                    numberPackets, "COMMAND_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("COMMAND_SET");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Deletes an organisation by id, reusing OrgSchema from OrgRequest.
        /// </summary>
        public uint DeleteOrganization(uint orgId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new OrgSchema(orgId), numberPackets, "ORG_DEL");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("ORG_DEL");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// One method serves both adding and updating, since org_id is always sent as given.
        /// house_number and apartment_number are fixed empty strings and street_code is fixed at 0,
        /// with the free-text address in address_text. Contact details are nested under contact.
        /// </summary>
        public uint AddUpdateOrganization(uint id, string offName, string inn, string shortName, string kpp, string ogrn, string address, string persName, string persPhone, string persEmail, string persPostal)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            schema.Add("org_id", id);
            schema.Add("off_name", offName);
            schema.Add("short_name", shortName);
            schema.Add("inn", inn);
            schema.Add("kpp", kpp);
            schema.Add("ogrn", ogrn);
            schema.Add("house_number", "");
            schema.Add("apartment_number", "");
            schema.Add("street_code", 0);
            schema.Add("address_text", address);
            schema.Add("contact", new { name = persName, phone = persPhone, email = persEmail, postal = persPostal });

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "ORG_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("ORG_SET");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Time bounds are optional and, when given, go out as UInt32 timestamps under time_start
        /// and time_end (not tmin/tmax). op_id is added only for ids above 0, so the default -1 and
        /// 0 both mean all operators.
        /// </summary>
        public uint OperatorsActivity(DateTime? start = null, DateTime? end = null, int operatorId = -1)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            if (start != null)
                schema.Add("time_start", (UInt32)Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp((DateTime)start, false));
            if (end != null)
                schema.Add("time_end", (UInt32)Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp((DateTime)end, false));
            if (operatorId > 0)
                schema.Add("op_id", operatorId);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "ACTIONS_LOG");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("ACTIONS_LOG");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// The time bounds are already Unix values and are sent unchanged as tmin and tmax. Every
        /// other filter uses -1 as "leave out", so 0 is a real value: siteId 0 sends site_id:0.
        /// EventJournalReportRequest(a, b, -1) sends only the two bounds.
        /// </summary>
        public uint EventJournalReportRequest(long timeFrom, long timeTo, int siteId, int _class = -1, int reason = -1, int detector = -1, int active = -1, int affect = -1)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            schema.Add("tmin", timeFrom);
            schema.Add("tmax", timeTo);
            if (siteId > -1)
                schema.Add("site_id", siteId);
            if (affect > -1)
                schema.Add("affect", affect);
            if (_class > -1)
                schema.Add("class", _class);
            if (reason > -1)
                schema.Add("reason", reason);
            if (detector > -1)
                schema.Add("detector", detector);
            if (active > -1)
                schema.Add("active", active);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "EVENTS_REPORT");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("EVENTS_REPORT");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Same packet as RequestSchedulePeriods but with an unsigned id.
        /// </summary>
        public uint GetSchedulePeriods(uint scheduleId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { schedule_id = scheduleId }, numberPackets, "SCHEDULE_PERIODS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("SCHEDULE_PERIODS");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// tmin and tmax are required and cast to UInt32 timestamps. start, limit, delegated and
        /// device_id use -1 for "leave out". active is always sent (default 0), and type is added
        /// only when non-zero.
        /// </summary>
        public uint GetReportAlarms(DateTime dtmin, DateTime dtmax, int start = -1, int limit = -1, int delegated = -1, int device_id = -1, int active = 0, int type = 0)
        {
            numberPackets++;
            Dictionary<string, object> schema = new Dictionary<string, object>();
            schema.Add("tmin", (UInt32)Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp(dtmin, false));
            schema.Add("tmax", (UInt32)Utils.TimeUtils.TimeUtils.DateTimeToUnixTimestamp(dtmax, false));
            if (start != -1)
                schema.Add("start", start);
            if (limit != -1)
                schema.Add("limit", limit);
            if (delegated != -1)
                schema.Add("delegated", delegated);
            if (device_id != -1)
                schema.Add("device_id", device_id);
            schema.Add("active", active);
            if (type != 0)
                schema.Add("type", type);

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "REPORT_ALARMS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("REPORT_ALARMS");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Device events from a given Unix start time with affects set to 0. GetDeviceAffects sends
        /// the same command with affects 1 and no time, and both share one pending key.
        /// </summary>
        public uint GetDeviceEvents(uint deviceId, uint startTimeUnix)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { device_id = deviceId, tmin = startTimeUnix, affects = 0 },
                    numberPackets, "EVENTS_DEVICE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("EVENTS_DEVICE");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Same command as GetDeviceEvents but with affects set to 1 and no tmin.
        /// </summary>
        public uint GetDeviceAffects(uint deviceId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new { device_id = deviceId, affects = 1 },
                    numberPackets, "EVENTS_DEVICE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("EVENTS_DEVICE");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Tracked form of RequestSiteDelegates: same command and schema, plus the pending mark.
        /// </summary>
        public uint GetSiteDelegates(int siteId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new SiteIdSchema(siteId), numberPackets, "SITE_DELEGATES");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("SITE_DELEGATES");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Users of a delegated site, keyed by site id.
        /// </summary>
        public uint GetDelegatedSiteUsers(int siteId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new SiteIdSchema(siteId), numberPackets, "DELEGATED_SITE_USERS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("DELEGATED_SITE_USERS");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// SCHEDULES is sent with an empty envelope but built by hand rather than through
        /// EmptyRequest, so it is not tracked, and its number is returned as long.
        /// </summary>
        internal long GetSchedules()
        {
            this.numberPackets++;

            DozorEmptyRequestModel dozorModel =
                new DozorEmptyRequestModel(this.numberPackets, "SCHEDULES");
            
            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);

            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Lists scripts bound to one device.
        /// </summary>
        public uint GetDeviceScripts(uint deviceId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Dozor.Client.RequestsSchemes.DeviceIdSchema(deviceId),
                    this.numberPackets, "SCRIPTS");

            this.startRequest("SCRIPTS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Requests the script library for the given configuration version, passed as a long inside
        /// ConfigVersionSchema.
        /// </summary>
        public uint GetScriptsLibrary(long configVersion)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Dozor.Client.RequestsSchemes.ConfigVersionSchema(configVersion),
                    this.numberPackets, "LIBRARY_SCRIPTS");

            this.startRequest("LIBRARY_SCRIPTS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Removes the script bound to the given zone of a device.
        /// </summary>
        public uint DelDeviceScript(uint deviceId, uint zoneId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Dozor.Client.RequestsSchemes.DeviceScript.DeviceScriptDeleteSchema(deviceId, zoneId),
                    this.numberPackets, "SCRIPT_DEL");

            this.startRequest("SCRIPT_DEL");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// device_id, bind (the zone), program and name are always sent. params is added when a
        /// collection is given, even an empty one, which is then written as []. uid is added when
        /// not null.
        /// </summary>
        public uint SetDeviceScript(uint deviceId, uint zoneId, string program, string name, ObservableCollection<ScriptParameterValueModel> parameters = null, string uid = null, string scriptData = null)
        {
            numberPackets++;
            
            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add("device_id", deviceId);
            data.Add("bind", zoneId);
            data.Add("program", program);
            data.Add("name", name);
            if (parameters != null)
                data.Add("params", parameters);

            if(uid != null)
                data.Add("uid", uid);

            // Both blank text and the literal string "null" count as no script data, so extra is
            // omitted in either case.
            if(!string.IsNullOrWhiteSpace(scriptData) && scriptData != "null")
                data.Add("extra", scriptData);
            

            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(data,
                    this.numberPackets, "SCRIPT_SET");

            this.startRequest("SCRIPT_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Reads temperature thresholds for one section of a device.
        /// </summary>
        public uint GetTempThresholds(uint deviceId, uint sectionId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Dozor.Client.RequestsSchemes.DeviceTempThresholdsSchema(deviceId, sectionId),
                    this.numberPackets, "TEMP_THRESHOLDS_GET");

            this.startRequest("TEMP_THRESHOLDS_GET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// The four VCMK methods each send only the device id and differ only in command name: set,
        /// delete, get and update. Each marks its own pending key.
        /// </summary>
        public uint SetUarm(uint deviceId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Dozor.Client.RequestsSchemes.DeviceIdSchema(deviceId),
                    this.numberPackets, "VCMK_SET");

            this.startRequest("VCMK_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        public uint DelUarm(uint deviceId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Dozor.Client.RequestsSchemes.DeviceIdSchema(deviceId),
                    this.numberPackets, "VCMK_DEL");

            this.startRequest("VCMK_DEL");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        public uint GetUarm(uint deviceId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Dozor.Client.RequestsSchemes.DeviceIdSchema(deviceId),
                    this.numberPackets, "VCMK_GET");

            this.startRequest("VCMK_GET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        public uint UpdUarm(uint deviceId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Dozor.Client.RequestsSchemes.DeviceIdSchema(deviceId),
                    this.numberPackets, "VCMK_UPDATE");

            this.startRequest("VCMK_UPDATE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Sets an alarm-receiver link for a device from its ip, port and account; the matching
        /// delete and get below send only the device id.
        /// </summary>
        public uint SetSurgard(uint deviceId, string ip, int port, int account)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Dozor.Client.RequestsSchemes.SurgardArmSetSchema(deviceId, ip, port, account),
                    this.numberPackets, "SURGARD_ARM_SET");

            this.startRequest("SURGARD_ARM_SET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }


        public uint DelSurgard(uint deviceId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Dozor.Client.RequestsSchemes.DeviceIdSchema(deviceId),
                    this.numberPackets, "SURGARD_ARM_DEL");

            this.startRequest("SURGARD_ARM_DEL");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        public uint GetSurgard(uint deviceId)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Dozor.Client.RequestsSchemes.DeviceIdSchema(deviceId),
                    this.numberPackets, "SURGARD_ARM_GET");

            this.startRequest("SURGARD_ARM_GET");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Wraps one device in a single-element array, so the DEVICES_IMPORT payload has the same
        /// shape as a bulk import. The account is written to HwAddress. Not tracked.
        /// </summary>
        public uint ImportSingleDevice(byte clusterId, int account, int pincode)
        {
            numberPackets++;
            DeviceImportModel[] devices = {new DeviceImportModel() {Cluster = clusterId, HwAddress = account, PinCode = pincode}};
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new DevicesImportSchema(devices), 
                    this.numberPackets, "DEVICES_IMPORT");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Adds a new alarm close reason from its text; ReasonsRequest reads the list back.
        /// </summary>
        public uint RequestReasonAdd(string Reason)
        {
            numberPackets++;

            var schema = new ReferenceClosuseReasonSchema(Reason);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "ALARM_CLOSE_REASON_ADD");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("ALARM_CLOSE_REASON_ADD");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Removal is sent as ALARM_CLOSE_REASON_DEACTIVATE with the reason's numeric id.
        /// </summary>
        public uint RequestReasonRemove(UInt32 Reason)
        {
            numberPackets++;

            var schema = new ReferenceClosuseReasonDeleteSchema(Reason);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "ALARM_CLOSE_REASON_DEACTIVATE");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("ALARM_CLOSE_REASON_DEACTIVATE");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Requests an access token for a domain. DeleteIvidionUser sends the same domain-id schema
        /// under IV_DEL_USER.
        /// </summary>
        public uint GetAccessToken(uint domainId)
        {
            numberPackets++;

            var schema = new IvidionTokenSchema(domainId);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "IV_GET_TOKEN");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("IV_GET_TOKEN");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// All three ids default to 0, and zeros are passed into the schema unchanged; the method
        /// gives them no special meaning.
        /// </summary>
        public uint GetRelations(uint deviceId = 0, uint sectionId = 0, uint zoneId = 0)
        {
            numberPackets++;

            var schema = new ZoneBaseSchema(deviceId, sectionId, zoneId);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "IV_GET_RELATIONS");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("IV_GET_RELATIONS");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Binds a camera and display name to one device zone, identified by device, section and
        /// zone.
        /// </summary>
        public uint SetRelation(uint deviceId, uint sectionId, uint zoneId, string camera, string name)
        {
            numberPackets++;

            var schema = new IvidionBindCamSchema(camera, name, deviceId, sectionId, zoneId);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "IV_BIND_CAM");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("IV_BIND_CAM");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Removes that binding using the same three-id schema as GetRelations.
        /// </summary>
        public uint DeleteRelation(uint deviceId, uint sectionId, uint zoneId)
        {
            numberPackets++;

            var schema = new ZoneBaseSchema(deviceId, sectionId, zoneId);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "IV_DEL_RELATION");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("IV_DEL_RELATION");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Deletes the user for a domain using the token request's domain-id schema.
        /// </summary>
        public uint DeleteIvidionUser(uint domainId)
        {
            numberPackets++;

            var schema = new IvidionTokenSchema(domainId);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "IV_DEL_USER");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("IV_DEL_USER");
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Imports a script into the library from the caller's data string, unchanged.
        /// </summary>
        public uint AddScript(string Data)
        {
            numberPackets++;

            ScriptExecutableSchema schema = new ScriptExecutableSchema(Data);
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(schema, numberPackets, "LIBRARY_SCRIPT_IMPORT");

            string outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            this.startRequest("LIBRARY_SCRIPT_IMPORT");
            App.NetService.Send(outString);
            return numberPackets;
        }
        /// <summary>
        /// Directory type, directory and full locale lists: all tracked through EmptyRequest.
        /// </summary>
        public uint DirectoryTypes() => EmptyRequest("DIRECTORY_TYPES");
        public uint Directory() => EmptyRequest("DIRECTORY");
        public uint LocalesAll() => EmptyRequest("LOCALES_ALL");

        /// <summary>
        /// Sends LOCALES_ALL with a language id payload. LocalesAll sends the same command without
        /// a payload; this form goes untracked.
        /// </summary>
        public UInt32 DirectoryAllLang(int lang_id)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Directory.LangId(lang_id), numberPackets, "LOCALES_ALL");

            String outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Fetches one language resource by language and code.
        /// </summary>
        public UInt32 LangResourceGetRequest(int lang_id, String code)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Directory.LangResourceGetRequest(lang_id, code), numberPackets, "LANG_RESOURCE_GET");

            String outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Sets a language resource value under its language and code.
        /// </summary>
        public UInt32 LangResourceSetRequest(int lang_id, String code, String value)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Directory.LangResourceSetRequest(lang_id, code, value),
                    numberPackets, "LANG_RESOURCE_SET");

            String outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Reuses the get request schema, since deleting needs only the language and code.
        /// </summary>
        public UInt32 LangResourceDelRequest(int lang_id, String code)
        {
            numberPackets++;
            DozorRequestModel.DozorDataRequestModel dozorModel =
                new DozorRequestModel.DozorDataRequestModel(new Directory.LangResourceGetRequest(lang_id, code), numberPackets, "LANG_RESOURCE_DEL");

            String outString = Newtonsoft.Json.JsonConvert.SerializeObject(dozorModel);
            App.NetService.Send(outString);
            return numberPackets;
        }

        /// <summary>
        /// Adds and deletes directory types through DataRequest, so none of these directory edits
        /// are tracked.
        /// </summary>
        public UInt32 DirectoryTypeAdd(String code, String value) => DataRequest("DIRECTORY_TYPE_ADD", new Directory.DirectoryTypeAddRequest(code,value));

        public UInt32 DirectoryTypeDel(String code) => DataRequest("DIRECTORY_TYPE_DEL", new Directory.DirectoryTypeDeleteRequest(code));

        /// <summary>
        /// Both filters default to 0 and are passed to the schema unchanged.
        /// </summary>
        public UInt32 DirectoryResources(UInt32 lang = 0, UInt32 type = 0) => DataRequest("DIRECTORY_ALL", new Directory.DirectoryResourcesRequest(lang,type));

        /// <summary>
        /// The schema takes type, lang, code and val in that order, which differs from this
        /// method's parameter order (type, code, val, lang).
        /// </summary>
        public UInt32 DirectoryResSet(UInt32 type, String code, String val, Int32 lang) => DataRequest("DIRECTORY_RES_SET", new Directory.DirectoryResourcesSetRequest(type, lang, code , val));

        public UInt32 DirectoryResDel(Int32 type, String code) => DataRequest("DIRECTORY_RES_DEL", new Directory.DirectoryResourcesDelRequest(type,code));


        /// <summary>
        /// Per-operator stored values: the full list goes through EmptyRequest and is tracked,
        /// while get, set and delete by name go through DataRequest and are not.
        /// </summary>
        public UInt32 OperatorDataAll() => EmptyRequest("OPERATOR_DATA_ALL");
        public UInt32 OperatorDataGet(String name) => DataRequest("OPERATOR_DATA_GET", new Configs.NameSchema(name));
        public UInt32 OperatorDataSet(String name, String value) => DataRequest("OPERATOR_DATA_SET", new Configs.NameValurSchema(name, value));
        public UInt32 OperatorDataDel(String name) => DataRequest("OPERATOR_DATA_DEL", new Configs.NameSchema(name));
        /// <summary>
        /// Location subscriptions for another operator, keyed by the same user-id schema that
        /// GetLocation uses.
        /// </summary>
        public uint RemoveOperatorSubscription(UInt32 id) => DataRequest("LOCATION_UNSUBSCRIBE", new LocationUserIdSchema(id));
        public uint AddOperatorSubscription(UInt32 id) => DataRequest("LOCATION_SUBSCRIBE", new LocationUserIdSchema(id));
    }
}
