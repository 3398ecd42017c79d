/* Stand-in for the simulator's native bridge BatcSimConnect.dll (SimConnect), imported by
 * src/SimConnectBindingWrapper.cs; built by gcc into an ELF shared object named BatcSimConnect.dll.
 *
 * Player aircraft: each getAircraftData reads the text file named by env SIM_STATE. It holds
 * key=value tokens split by newlines, spaces, tabs or ';' (one per line, or all on one line);
 * unknown keys are ignored, missing keys keep their defaults. Keys, in the field order of
 * PlayerAircraftData (src/Pathing/Structures.cs):
 *   latitude longitude altitude altitude_pressure heading heading_magnetic com1 com2 xpndr airspeed
 *   groundspeed groundaltitude zulu_time day_of_week time_of_day camera on_ground wing_span
 *   absolute_time
 * and for getAirportData: wind_direction wind_speed baro_hpa. Units as the simulator gives them:
 * degrees, feet, knots, com in MHz (118.250), xpndr as the code's digits (1200), time_of_day 0-3
 * (dawn, day, dusk, night), camera 2 = cockpit (11-17 count as not flying), on_ground 0/1,
 * absolute_time in seconds since 0001-01-01, zulu_time in seconds of the day. Left out,
 * absolute_time, zulu_time and day_of_week (0 = Sunday) come from the clock. groundaltitude is
 * the ground elevation everywhere (a flat world). Sample line:
 *   latitude=47.4502 longitude=-122.3088 altitude=433 heading=160 com1=119.900 xpndr=1200 on_ground=1 groundaltitude=433
 * Without SIM_STATE the state lives in memory; openSimConnect fails (the simulator is not
 * running) while SIM_STATE names a missing file. updateCom1Direct / updateCom2... rewrite the
 * com1= / com2= token in the file (appended when absent), so the next read sees it.
 *
 * Injected aircraft and objects get ids 1, 2, ... at once (getRegisteredObjectId(requestId)) and
 * keep what they are sent (describeObject prints it). Id 0 is the player. Calls on an unknown id
 * return -1, others 0. C# bool arrives as a 4-byte int and strings as char*.
 */
#define _GNU_SOURCE
#include <locale.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    double latitude, longitude, altitude, altitude_pressure, heading, heading_magnetic, com1, com2,
        xpndr, airspeed, groundspeed, groundaltitude, zulu_time;
    int day_of_week, time_of_day, camera, on_ground;
    double wing_span, absolute_time;
} PlayerAircraftData;
typedef struct { double groundAltitude, windDirection, windSpeed, baroHPA; } SimObjectData;

static const char *K[] = {"latitude", "longitude", "altitude", "altitude_pressure", "heading",
    "heading_magnetic", "com1", "com2", "xpndr", "airspeed", "groundspeed", "groundaltitude",
    "zulu_time", "day_of_week", "time_of_day", "camera", "on_ground", "wing_span", "absolute_time",
    "wind_direction", "wind_speed", "baro_hpa"};
enum { LAT, LON, ALT, ALTP, HDG, HDGM, COM1, COM2, XPNDR, IAS, GS, GALT, ZULU, DOW, TOD, CAM, ONG,
    WING, ABST, WDIR, WSPD, BARO, NK };
static double mem[NK] = {[COM1] = 122.8, [COM2] = 121.5, [XPNDR] = 1200, [ZULU] = NAN, [DOW] = NAN,
    [TOD] = 1, [CAM] = 2, [ONG] = 1, [WING] = 35.8, [ABST] = NAN, [BARO] = 1013.25};

static int isdelim(char c) { return c == '\n' || c == '\r' || c == ' ' || c == '\t' || c == ';'; }

static int readfile(char *buf, int cap) {
    const char *p = getenv("SIM_STATE");
    FILE *f = p && *p ? fopen(p, "rb") : NULL;
    if (!f) return -1;
    int n = (int)fread(buf, 1, cap - 1, f);
    fclose(f);
    buf[n] = 0;
    return n;
}

static locale_t clocale(void) {
    static locale_t cl;
    if (!cl) cl = newlocale(LC_ALL_MASK, "C", 0);
    return cl;
}

