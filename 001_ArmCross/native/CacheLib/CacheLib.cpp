// libCacheLib: in-memory cache of the server's entities, fed with the server packets' JSON
// ({query,id,result,data}; lists as data {count,items}). Every returned struct tree is malloc'd
// and freed whole by its freeX / freeXsArray; strings are NUL-terminated UTF-16.
#include "CacheLib.h"
#include <nlohmann/json.hpp>
#include <cstdlib>
#include <cstring>
#include <strings.h>
#include <map>
#include <mutex>
#include <string>
#include <vector>

using json = nlohmann::json;
#define API extern "C" __attribute__((visibility("default")))

namespace {

// ---- UTF-16 <-> UTF-8 ----
std::string toU8(const c16* s, uint32_t n)
{
    std::string o;
    for (uint32_t i = 0; s && i < n && s[i]; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c < 0x80) o += char(c);
        else if (c < 0x800) { o += char(0xC0 | c >> 6); o += char(0x80 | (c & 63)); }
        else if (c < 0x10000) { o += char(0xE0 | c >> 12); o += char(0x80 | (c >> 6 & 63)); o += char(0x80 | (c & 63)); }
        else { o += char(0xF0 | c >> 18); o += char(0x80 | (c >> 12 & 63)); o += char(0x80 | (c >> 6 & 63)); o += char(0x80 | (c & 63)); }
    }
    return o;
}

c16* toU16(const std::string& s)
{
    std::u16string o;
    for (size_t i = 0; i < s.size();)
    {
        unsigned char b = s[i];
        int len = b < 0x80 ? 1 : b < 0xE0 ? 2 : b < 0xF0 ? 3 : 4;
        uint32_t c = len == 1 ? b : len == 2 ? b & 31 : len == 3 ? b & 15 : b & 7;
        for (int k = 1; k < len && i + k < s.size(); k++) c = c << 6 | (s[i + k] & 63);
        i += len;
        if (c >= 0x10000) { c -= 0x10000; o += char16_t(0xD800 + (c >> 10)); o += char16_t(0xDC00 + (c & 0x3FF)); }
        else o += char16_t(c);
    }
    c16* r = (c16*)malloc((o.size() + 1) * sizeof(c16));
    memcpy(r, o.data(), o.size() * sizeof(c16));
    r[o.size()] = 0;
    return r;
}

// ---- JSON helpers ----
// keys: "a|b|c" alternatives; exact match first, then case-insensitive; null counts as absent
json* at(const json& j, const char* keys)
{
    if (!keys || !j.is_object()) return nullptr;
    for (const char* p = keys;;)
    {
        const char* q = strchr(p, '|');
        std::string k(p, q ? q - p : strlen(p));
        auto it = j.find(k);
        if (it != j.end() && !it->is_null()) return const_cast<json*>(&*it);
        for (auto e = j.begin(); e != j.end(); ++e)
            if (!strcasecmp(e.key().c_str(), k.c_str()) && !e->is_null()) return const_cast<json*>(&*e);
        if (!q) return nullptr;
        p = q + 1;
    }
}

bool num(const json* v, double& d)
{
    if (!v) return false;
    if (v->is_number()) d = v->get<double>();
    else if (v->is_boolean()) d = v->get<bool>();
    else if (v->is_string())
    {
        const std::string& s = v->get_ref<const std::string&>();
        char* e;
        d = strtod(s.c_str(), &e);
        return !s.empty() && !*e;
    }
    else return false;
    return true;
}

uint64_t inum(const json* v)
{
    if (v && v->is_number_unsigned()) return v->get<uint64_t>();
    if (v && v->is_number_integer()) return (uint64_t)v->get<int64_t>();
    double d = 0;
    num(v, d);
    return (uint64_t)(int64_t)d;
}

bool truthy(const json* v)
{
    double d = 0;
    if (v && v->is_string()) return !strcasecmp(v->get_ref<const std::string&>().c_str(), "true") || (num(v, d) && d != 0);
    return num(v, d) && d != 0;
}

