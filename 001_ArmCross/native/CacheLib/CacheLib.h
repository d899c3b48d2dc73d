// libCacheLib: the client's local cache (in-memory), P/Invoked by Utils/CacheController/Linux64.cs.
// Struct layouts: natural LP64 C layout, as the managed marshalers read them.
#pragma once
#include <cstddef>
#include <cstdint>

typedef char16_t c16;
typedef int32_t BOOL32; // BOOL* points to an int32 0/1

enum Result { Success = 0, ErrorUnsupportedOs = 1, ErrorUnsupportedOsVersion = 2, ErrorMemoryAllocation = 3,
    ErrorMemoryDeallocation = 4, ErrorParsing = 5, ErrorConnectToDb = 6, ErrorReadDb = 7, ErrorReadDbNoData = 8,
    ErrorWriteDb = 9, ErrorParameters = 10, ErrorNoOwnerObjectInDb = 11, ErrorUnknown = 255 };

enum State { NotStarted = 0, Starting = 1, Started = 2 };

struct Locale { uint32_t id; c16* iso; c16* description; };
struct Location { uint32_t id; double* latitude; double* longitude; };
struct Person { uint32_t id; c16* name; c16* phone; c16* email; c16* postal; };
struct Organization { uint32_t id; c16* inn; c16* officialName; c16* shortName; c16* kpp; c16* ogrn; c16* address;
    Person* contact; Locale* locale; };
struct Domain { uint32_t id; c16* name; uint32_t* orgId; Locale* locale; };
struct User { uint32_t id; c16* name; c16* login; c16* contacts; BOOL32* isActive; uint32_t* domainId; uint32_t* roles;
    uint64_t* phone; Domain* domain; uint32_t* orgId; };
struct Event { uint32_t id; uint32_t* time; int32_t* deviceId; uint32_t* sectionId; uint32_t* zoneId; uint8_t* isActive;
    uint8_t* classNumber; uint8_t* detector; uint8_t* reason; uint32_t* localTime; int32_t* channel; c16* data;
    uint8_t* reviewId; uint8_t* reviewState; uint32_t* userId; BOOL32* isClosed; BOOL32* affect; c16* jData;
    uint32_t* deviceAccount; c16* sectionName; c16* zoneName; c16* domainName; };
struct Contractor { uint32_t id; c16* inn; uint32_t* type; c16* officialName; c16* name; c16* extra; };
struct Contract { uint32_t id; c16* number; Contractor* contractor; uint32_t* status; uint32_t* date; c16* description;
    c16* extra; User* user; };
struct Zone { uint32_t id; c16* name; uint32_t *detector, *physic, *form, *flags, *delay, *scheduleId, *tracert, *uidType,
    *arm; };
struct Section { uint32_t id; c16* name; uint32_t* scheduleId; Zone* zones; uint32_t zonesSize; uint32_t *tracert, *flags,
    *detector, *arm, *physic, *form, *delay, *uidType; };
struct DeviceUser { uint32_t id; c16* name; c16* comment; c16* phone; uint32_t* sectionIds; uint32_t sectionIdsSize; };
struct Device { uint32_t id; uint32_t* account; Domain* domain; uint32_t* configVersion; Section* sections;
    uint32_t sectionsSize; DeviceUser* deviceUsers; uint32_t deviceUsersSize; BOOL32* isParted; uint32_t* clusterId;
    uint32_t* domainId; };
struct Site { uint32_t id; c16* name; c16* comment; c16* extra; BOOL32* isCrossing; Domain* domain; c16* address;
    Contract* contract; int32_t* contractStatus; uint32_t *type, *category, *armMode; BOOL32* isDelegated;
    Device* devices; uint32_t devicesSize; uint32_t* domainId; Location* location; int32_t* contractId;
    BOOL32* isSitePlanExists; };

static_assert(sizeof(Locale) == 24 && sizeof(Location) == 24 && sizeof(Person) == 40, "layout");
static_assert(sizeof(Organization) == 72 && offsetof(Organization, locale) == 64, "layout");
static_assert(sizeof(Domain) == 32 && sizeof(User) == 80 && offsetof(User, orgId) == 72, "layout");
static_assert(sizeof(Event) == 176 && offsetof(Event, jData) == 136 && offsetof(Event, domainName) == 168, "layout");
static_assert(sizeof(Contractor) == 48 && sizeof(Contract) == 64, "layout");
static_assert(sizeof(Zone) == 88 && sizeof(Section) == 104 && offsetof(Section, tracert) == 40, "layout");
static_assert(sizeof(DeviceUser) == 48 && sizeof(Device) == 88 && offsetof(Device, isParted) == 64, "layout");
static_assert(sizeof(Site) == 152 && offsetof(Site, devicesSize) == 112 && offsetof(Site, isSitePlanExists) == 144,
    "layout");