static void load(double *v) {
    char buf[65536], *s, *save;
    memcpy(v, mem, sizeof mem);
    if (readfile(buf, sizeof buf) >= 0)
        for (s = strtok_r(buf, "\n\r \t;", &save); s; s = strtok_r(NULL, "\n\r \t;", &save)) {
            char *eq = strchr(s, '=');
            if (!eq) continue;
            *eq = 0;
            for (int k = 0; k < NK; k++)
                if (!strcmp(s, K[k])) v[k] = strtod_l(eq + 1, NULL, clocale());
        }
    if (isnan(v[ABST])) v[ABST] = (double)time(NULL) + 62135596800.0;
    if (isnan(v[ZULU])) v[ZULU] = fmod(v[ABST], 86400);
    if (isnan(v[DOW])) v[DOW] = (double)(((int64_t)(v[ABST] / 86400) + 1) % 7);
}

/* Keeps a frequency (Hz) in memory and rewrites its token in the SIM_STATE file. */
static int storefreq(int k, int hz) {
    char buf[65536], out[66000], tok[64];
    mem[k] = hz / 1e6;
    const char *p = getenv("SIM_STATE");
    if (!p || !*p) return 0;
    int n = readfile(buf, sizeof buf), len = (int)strlen(K[k]), i, j = -1;
    if (n < 0) n = 0, buf[0] = 0;
    snprintf(tok, sizeof tok, "%s=%d.%03d", K[k], hz / 1000000, hz / 1000 % 1000);
    for (i = 0; i < n; i++)
        if ((i == 0 || isdelim(buf[i - 1])) && !strncmp(buf + i, K[k], len) && buf[i + len] == '=') {
            for (j = i; j < n && !isdelim(buf[j]); j++) {}
            break;
        }
    if (j >= 0) snprintf(out, sizeof out, "%.*s%s%s", i, buf, tok, buf + j);
    else snprintf(out, sizeof out, "%s%s%s\n", buf, n && !isdelim(buf[n - 1]) ? "\n" : "", tok);
    char tmp[4200];
    snprintf(tmp, sizeof tmp, "%s.tmp", p);
    FILE *f = fopen(tmp, "wb");
    if (!f) return -1;
    fputs(out, f);
    fclose(f);
    return rename(tmp, p) ? -1 : 0;
}

typedef struct {
    int used, aircraft, onground, lights[5], freeze[3], gear, spoilers, flaps, reversers, baro,
        xpndrOn, eng[4];
    char type[128], tail[32], icao[16], xpndr[16];
    double alt, lat, lon, hdg, pitch, bank, speed, cg, throttle, n1[2], n2[2], thr[2];
    float rudder, elevator, aileron;
} Obj;
#define MAXOBJ 8192
#define MAXREQ 65536
static Obj objs[MAXOBJ];
static int reqmap[MAXREQ], nextId = 1, isOpen;

static Obj *find(int id) { return id > 0 && id < MAXOBJ && objs[id].used ? &objs[id] : NULL; }
static double ground(void) { double v[NK]; load(v); return v[GALT]; }

static Obj *add(int req, const char *type, const char *tail, int aircraft) {
    int id = __atomic_fetch_add(&nextId, 1, __ATOMIC_SEQ_CST);
    if (req >= 0 && req < MAXREQ) reqmap[req] = 0;
    if (!isOpen || id >= MAXOBJ) return NULL;
    Obj *o = &objs[id];
    memset(o, 0, sizeof *o);
    snprintf(o->type, sizeof o->type, "%s", type ? type : "");
    snprintf(o->tail, sizeof o->tail, "%s", tail ? tail : "");
    o->used = 1, o->aircraft = aircraft, o->gear = 1;
    if (req >= 0 && req < MAXREQ) reqmap[req] = id;
    return o;
}

#define OBJ(id) Obj *o = find(id); if (!o) return -1;
#define FLAG1(name, stmt) int name(int id) { OBJ(id) stmt; return 0; }
#define FLAG2(name, stmt) int name(int id, int s) { OBJ(id) stmt; return 0; }

/* The simulator is not running when SIM_STATE names a file that does not exist. */
int openSimConnect(void) {
    const char *p = getenv("SIM_STATE");
    if (p && *p && access(p, F_OK)) return -1;
    isOpen = 1;
    return 0;
}
int closeSimConnect(void) { isOpen = 0; return 0; }
int registerDataDefinition(void) { return isOpen ? 0 : -1; }
int getNextDispatch(void) { return 0; }