// ---- struct descriptors ----
enum Kind { ID, U32, I32, U8, U64, BOOL, DBL, STR, OBJ, ARR, U32ARR };
enum Ent { LOC, ORG, DOM, USR, CTR, CON, DEV, SITE, EVT, NONE, NENT = NONE };
struct Desc;
struct Field
{
    const char* name; // struct field (lowerCamel)
    const char* key;  // JSON key(s)
    Kind kind;
    size_t off;
    const Desc* sub = nullptr; // OBJ/ARR element
    Ent ent = NONE;            // OBJ/ARR: store to resolve ids in
    const char* idKey = nullptr; // OBJ: JSON key holding the referenced id
    size_t cnt = 0;            // ARR/U32ARR: offset of the uint32 count
};
struct Desc { size_t size; const char* idKey; std::vector<Field> f; };

#define F(S, n, k, kind) Field{#n, k, kind, offsetof(S, n)}
#define O(S, n, k, d, e, idk) Field{#n, k, OBJ, offsetof(S, n), &d, e, idk}
#define A(S, n, k, kind, d, e, c) Field{#n, k, kind, offsetof(S, n), d, e, nullptr, offsetof(S, c)}

const Desc dLocale{sizeof(Locale), "id", {F(Locale, id, "id", ID), F(Locale, iso, "iso", STR),
    F(Locale, description, "description", STR)}};
const Desc dLocation{sizeof(Location), "id", {F(Location, id, "id", ID), F(Location, latitude, "latitude|lat", DBL),
    F(Location, longitude, "longitude|lon", DBL)}};
const Desc dPerson{sizeof(Person), "id", {F(Person, id, "id", ID), F(Person, name, "name", STR),
    F(Person, phone, "phone", STR), F(Person, email, "email", STR), F(Person, postal, "postal", STR)}};
const Desc dOrganization{sizeof(Organization), "org_id|id", {F(Organization, id, "org_id|id", ID),
    F(Organization, inn, "inn", STR), F(Organization, officialName, "off_name|official_name", STR),
    F(Organization, shortName, "short_name", STR), F(Organization, kpp, "kpp", STR), F(Organization, ogrn, "ogrn", STR),
    F(Organization, address, "address_text", STR), O(Organization, contact, "contact", dPerson, NONE, nullptr),
    O(Organization, locale, "locale", dLocale, LOC, "locale_id")}};
const Desc dDomain{sizeof(Domain), "id|domain_id", {F(Domain, id, "id|domain_id", ID), F(Domain, name, "name", STR),
    F(Domain, orgId, "org_id", U32), O(Domain, locale, "locale", dLocale, LOC, "locale_id")}};
const Desc dUser{sizeof(User), "id", {F(User, id, "id", ID), F(User, name, "name", STR), F(User, login, "login", STR),
    F(User, contacts, "contacts", STR), F(User, isActive, "active|is_active", BOOL), F(User, domainId, "domain_id", U32),
    F(User, roles, "roles", U32), F(User, phone, "phone", U64), O(User, domain, "domain", dDomain, DOM, "domain_id"),
    F(User, orgId, "org_id", U32)}};
const Desc dEvent{sizeof(Event), "id", {F(Event, id, "id", ID), F(Event, time, "time", U32),
    F(Event, deviceId, "device_id", I32), F(Event, sectionId, "section_id|section", U32),
    F(Event, zoneId, "zone_id|zone", U32), F(Event, isActive, "active|is_active", U8),
    F(Event, classNumber, "class|class_number", U8), F(Event, detector, "detector", U8), F(Event, reason, "reason", U8),
    F(Event, localTime, "localtime|local_time", U32), F(Event, channel, "channel", I32), F(Event, data, "data", STR),
    F(Event, reviewId, "review_id", U8), F(Event, reviewState, "review_state", U8),
    F(Event, userId, "user_id|operator_id", U32), F(Event, isClosed, "is_closed|closed", BOOL),
    F(Event, affect, "affect", BOOL), F(Event, jData, "jdata|j_data", STR),
    F(Event, deviceAccount, "device_account|account", U32), F(Event, sectionName, "section_name", STR),
    F(Event, zoneName, "zone_name", STR), F(Event, domainName, "domain_name", STR)}};
const Desc dContractor{sizeof(Contractor), "id", {F(Contractor, id, "id", ID), F(Contractor, inn, "inn", STR),
    F(Contractor, type, "type", U32), F(Contractor, officialName, "off_name|official_name", STR),
    F(Contractor, name, "name|short_name", STR), F(Contractor, extra, "extra", STR)}};