PlayerAircraftData getAircraftData(void) {
    double v[NK];
    load(v);
    PlayerAircraftData d = {v[LAT], v[LON], v[ALT], v[ALTP], v[HDG], v[HDGM], v[COM1], v[COM2],
        v[XPNDR], v[IAS], v[GS], v[GALT], v[ZULU], (int)v[DOW], (int)v[TOD], (int)v[CAM],
        (int)v[ONG], v[WING], v[ABST]};
    return d;
}

SimObjectData getAirportData(int id) {
    double v[NK];
    SimObjectData d = {0, 0, 0, 0};
    if (id != 0 && !find(id)) return d;
    load(v);
    d.groundAltitude = v[GALT], d.windDirection = v[WDIR], d.windSpeed = v[WSPD], d.baroHPA = v[BARO];
    return d;
}

/* Height above the ground, feet. */
double getGroundAlt(int id) {
    double v[NK];
    if (id == 0) { load(v); return v[ALT] - v[GALT]; }
    Obj *o = find(id);
    return o ? o->alt - ground() : -1;
}

double getPlaneAlt(int id) {
    double v[NK];
    if (id == 0) { load(v); return v[ALT]; }
    Obj *o = find(id);
    return o ? o->alt : -1;
}

int injectAircraft(int req, const char *type, const char *tail, double alt, double lat, double lon,
                   double hdg, double p, double b, int64_t aspd, int onground) {
    Obj *o = add(req, type, tail, 1);
    if (!o) return -1;
    o->alt = alt, o->lat = lat, o->lon = lon, o->hdg = hdg, o->pitch = p, o->bank = b;
    o->speed = (double)aspd, o->onground = onground != 0;
    return 0;
}

int injectObject(int req, const char *type, double lat, double lon, double hdg) {
    Obj *o = add(req, type, "", 0);
    if (!o) return -1;
    o->lat = lat, o->lon = lon, o->hdg = hdg, o->onground = 1, o->alt = ground();
    return 0;
}

int injectStaticAircraft(int req, const char *type, const char *tail, const char *icao) {
    Obj *o = add(req, type, tail, 1);
    if (!o) return -1;
    snprintf(o->icao, sizeof o->icao, "%s", icao ? icao : "");
    o->onground = 1, o->alt = ground();
    return 0;
}

int getRegisteredObjectId(int req) { return req >= 0 && req < MAXREQ ? reqmap[req] : 0; }

int removeAircraft(int id) { OBJ(id) o->used = 0; return 0; }

int updateAircraftGroundAlternate(int id, double lat, double lon, double hdg, double aspd, double cg,
                                  double staticPitch) {
    OBJ(id)
    o->lat = lat, o->lon = lon, o->hdg = hdg, o->speed = aspd, o->cg = cg, o->pitch = staticPitch;
    o->alt = ground() + cg, o->onground = 1;
    return 0;
}

int updateAircraftGround(int id, double lat, double lon, double hdg, double aspd) {
    OBJ(id)
    o->lat = lat, o->lon = lon, o->hdg = hdg, o->speed = aspd, o->alt = ground() + o->cg, o->onground = 1;
    return 0;
}

int updateAircraft(int id, double alt, double lat, double lon, double hdg, double p, double b, double aspd) {
    OBJ(id)
    o->alt = alt, o->lat = lat, o->lon = lon, o->hdg = hdg, o->pitch = p, o->bank = b, o->speed = aspd;
    o->onground = 0;
    return 0;
}

int updateEngines(int id, double e1n1, double e2n1, double e1n2, double e2n2, double t1, double t2) {
    OBJ(id)
    o->n1[0] = e1n1, o->n1[1] = e2n1, o->n2[0] = e1n2, o->n2[1] = e2n2, o->thr[0] = t1, o->thr[1] = t2;
    return 0;
}

int updateCom1Direct(int oldHz, int newHz) { (void)oldHz; return storefreq(COM1, newHz); }
int updateCom1MSFS2020(int hz) { return storefreq(COM1, hz); }
int updateCom1A380(int hz) { return storefreq(COM1, hz); }
int updateCom2(int hz) { return storefreq(COM2, hz); }
int updateCom2MSFS2020(int hz) { return storefreq(COM2, hz); }