const Desc dContract{sizeof(Contract), "id", {F(Contract, id, "id", ID), F(Contract, number, "number", STR),
    O(Contract, contractor, "contractor", dContractor, CTR, "contractor_id"), F(Contract, status, "status", U32),
    F(Contract, date, "date", U32), F(Contract, description, "description", STR), F(Contract, extra, "extra", STR),
    O(Contract, user, "user", dUser, USR, "user_id")}};
const Desc dZone{sizeof(Zone), "id", {F(Zone, id, "id", ID), F(Zone, name, "name", STR),
    F(Zone, detector, "detector", U32), F(Zone, physic, "physic", U32), F(Zone, form, "form", U32),
    F(Zone, flags, "flags", U32), F(Zone, delay, "delay", U32), F(Zone, scheduleId, "schedule_id", U32),
    F(Zone, tracert, "tracert", U32), F(Zone, uidType, "uid_type", U32), F(Zone, arm, "arm", U32)}};
const Desc dSection{sizeof(Section), "id", {F(Section, id, "id", ID), F(Section, name, "name", STR),
    F(Section, scheduleId, "schedule_id", U32), A(Section, zones, "zones", ARR, &dZone, NONE, zonesSize),
    F(Section, tracert, "tracert", U32), F(Section, flags, "flags", U32), F(Section, detector, "detector", U32),
    F(Section, arm, "arm", U32), F(Section, physic, "physic", U32), F(Section, form, "form", U32),
    F(Section, delay, "delay", U32), F(Section, uidType, "uid_type", U32)}};
const Desc dDeviceUser{sizeof(DeviceUser), "id", {F(DeviceUser, id, "id", ID), F(DeviceUser, name, "name", STR),
    F(DeviceUser, comment, "comment", STR), F(DeviceUser, phone, "phone", STR),
    A(DeviceUser, sectionIds, "section_ids|sections", U32ARR, nullptr, NONE, sectionIdsSize)}};
const Desc dDevice{sizeof(Device), "id|device_id", {F(Device, id, "id|device_id", ID), F(Device, account, "account", U32),
    O(Device, domain, "domain", dDomain, DOM, "domain_id"), F(Device, configVersion, "config_version", U32),
    A(Device, sections, "sections", ARR, &dSection, NONE, sectionsSize),
    A(Device, deviceUsers, "device_users|users", ARR, &dDeviceUser, NONE, deviceUsersSize),
    F(Device, isParted, "is_parted|parted", BOOL), F(Device, clusterId, "cluster_id", U32),
    F(Device, domainId, "domain_id", U32)}};
const Desc dSite{sizeof(Site), "id|site_id", {F(Site, id, "id|site_id", ID), F(Site, name, "name", STR),
    F(Site, comment, "comment", STR), F(Site, extra, "extra", STR), F(Site, isCrossing, "is_crossing|crossing", BOOL),
    O(Site, domain, "domain", dDomain, DOM, "domain_id"), F(Site, address, "address", STR),
    O(Site, contract, "contract", dContract, CON, "contract_id"), F(Site, contractStatus, "contract_status", I32),
    F(Site, type, "type", U32), F(Site, category, "category", U32), F(Site, armMode, "arm_mode", U32),
    F(Site, isDelegated, "is_delegated|delegated", BOOL), A(Site, devices, "devices", ARR, &dDevice, DEV, devicesSize),
    F(Site, domainId, "domain_id", U32), O(Site, location, "location", dLocation, NONE, nullptr),
    F(Site, contractId, "contract_id", I32), F(Site, isSitePlanExists, "is_site_plan_exists|site_plan_exists", BOOL)}};

#undef F
#undef O
#undef A

const Desc* descs[NENT] = {&dLocale, &dOrganization, &dDomain, &dUser, &dContractor, &dContract, &dDevice, &dSite,
    &dEvent};

// ---- the store ----
std::mutex mtx;
int state = NotStarted;
std::u16string serverIp;
bool ipSet = false;
std::map<uint32_t, json> store[NENT];

uint32_t idOf(const Desc& d, const json& j) { return (uint32_t)inum(at(j, d.idKey)); }

// v: the value under the field's key (nested object or id); else the id under idKey in the parent
bool resolve(Ent e, const Desc& d, const json* v, const json* idv, json& out)
{
    if (v && v->is_object())
    {
        out = *v;
        auto it = e == NONE ? store[0].end() : store[e].find(idOf(d, *v));
        if (e != NONE && it != store[e].end()) { out = it->second; out.update(*v); }
        return true;
    }
    if (e == NONE) return false;
    const json* idj = v ? v : idv;
    if (!idj) return false;
    auto it = store[e].find((uint32_t)inum(idj));
    if (it == store[e].end()) return false;
    out = it->second;
    return true;
}

template <class T> void put(char* a, T v) { T* p = (T*)malloc(sizeof(T)); *p = v; *(T**)a = p; }

void fill(const Desc& d, const json& j, char* p)
{
    for (const Field& f : d.f)
    {
        char* a = p + f.off;
        const json* v = at(j, f.key);
        double x;
        switch (f.kind)
        {
        case ID: *(uint32_t*)a = (uint32_t)inum(v); break;
        case U32: if (num(v, x)) put<uint32_t>(a, (uint32_t)inum(v)); break;
        case I32: if (num(v, x)) put<int32_t>(a, (int32_t)inum(v)); break;
        case U8: if (num(v, x)) put<uint8_t>(a, (uint8_t)inum(v)); break;
        case U64: if (num(v, x)) put<uint64_t>(a, inum(v)); break;
        case BOOL: if (num(v, x) || (v && v->is_string())) put<int32_t>(a, truthy(v) ? 1 : 0); break;
        case DBL: if (num(v, x)) put<double>(a, x); break;
        case STR: if (v) *(c16**)a = toU16(v->is_string() ? v->get<std::string>() : v->dump()); break;
        case OBJ:
        {
            json o;
            if (resolve(f.ent, *f.sub, v, at(j, f.idKey), o))
            {
                char* q = (char*)calloc(1, f.sub->size);
                fill(*f.sub, o, q);
                *(char**)a = q;
            }
            break;
        }
        case ARR:
        {
            std::vector<json> items;
            json o;
            if (v && v->is_array())
                for (const json& e : *v)
                    if (resolve(f.ent, *f.sub, &e, nullptr, o)) items.push_back(o);
            if (items.empty()) break;
            char* q = (char*)calloc(items.size(), f.sub->size);
            for (size_t i = 0; i < items.size(); i++) fill(*f.sub, items[i], q + i * f.sub->size);
            *(char**)a = q;
            *(uint32_t*)(p + f.cnt) = (uint32_t)items.size();
            break;
        }
        case U32ARR:
        {
            if (!v || !v->is_array() || v->empty()) break;
            uint32_t* q = (uint32_t*)malloc(v->size() * sizeof(uint32_t));
            uint32_t n = 0;
            for (const json& e : *v) q[n++] = (uint32_t)inum(&e);
            *(uint32_t**)a = q;
            *(uint32_t*)(p + f.cnt) = n;
            break;
        }
        }
    }
}

void release(const Desc& d, char* p)
{
    for (const Field& f : d.f)
    {
        if (f.kind == ID) continue;
        char* q = *(char**)(p + f.off);
        if (q && f.kind == OBJ) release(*f.sub, q);
        if (q && f.kind == ARR)
            for (uint32_t i = 0; i < *(uint32_t*)(p + f.cnt); i++) release(*f.sub, q + i * f.sub->size);
        free(q);
    }
}

int freeOne(const Desc& d, void* p)
{
    if (p) release(d, (char*)p);
    free(p);
    return Success;
}

int freeArr(const Desc& d, void* p, uint32_t n)
{
    for (uint32_t i = 0; p && i < n; i++) release(d, (char*)p + i * d.size);
    free(p);
    return Success;
}

int one(const Desc& d, const json* j, void** out)
{
    *out = nullptr;
    if (!j) return ErrorReadDbNoData;
    char* p = (char*)calloc(1, d.size);
    fill(d, *j, p);
    *out = p;
    return Success;
}