int updateXPNDR(int id, const char *code, int on) {
    OBJ(id)
    snprintf(o->xpndr, sizeof o->xpndr, "%s", code ? code : "");
    o->xpndrOn = on != 0;
    return 0;
}

FLAG2(setNavLights, o->lights[0] = s != 0)
FLAG2(setLandingLights, o->lights[1] = s != 0)
FLAG2(setTaxiLights, o->lights[2] = s != 0)
FLAG2(setBeaconLights, o->lights[3] = s != 0)
FLAG2(setStrobeLights, o->lights[4] = s != 0)
FLAG2(setFreezeAIControl, o->freeze[0] = s != 0)
FLAG2(setFreezeAIAltitude, o->freeze[1] = s != 0)
FLAG2(setFreezeAIAttitude, o->freeze[2] = s != 0)
FLAG1(setGearUp, o->gear = 0)
FLAG1(setGearDown, o->gear = 1)
FLAG1(forceGearDown, o->gear = 1)
FLAG1(setSpoilersOn, o->spoilers = 1)
FLAG1(setSpoilersOff, o->spoilers = 0)
FLAG1(setFlaps, o->flaps = 1)
FLAG1(retractFlaps, o->flaps = 0)
FLAG1(setReversersOn, o->reversers = 1)
FLAG1(setThrottle10, o->throttle = 10)
FLAG1(setThrottle40, o->throttle = 40)
FLAG1(setThrottle90, o->throttle = 90)
FLAG1(setThrottle100, o->throttle = 100)
FLAG1(setBaro, o->baro = 1)
FLAG1(setEngineStartup, for (int e = 0; e < 4; e++) o->eng[e] = 1)
FLAG1(setEngineShutdown, for (int e = 0; e < 4; e++) o->eng[e] = 0)

int setEngineState(int id, int engine, int s) {
    OBJ(id)
    if (engine < 1 || engine > 4) return -1;
    o->eng[engine - 1] = s != 0;
    return 0;
}

int forceAltitude(int id, double alt) { OBJ(id) o->alt = alt; return 0; }
int forcePitch(int id, double pitch) { OBJ(id) o->pitch = pitch; return 0; }

int updateFlightControls(int id, float rudder, float elevator, float aileron) {
    OBJ(id)
    o->rudder = rudder, o->elevator = elevator, o->aileron = aileron;
    return 0;
}

/* Not imported by src: prints an object's state for tests and logs; returns the length or -1. */
int describeObject(int id, char *buf, int len) {
    OBJ(id)
    locale_t old = uselocale(clocale());
    int n = snprintf(buf, len,
        "type=%s tail=%s icao=%s aircraft=%d lat=%.7f lon=%.7f alt=%.2f heading=%.2f pitch=%.2f "
        "bank=%.2f speed=%.1f cg=%.2f on_ground=%d nav=%d landing=%d taxi=%d beacon=%d strobe=%d "
        "freeze_control=%d freeze_altitude=%d freeze_attitude=%d gear=%d spoilers=%d flaps=%d "
        "reversers=%d baro=%d throttle=%.0f engines=%d%d%d%d n1=%.1f,%.1f n2=%.1f,%.1f "
        "throttles=%.1f,%.1f xpndr=%s xpndr_on=%d rudder=%.2f elevator=%.2f aileron=%.2f",
        o->type, o->tail, o->icao, o->aircraft, o->lat, o->lon, o->alt, o->hdg, o->pitch, o->bank,
        o->speed, o->cg, o->onground, o->lights[0], o->lights[1], o->lights[2], o->lights[3],
        o->lights[4], o->freeze[0], o->freeze[1], o->freeze[2], o->gear, o->spoilers, o->flaps,
        o->reversers, o->baro, o->throttle, o->eng[0], o->eng[1], o->eng[2], o->eng[3], o->n1[0],
        o->n1[1], o->n2[0], o->n2[1], o->thr[0], o->thr[1], o->xpndr, o->xpndrOn, o->rudder,
        o->elevator, o->aileron);
    uselocale(old);
    return n;
}