int many(const Desc& d, const std::vector<const json*>& v, void** arr, uint32_t* n)
{
    *arr = nullptr;
    *n = 0;
    if (v.empty()) return Success;
    char* p = (char*)calloc(v.size(), d.size);
    for (size_t i = 0; i < v.size(); i++) fill(d, *v[i], p + i * d.size);
    *arr = p;
    *n = (uint32_t)v.size();
    return Success;
}

// field == value; field is the struct field name (lowerCamel) or the JSON key
struct Filter
{
    std::string keys, value;
    bool on = false;
    Filter() = default;
    Filter(const Desc& d, const c16* f, uint32_t fn, const c16* v, uint32_t vn) : keys(toU8(f, fn)), value(toU8(v, vn)), on(true)
    {
        for (const Field& x : d.f)
            if (keys == x.name) { keys = x.key; break; }
    }
    bool ok(const json& j) const
    {
        if (!on) return true;
        const json* v = at(j, keys.c_str());
        if (!v) return value.empty() || !strcasecmp(value.c_str(), "null");
        if (v->is_string()) return v->get_ref<const std::string&>() == value;
        if (v->is_boolean())
            return !strcasecmp(value.c_str(), v->get<bool>() ? "true" : "false") || value == (v->get<bool>() ? "1" : "0");
        double a, b;
        json vj = value;
        if (v->is_number() && num(&vj, b) && num(v, a)) return a == b;
        return v->dump() == value;
    }
};

std::vector<const json*> all(Ent e, const Filter& flt = Filter())
{
    std::vector<const json*> r;
    for (auto& kv : store[e])
        if (flt.ok(kv.second)) r.push_back(&kv.second);
    return r;
}

const json* find(Ent e, uint32_t id)
{
    auto it = store[e].find(id);
    return it == store[e].end() ? nullptr : &it->second;
}

// the packet's data: envelope {query,...,data} or a bare object
bool parse(const c16* s, uint32_t n, json& data)
{
    json j = json::parse(toU8(s, n), nullptr, false);
    if (j.is_discarded()) return false;
    if (at(j, "query"))
    {
        json* d = at(j, "data");
        data = d ? *d : json();
    }
    else data = std::move(j);
    return true;
}

std::vector<json> items(const json& d)
{
    const json* it = at(d, "items");
    if (it && it->is_array()) return it->get<std::vector<json>>();
    if (d.is_array()) return d.get<std::vector<json>>();
    if (d.is_object()) return {d};
    return {};
}

int addAll(Ent e, const c16* s, uint32_t n, std::vector<uint32_t>* ids = nullptr)
{
    json d;
    if (!parse(s, n, d)) return ErrorParsing;
    for (json& it : items(d))
    {
        if (!it.is_object()) continue;
        uint32_t id = idOf(*descs[e], it);
        store[e][id] = std::move(it);
        if (ids) ids->push_back(id);
    }
    return Success;
}

int del(Ent e, const c16* s, uint32_t n)
{
    json d;
    if (!parse(s, n, d)) return ErrorParsing;
    size_t k = 0;
    for (json& it : items(d))
        k += store[e].erase(it.is_object() ? idOf(*descs[e], it) : (uint32_t)inum(&it));
    return k ? Success : ErrorReadDbNoData;
}

int upd(Ent e, void** out, const c16* s, uint32_t n)
{
    *out = nullptr;
    json d;
    if (!parse(s, n, d)) return ErrorParsing;
    std::vector<json> v = items(d);
    if (v.empty() || !v[0].is_object()) return ErrorParameters;
    json& j = store[e][idOf(*descs[e], v[0])];
    if (j.is_object()) j.update(v[0]);
    else j = v[0];
    return one(*descs[e], &j, out);
}

// ---- sections and zones, inside their devices ----
const char* kDev = "device_id|device";
const char* kSec = "section_id|section";
const char* kZone = "zone_id|zone";

json* child(json* parent, const char* key, uint32_t id, bool create = false)
{
    if (!parent) return nullptr;
    json* arr = at(*parent, key);
    if (!arr || !arr->is_array())
    {
        if (!create) return nullptr;
        arr = &((*parent)[std::string(key, strcspn(key, "|"))] = json::array());
    }
    for (json& c : *arr)
        if (c.is_object() && (uint32_t)inum(at(c, "id")) == id) return &c;
    if (!create) return nullptr;
    arr->push_back({{"id", id}});
    return &arr->back();
}

json* device(uint32_t id) { return const_cast<json*>(find(DEV, id)); }
json* section(uint32_t dev, uint32_t sec, bool create = false) { return child(device(dev), "sections", sec, create); }

std::vector<const json*> zones(uint32_t dev, const uint32_t* sec, const Filter& flt)
{
    std::vector<const json*> r;
    json* d = device(dev);
    json* secs = d ? at(*d, "sections") : nullptr;
    if (secs && secs->is_array())
        for (json& s : *secs)
        {
            if (sec && (uint32_t)inum(at(s, "id")) != *sec) continue;
            json* zs = at(s, "zones");
            if (zs && zs->is_array())
                for (json& z : *zs)
                    if (flt.ok(z)) r.push_back(&z);
        }
    return r;
}

bool eraseChild(json* parent, const char* key, uint32_t id)
{
    json* arr = parent ? at(*parent, key) : nullptr;
    if (!arr || !arr->is_array()) return false;
    for (size_t i = 0; i < arr->size(); i++)
        if ((uint32_t)inum(at((*arr)[i], "id")) == id) { arr->erase(i); return true; }
    return false;
}

// merge the packet's fields (less the routing keys) into the section / zone
void mergeInto(json& target, const json& d)
{
    for (auto it = d.begin(); it != d.end(); ++it)
    {
        const std::string& k = it.key();
        if (k == "device_id" || k == "device" || k == "section_id" || k == "section" || k == "zone_id" || k == "zone"
            || k == "id")
            continue;
        target[k] = *it;
    }
}

} // namespace

#define LOCK std::lock_guard<std::mutex> lock(mtx)

// ---- general ----
API int launchCache() { LOCK; state = Started; return Success; }
API int setServerIp(const c16* s, uint32_t n)
{
    LOCK;
    serverIp.clear();
    for (uint32_t i = 0; s && i < n && s[i]; i++) serverIp += s[i];
    ipSet = true;
    return Success;
}
API int getServerIp(c16** out)
{
    LOCK;
    *out = nullptr;
    if (!ipSet) return ErrorReadDbNoData;
    *out = (c16*)malloc((serverIp.size() + 1) * sizeof(c16));
    memcpy(*out, serverIp.c_str(), (serverIp.size() + 1) * sizeof(c16));
    return Success;
}
API int clearAll() { LOCK; for (auto& s : store) s.clear(); return Success; }
API int clearAllExceptEvents() { LOCK; for (int e = 0; e < EVT; e++) store[e].clear(); return Success; }
API int getState() { LOCK; return state; }
API void exitCache() { LOCK; for (auto& s : store) s.clear(); state = NotStarted; }

// ---- per entity ----
#define GETS(T, Ts, E) \
    API int get##T(T** out, uint32_t id) { LOCK; return one(*descs[E], find(E, id), (void**)out); } \
    API int get##Ts(T** arr, uint32_t* n) { LOCK; return many(*descs[E], all(E), (void**)arr, n); } \
    API int get##Ts##WithParams(T** arr, uint32_t* n, const c16* f, uint32_t fn, const c16* v, uint32_t vn) \
        { LOCK; return many(*descs[E], all(E, Filter(*descs[E], f, fn, v, vn)), (void**)arr, n); } \
    API int free##T(T* p) { LOCK; return freeOne(*descs[E], p); } \
    API int free##Ts##Array(T* p, uint32_t n) { LOCK; return freeArr(*descs[E], p, n); }
#define ADD(Ts, E) API int add##Ts(const c16* s, uint32_t n) { LOCK; return addAll(E, s, n); }
#define DEL(T, E) API int delete##T(const c16* s, uint32_t n) { LOCK; return del(E, s, n); }
#define UPD(Name, T, E) API int Name(T** out, const c16* s, uint32_t n) { LOCK; return upd(E, (void**)out, s, n); }

ADD(Locales, LOC) GETS(Locale, Locales, LOC)
ADD(Organizations, ORG) GETS(Organization, Organizations, ORG) DEL(Organization, ORG) UPD(updateOrganization, Organization, ORG)
ADD(Domains, DOM) GETS(Domain, Domains, DOM) DEL(Domain, DOM) UPD(updateDomain, Domain, DOM)
ADD(Users, USR) GETS(User, Users, USR) DEL(User, USR) UPD(updateUser, User, USR)
ADD(Contractors, CTR) GETS(Contractor, Contractors, CTR) DEL(Contractor, CTR) UPD(updateContractor, Contractor, CTR)
ADD(Contracts, CON) GETS(Contract, Contracts, CON) DEL(Contract, CON) UPD(updateContract, Contract, CON)
ADD(Devices, DEV) GETS(Device, Devices, DEV) DEL(Device, DEV) UPD(updateDeviceFw, Device, DEV)
ADD(Sites, SITE) GETS(Site, Sites, SITE) DEL(Site, SITE) UPD(updateSite, Site, SITE)
API int addDevice(const c16* s, uint32_t n) { LOCK; return addAll(DEV, s, n); }

API int getSiteNameAndAddress(c16** name, c16** address, uint32_t siteId)
{
    LOCK;
    *name = *address = nullptr;
    const json* s = find(SITE, siteId);
    if (!s) return ErrorReadDbNoData;
    if (const json* v = at(*s, "name")) *name = toU16(v->is_string() ? v->get<std::string>() : v->dump());
    if (const json* v = at(*s, "address")) *address = toU16(v->is_string() ? v->get<std::string>() : v->dump());
    return Success;
}

// ---- events ----
API int addEvent(Event** out, const c16* s, uint32_t n)
{
    LOCK;
    std::vector<uint32_t> ids;
    int r = addAll(EVT, s, n, &ids);
    *out = nullptr;
    return r ? r : one(dEvent, ids.empty() ? nullptr : find(EVT, ids[0]), (void**)out);
}
API int addEvents(Event** arr, uint32_t* n, const c16* s, uint32_t len)
{
    LOCK;
    std::vector<uint32_t> ids;
    *arr = nullptr;
    *n = 0;
    int r = addAll(EVT, s, len, &ids);
    std::vector<const json*> v;
    for (uint32_t id : ids) v.push_back(find(EVT, id));
    return r ? r : many(dEvent, v, (void**)arr, n);
}
API int getEvents(Event** arr, uint32_t* n, uint32_t start, uint32_t end)
{
    LOCK;
    std::vector<const json*> v;
    for (auto& kv : store[EVT])
    {
        uint64_t t = inum(at(kv.second, "time"));
        if (t >= start && t <= end) v.push_back(&kv.second);
    }
    return many(dEvent, v, (void**)arr, n);
}
API int getAffectEvents(Event** arr, uint32_t* n)
{
    LOCK;
    std::vector<const json*> v;
    for (auto& kv : store[EVT])
        if (truthy(at(kv.second, "affect"))) v.push_back(&kv.second);
    return many(dEvent, v, (void**)arr, n);
}
API int clearEventsBeforeDateExceptAffects(uint32_t time)
{
    LOCK;
    for (auto it = store[EVT].begin(); it != store[EVT].end();)
        if (inum(at(it->second, "time")) < time && !truthy(at(it->second, "affect"))) it = store[EVT].erase(it);
        else ++it;
    return Success;
}
API int removeAffectFlag(Event** out, const c16* s, uint32_t n)
{
    LOCK;
    *out = nullptr;
    json d;
    if (!parse(s, n, d)) return ErrorParsing;
    json* e = const_cast<json*>(find(EVT, (uint32_t)inum(d.is_object() ? at(d, "id") : &d)));
    if (!e) return ErrorReadDbNoData;
    (*e)["affect"] = 0;
    return one(dEvent, e, (void**)out);
}
API int freeEvent(Event* p) { LOCK; return freeOne(dEvent, p); }
API int freeEventsArray(Event* p, uint32_t n) { LOCK; return freeArr(dEvent, p, n); }

// ---- sections ----
API int getSection(Section** out, uint32_t sectionId, uint32_t deviceId) { LOCK; return one(dSection, section(deviceId, sectionId), (void**)out); }
API int getSections(Section** arr, uint32_t* n, uint32_t deviceId)
{
    LOCK;
    std::vector<const json*> v;
    json* d = device(deviceId);
    json* secs = d ? at(*d, "sections") : nullptr;
    if (secs && secs->is_array())
        for (json& s : *secs) v.push_back(&s);
    return many(dSection, v, (void**)arr, n);
}
API int getSectionsWithParams(Section** arr, uint32_t* n, const c16* f, uint32_t fn, const c16* val, uint32_t vn, uint32_t deviceId)
{
    LOCK;
    Filter flt(dSection, f, fn, val, vn);
    std::vector<const json*> v;
    json* d = device(deviceId);
    json* secs = d ? at(*d, "sections") : nullptr;
    if (secs && secs->is_array())
        for (json& s : *secs)
            if (flt.ok(s)) v.push_back(&s);
    return many(dSection, v, (void**)arr, n);
}
API int deleteSection(const c16* s, uint32_t n)
{
    LOCK;
    json d;
    if (!parse(s, n, d)) return ErrorParsing;
    return eraseChild(device((uint32_t)inum(at(d, kDev))), "sections", (uint32_t)inum(at(d, "section_id|section|id")))
        ? Success : ErrorReadDbNoData;
}
API int updateSection(Section** out, const c16* s, uint32_t n)
{
    LOCK;
    *out = nullptr;
    json d;
    if (!parse(s, n, d)) return ErrorParsing;
    json* sec = section((uint32_t)inum(at(d, kDev)), (uint32_t)inum(at(d, "section_id|section|id")), true);
    if (!sec) return ErrorNoOwnerObjectInDb;
    mergeInto(*sec, d);
    return one(dSection, sec, (void**)out);
}
API int freeSection(Section* p) { LOCK; return freeOne(dSection, p); }
API int freeSectionsArray(Section* p, uint32_t n) { LOCK; return freeArr(dSection, p, n); }

// ---- zones ----
API int getZone(Zone** out, uint32_t zoneId, uint32_t deviceId, uint32_t sectionId)
{
    LOCK;
    return one(dZone, child(section(deviceId, sectionId), "zones", zoneId), (void**)out);
}
API int getZones(Zone** arr, uint32_t* n, uint32_t deviceId) { LOCK; return many(dZone, zones(deviceId, nullptr, Filter()), (void**)arr, n); }
API int getZonesForSection(Zone** arr, uint32_t* n, uint32_t deviceId, uint32_t sectionId)
{
    LOCK;
    return many(dZone, zones(deviceId, &sectionId, Filter()), (void**)arr, n);
}
API int getZonesWithParams(Zone** arr, uint32_t* n, const c16* f, uint32_t fn, const c16* v, uint32_t vn, uint32_t deviceId)
{
    LOCK;
    return many(dZone, zones(deviceId, nullptr, Filter(dZone, f, fn, v, vn)), (void**)arr, n);
}
API int getZonesForSectionWithParams(Zone** arr, uint32_t* n, const c16* f, uint32_t fn, const c16* v, uint32_t vn,
    uint32_t deviceId, uint32_t sectionId)
{
    LOCK;
    return many(dZone, zones(deviceId, &sectionId, Filter(dZone, f, fn, v, vn)), (void**)arr, n);
}
API int deleteZone(const c16* s, uint32_t n)
{
    LOCK;
    json d;
    if (!parse(s, n, d)) return ErrorParsing;
    uint32_t dev = (uint32_t)inum(at(d, kDev)), sec = (uint32_t)inum(at(d, kSec)), zone = (uint32_t)inum(at(d, kZone));
    bool ok = zone ? eraseChild(section(dev, sec), "zones", zone) : eraseChild(device(dev), "sections", sec); // zone 0: the section
    return ok ? Success : ErrorReadDbNoData;
}
API int updateZone(Zone** out, const c16* s, uint32_t n)
{
    LOCK;
    *out = nullptr;
    json d;
    if (!parse(s, n, d)) return ErrorParsing;
    json* sec = section((uint32_t)inum(at(d, kDev)), (uint32_t)inum(at(d, kSec)), true);
    json* z = child(sec, "zones", (uint32_t)inum(at(d, "zone_id|zone|id")), true);
    if (!z) return ErrorNoOwnerObjectInDb;
    mergeInto(*z, d);
    return one(dZone, z, (void**)out);
}
API int freeZone(Zone* p) { LOCK; return freeOne(dZone, p); }
API int freeZonesArray(Zone* p, uint32_t n) { LOCK; return freeArr(dZone, p, n); }
