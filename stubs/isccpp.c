/*
 * Stand-in for isccpp, the native driver of the NIR spectrometer and its motor driver.
 * It is not the device: it computes plain results from what the caller set (config, lamp,
 * gain, repeats, reference) so that the C# wrapper runs without hardware. See DEVICE.md.
 * Build: gcc -shared -fPIC -o <output dir>/libisccpp.so stubs/isccpp.c -lm
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_CFGS 20
#define MAX_SECTIONS 5
#define MAXP 4400
#define MAXRAW (MAXP + MAXP / 24)
#define DARK_PER_GAIN 40
#define PEAK_LIMIT 8388608.0 /* 2^23 */

#pragma pack(push, 1)
typedef struct {
    char ModelName[32];
    char SerialNumber[8];
    char ModelIdentifier[4];
    uint16_t MinWavelength;
    uint16_t MaxWavelength;
} DeviceInfo;

typedef struct {
    double ShiftVector[3];
    double PixelToWavelength[3];
} CalibCoeffs;

typedef struct {
    uint8_t section_scan_type;
    uint8_t width_px;
    uint16_t wavelength_start_nm;
    uint16_t wavelength_end_nm;
    uint16_t num_patterns;
    uint16_t exposure_time;
} SlewScanSection;

typedef struct {
    uint8_t scan_type;
    uint16_t scanConfigIndex;
    char ScanConfig_serial_number[8];
    char config_name[40];
    uint16_t num_repeats;
    uint8_t num_sections;
    SlewScanSection section[MAX_SECTIONS];
} SlewScanConfig;
#pragma pack(pop)

/* One scan's own data: a sample or a reference. */
typedef struct {
    int n;
    int counts[MAXP];
    SlewScanConfig cfg;
    uint8_t pga, auto_pga;
    uint8_t dt[6];
    double sensor[124];
    char serial[8];
} Spectrum;

/* The current result, also the content of a bin file. */
typedef struct {
    char magic[8];
    int n, nraw;
    double wl[MAXP], absorbance[MAXP], reflectance[MAXP], raw[MAXRAW];
    Spectrum sample, ref;
    DeviceInfo dev;
    CalibCoeffs cal;
    uint16_t ref_flag, sample_flag;
} Result;

static const char MAGIC[8] = "ISCSTND";
static const double EXPOSURES_MS[7] = {0.635, 1.27, 2.54, 5.08, 15.24, 30.48, 60.96};
static const char *MODES[3] = {"Column", "Hadamard", "Slew"};

static int attached = 1, dev_open = 0, motor_open = 0;
static DeviceInfo dev = {"NIR-S-T13", "5100123", "T13", 900, 1700};
static CalibCoeffs cal = {{0, 0, 0}, {895.0, 0.95, 0.00001}};
static uint32_t err_status = 0, err_code = 0;
static SlewScanConfig cfg_list[MAX_CFGS];
static int cfg_count = 0, active_idx = 0;
static SlewScanConfig cur_cfg;
static int has_cfg = 0, num_repeats = 1, lamp = 0, scans_done = 0;
static unsigned lamp_delay_ms = 500;
static int pga_auto = 1, pga_gain = 1;
static Spectrum local_ref;
static int has_local_ref = 0;
static Result result;
static int button_scan = 0;

/* ---------- stand-in controls ---------- */
void StandIn_SetAttached(int a) { attached = a; if (!a) dev_open = 0; }
void StandIn_SetDeviceInfo(const DeviceInfo *d) { dev = *d; }
int DLPSDK_API_Scan_PerformScan(int ref_sel);
/* The device's scan button: the scan it starts uses the current config and the built-in reference. */
int StandIn_PressButton(void) { int r = DLPSDK_API_Scan_PerformScan(0); button_scan = 1; return r; }

/* ---------- helpers ---------- */
static int valid_gain(int g) { return g == 1 || g == 2 || g == 4 || g == 8 || g == 16 || g == 32 || g == 64; }

static double nm_to_column(double nm, const double *c)
{
    if (c[2] == 0) return (nm - c[0]) / c[1];
    return (-c[1] + sqrt(c[1] * c[1] - 4 * c[2] * (c[0] - nm))) / (2 * c[2]);
}

static int max_resolution(const SlewScanConfig *cfg, int s, const CalibCoeffs *co)
{
    if (s < 0 || s >= cfg->num_sections || s >= MAX_SECTIONS) return -1;
    const SlewScanSection *sec = &cfg->section[s];
    double span = fabs(nm_to_column(sec->wavelength_end_nm, co->PixelToWavelength) -
                       nm_to_column(sec->wavelength_start_nm, co->PixelToWavelength));
    return (int)span - sec->width_px + 1;
}

static int hadamard_patterns(const SlewScanConfig *cfg, int s)
{
    if (s < 0 || s >= cfg->num_sections || s >= MAX_SECTIONS) return -1;
    int n = cfg->section[s].num_patterns;
    if (cfg->section[s].section_scan_type != 1) return n;
    int k = 1;
    while (4 * k - 1 < n) k++;
    return 4 * k - 1;
}

static int same_patterns(const SlewScanConfig *a, const SlewScanConfig *b)
{
    return a->num_sections == b->num_sections &&
           memcmp(a->section, b->section, sizeof(SlewScanSection) * (a->num_sections > MAX_SECTIONS ? MAX_SECTIONS : a->num_sections)) == 0;
}

static double lamp_curve(double nm) { return 20000.0 * exp(-pow((nm - 1250.0) / 700.0, 2)); }

/* The sample: a flat 0.6 with two absorption dips. */
static double sample_reflectance(double nm)
{
    return 0.6 * (1 - 0.3 * exp(-pow((nm - 1200.0) / 30.0, 2)) - 0.4 * exp(-pow((nm - 1450.0) / 40.0, 2)));
}

static int fail(uint32_t code) { err_status = 1; err_code = code; return -1; }

static int widths[MAXP]; /* pattern width of each point of the current config */

static int fill_wavelengths(double *wl)
{
    int n = 0;
    for (int s = 0; s < cur_cfg.num_sections; s++) {
        const SlewScanSection *sec = &cur_cfg.section[s];
        for (int i = 0; i < sec->num_patterns && n < MAXP; i++, n++) {
            wl[n] = sec->wavelength_start_nm + (sec->wavelength_end_nm - sec->wavelength_start_nm) * (double)i / (sec->num_patterns - 1);
            widths[n] = sec->width_px;
        }
    }
    return n;
}

/* Scans a target of reflectance 1 (white) or the sample; the gain is fixed or the largest
   that keeps the peak count under 2^23. */
static void scan_spectrum(Spectrum *sp, const double *wl, int n, int white, int lamp_on, int auto_gain, int gain)
{
    double peak = 0;
    for (int i = 0; i < n; i++) {
        double v = lamp_on ? lamp_curve(wl[i]) * widths[i] * (white ? 1.0 : sample_reflectance(wl[i])) : DARK_PER_GAIN;
        if (v > peak) peak = v;
    }
    if (auto_gain)
        for (gain = 64; gain > 1 && peak * gain >= PEAK_LIMIT; gain /= 2);
    memset(sp, 0, sizeof *sp);
    sp->n = n;
    for (int i = 0; i < n; i++)
        sp->counts[i] = lamp_on ? (int)lround(lamp_curve(wl[i]) * widths[i] * gain * (white ? 1.0 : sample_reflectance(wl[i])))
                                : DARK_PER_GAIN * gain;
    sp->cfg = cur_cfg;
    sp->pga = (uint8_t)gain;
    sp->auto_pga = (uint8_t)auto_gain;
    time_t now = time(NULL);
    struct tm *t = localtime(&now);
    sp->dt[0] = (uint8_t)(t->tm_year % 100); sp->dt[1] = (uint8_t)(t->tm_mon + 1); sp->dt[2] = (uint8_t)t->tm_mday;
    sp->dt[3] = (uint8_t)t->tm_hour; sp->dt[4] = (uint8_t)t->tm_min; sp->dt[5] = (uint8_t)t->tm_sec;
    sp->sensor[0] = 25.0 + 0.1 * scans_done + lamp_delay_ms / 10000.0; /* temperature, warming with use */
    sp->sensor[1] = 40.0;                                               /* humidity */
    memcpy(sp->serial, dev.SerialNumber, sizeof sp->serial);
}

static void compute_ratio(void)
{
    for (int i = 0; i < result.n; i++) {
        double r = ((double)result.sample.counts[i] / result.sample.pga) / ((double)result.ref.counts[i] / result.ref.pga);
        result.reflectance[i] = r;
        result.absorbance[i] = -log10(r);
    }
}

static void utf16_to_utf8(const uint16_t *w, char *out, size_t cap)
{
    size_t o = 0;
    for (; *w && o + 4 < cap; w++) {
        unsigned c = *w;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

/* ---------- device ---------- */
int DLPSDK_API_Device_Enumerate(void) { return attached ? 1 : 0; }
int DLPSDK_API_Device_Open(void) { if (!attached) return -1; dev_open = 1; return 0; }
int DLPSDK_API_Device_IsConnected(void) { return attached && dev_open ? 1 : 0; }
int DLPSDK_API_Device_GetDeviceInfo(DeviceInfo *d) { if (!attached) return -1; *d = dev; return 0; }
int DLPSDK_API_Device_GetCalibStruct(CalibCoeffs *c) { if (!attached) return -1; *c = cal; return 0; }
int DLPSDK_API_Device_GetButtonScanStatus(void) { int s = button_scan; button_scan = 0; return s; }
int DLPSDK_API_Device_ReadErrorStatusAndCode(uint32_t *status, uint32_t *code)
{
    *status = err_status;
    *code = err_code;
    return 0;
}

/* ---------- scan configurations ---------- */
int DLPSDK_API_ScanConfig_GetTargetConfigListNum(void) { return cfg_count; }
int DLPSDK_API_ScanConfig_GetTargetConfigList(SlewScanConfig *list)
{
    memcpy(list, cfg_list, sizeof(SlewScanConfig) * cfg_count);
    return 0;
}
int DLPSDK_API_ScanConfig_SetTargetConfigList(const SlewScanConfig *list, int len)
{
    if (len < 0 || len > MAX_CFGS) return -1;
    memcpy(cfg_list, list, sizeof(SlewScanConfig) * len);
    cfg_count = len;
    if (active_idx >= len) active_idx = 0;
    return 0;
}
int DLPSDK_API_ScanConfig_SetScanConfig(const SlewScanConfig *cfg);
int DLPSDK_API_ScanConfig_SetActiveScanIndex(int index)
{
    if (index < 0 || index >= cfg_count) return -1;
    if (DLPSDK_API_ScanConfig_SetScanConfig(&cfg_list[index]) != 0) return -1;
    active_idx = index;
    return 0;
}
int DLPSDK_API_ScanConfig_GetActiveScanIndex(void) { return active_idx; }
int DLPSDK_API_ScanConfig_GetMaxResolutions(const SlewScanConfig *cfg, int s) { return max_resolution(cfg, s, &cal); }
int DLPSDK_API_ScanConfig_GetMaxResolutionsWithCoeffs(const SlewScanConfig *cfg, int s, const CalibCoeffs *c) { return max_resolution(cfg, s, c); }
int DLPSDK_API_ScanConfig_GetHadamardUsedPatterns(const SlewScanConfig *cfg, int s) { return hadamard_patterns(cfg, s); }
int DLPSDK_API_ScanConfig_GetHadamardUsedPatternsWithCoeffs(const SlewScanConfig *cfg, int s, const CalibCoeffs *c)
{
    (void)c;
    return hadamard_patterns(cfg, s);
}
int DLPSDK_API_ScanConfig_SetScanConfig(const SlewScanConfig *cfg)
{
    int total = 0;
    if (cfg->num_sections < 1 || cfg->num_sections > MAX_SECTIONS || cfg->num_repeats < 1) return -1;
    for (int s = 0; s < cfg->num_sections; s++) {
        const SlewScanSection *sec = &cfg->section[s];
        if (sec->wavelength_start_nm >= sec->wavelength_end_nm || sec->wavelength_start_nm < dev.MinWavelength ||
            sec->wavelength_end_nm > dev.MaxWavelength || sec->width_px < 2 || sec->num_patterns < 2 ||
            sec->num_patterns > max_resolution(cfg, s, &cal) || sec->exposure_time >= 7)
            return -1;
        total += sec->num_patterns;
    }
    if (total > MAXP) return -1;
    cur_cfg = *cfg;
    has_cfg = 1;
    num_repeats = cfg->num_repeats;
    return 0;
}

/* ---------- conversions ---------- */
const char *DLPSDK_API_ScanConfig_ScanTypeIndexToMode(int i) { return i >= 0 && i < 3 ? MODES[i] : NULL; }
int DLPSDK_API_ScanConfig_WidthItemsCount(void) { return 59; }
int DLPSDK_API_ScanConfig_WidthIndexToPixel(int i) { return i >= 0 && i < 59 ? i + 2 : -1; }
int DLPSDK_API_ScanConfig_WidthPixelToIndex(int p) { return p >= 2 && p <= 60 ? p - 2 : -1; }
int DLPSDK_API_ScanConfig_ExposureItemsCount(void) { return 7; }
double DLPSDK_API_ScanConfig_ExposureIndexToTime(int i) { return i >= 0 && i < 7 ? EXPOSURES_MS[i] : -1; }

/* ---------- scan settings ---------- */
void DLPSDK_API_Scan_SetLamp(int control) { lamp = control; }
int DLPSDK_API_Scan_SetLampDelay(unsigned ms)
{
    if (ms < 350) return -1;
    lamp_delay_ms = ms;
    return 0;
}
double DLPSDK_API_Scan_GetEstimatedScanTime(void)
{
    if (!has_cfg) return -1;
    double ms = 0;
    for (int s = 0; s < cur_cfg.num_sections; s++)
        ms += cur_cfg.section[s].num_patterns * EXPOSURES_MS[cur_cfg.section[s].exposure_time] * num_repeats;
    return (ms + lamp_delay_ms) / 1000.0;
}
int DLPSDK_API_Scan_SetScanNumRepeats(uint16_t n)
{
    if (n < 1) return -1;
    num_repeats = n;
    return 0;
}
int DLPSDK_API_Scan_GetScanNumRepeats(void) { return num_repeats; }
int DLPSDK_API_Scan_SetFixedPGAGain(int isFixed, uint8_t gain)
{
    if (isFixed && !valid_gain(gain)) return -1;
    pga_auto = !isFixed;
    if (isFixed) pga_gain = gain;
    return 0;
}
int DLPSDK_API_Scan_SetPGAGain(uint8_t gain)
{
    if (!valid_gain(gain)) return -1;
    pga_gain = gain;
    pga_auto = 0;
    return 0;
}
int DLPSDK_API_Scan_GetPGAGain(void) { return pga_gain; }

/* ---------- scanning and references ---------- */
int DLPSDK_API_Scan_PerformScan(int ref_sel)
{
    static double wl[MAXP];
    static Spectrum white;
    if (!dev_open || !attached) return fail(1);
    if (!has_cfg) return fail(2);
    if (ref_sel == 1 && (!has_local_ref || !same_patterns(&local_ref.cfg, &cur_cfg))) return fail(3);
    int n = fill_wavelengths(wl);

    memset(&result, 0, sizeof result);
    scan_spectrum(&result.sample, wl, n, ref_sel == 2, lamp != 2, pga_auto, pga_gain);
    pga_gain = result.sample.pga;
    if (ref_sel == 2) {            /* SCAN_REF_NEW: a white scan kept as the local reference */
        local_ref = result.sample;
        has_local_ref = 1;
        result.ref = local_ref;
    } else if (ref_sel == 1) {     /* SCAN_REF_PREV */
        result.ref = local_ref;
    } else {                       /* SCAN_REF_BUILT_IN: the factory's white reference */
        scan_spectrum(&white, wl, n, 1, 1, 1, 1);
        result.ref = white;
    }
    result.n = n;
    memcpy(result.wl, wl, sizeof(double) * n);
    compute_ratio();
    result.nraw = 0;
    for (int i = 0; i < n; i++) {
        result.raw[result.nraw++] = result.sample.counts[i];
        if ((i + 1) % 24 == 0) result.raw[result.nraw++] = DARK_PER_GAIN * result.sample.pga;
    }
    result.dev = dev;
    result.cal = cal;
    scans_done++;
    err_status = err_code = 0;
    return 0;
}
int DLPSDK_API_GetRefTime(int ref_sel)
{
    static double wl[MAXP];
    if (ref_sel == 1) {
        if (!has_local_ref) return -1;
        result.ref = local_ref;
    } else {
        if (!has_cfg) return -1;
        scan_spectrum(&result.ref, wl, fill_wavelengths(wl), 1, 1, 1, 1);
    }
    return 0;
}
int DLPSDK_API_Scan_SaveReferenceScan(void)
{
    if (result.sample.n == 0) return -1;
    local_ref = result.sample;
    has_local_ref = 1;
    return 0;
}
int DLPSDK_API_Scan_IsLocalReferenceExist(void) { return has_local_ref && same_patterns(&local_ref.cfg, &cur_cfg) ? 0 : -1; }
int DLPSDK_API_Scan_CheckLocalReferenceExist(const SlewScanConfig *cfg) { return has_local_ref && same_patterns(&local_ref.cfg, cfg) ? 0 : -1; }
int DLPSDK_API_Scan_IsLocalRefScanAutoPGA(void) { return has_local_ref && local_ref.auto_pga ? 1 : 0; }

/* ---------- the current result ---------- */
int DLPSDK_API_Scan_GetScanDataLength(void) { return result.n; }
int DLPSDK_API_Scan_GetRawAdcLength(void) { return result.nraw; }
void DLPSDK_API_Scan_GetWavelengths(double *p) { memcpy(p, result.wl, sizeof(double) * result.n); }
void DLPSDK_API_Scan_GetIntensities(int *p) { memcpy(p, result.sample.counts, sizeof(int) * result.n); }
void DLPSDK_API_Scan_GetRefIntensities(int *p) { memcpy(p, result.ref.counts, sizeof(int) * result.n); }
void DLPSDK_API_Scan_GetAbsorbance(double *p) { memcpy(p, result.absorbance, sizeof(double) * result.n); }
void DLPSDK_API_Scan_GetReflectance(double *p) { memcpy(p, result.reflectance, sizeof(double) * result.n); }
void DLPSDK_API_Scan_GetRawData(double *p) { memcpy(p, result.raw, sizeof(double) * result.nraw); }
void DLPSDK_API_Scan_GetScanSerialNumber(char *p) { memcpy(p, result.sample.serial, 8); p[8] = 0; }
void DLPSDK_API_Scan_GetRefScanSerialNumber(char *p) { memcpy(p, result.ref.serial, 8); p[8] = 0; }
uint8_t DLPSDK_API_Scan_GetScanPGAGain(void) { return result.sample.pga; }
uint8_t DLPSDK_API_Scan_GetRefScanPGAGain(void) { return result.ref.pga; }
void DLPSDK_API_Scan_GetScanConfig(SlewScanConfig *c) { *c = result.sample.cfg; }
void DLPSDK_API_Scan_GetRefScanConfig(SlewScanConfig *c) { *c = result.ref.cfg; }
void DLPSDK_API_Scan_GetScanDateTime(uint8_t *p) { memcpy(p, result.sample.dt, 6); }
void DLPSDK_API_Scan_GetRefScanDateTime(uint8_t *p) { memcpy(p, result.ref.dt, 6); }
void DLPSDK_API_Scan_GetScanSensorData(double *p) { memcpy(p, result.sample.sensor, sizeof result.sample.sensor); }
void DLPSDK_API_Scan_GetRefScanSensorData(double *p) { memcpy(p, result.ref.sensor, sizeof result.ref.sensor); }
void DLPSDK_API_Scan_GetCalibStruct(CalibCoeffs *c) { *c = result.cal; }
void DLPSDK_API_Scan_GetDeviceInfo(DeviceInfo *d) { *d = result.dev; }

/* ---------- files ---------- */
int DLPSDK_API_Scan_SaveScanResultToBinFile(const uint16_t *wname, uint16_t refFlag, uint16_t sampleFlag)
{
    char name[4096];
    if (result.n == 0) return -1;
    utf16_to_utf8(wname, name, sizeof name);
    FILE *f = fopen(name, "wb");
    if (!f) return -1;
    memcpy(result.magic, MAGIC, sizeof MAGIC);
    result.ref_flag = refFlag;
    result.sample_flag = sampleFlag;
    size_t ok = fwrite(&result, sizeof result, 1, f);
    fclose(f);
    return ok == 1 ? 0 : -1;
}
int DLPSDK_API_Scan_ReadScanResultFromBinFile(const uint16_t *wname)
{
    static Result loaded;
    char name[4096];
    utf16_to_utf8(wname, name, sizeof name);
    FILE *f = fopen(name, "rb");
    if (!f) return -1;
    size_t ok = fread(&loaded, sizeof loaded, 1, f);
    fclose(f);
    if (ok != 1 || memcmp(loaded.magic, MAGIC, sizeof MAGIC) != 0) return -1;
    result = loaded;
    return 0;
}

/* Splits one line at the delimiter, in place; returns the cell count. */
static int split(char *line, char delim, char **cells, int max)
{
    int n = 0;
    line[strcspn(line, "\r\n")] = 0;
    for (char *p = line; n < max;) {
        cells[n++] = p;
        p = strchr(p, delim);
        if (!p) break;
        *p++ = 0;
    }
    return n;
}

static int parse_number(const char *s, double *v)
{
    char *end;
    *v = strtod(s, &end);
    return end != s;
}

int DLPSDK_API_Scan_ReadScanResultFromCsvFile(const uint16_t *wname, uint16_t delimiter)
{
    static char line[65536];
    char name[4096], *cells[256];
    int col_wl = -1, col[4] = {-1, -1, -1, -1}; /* Reference, Sample, Absorbance, Reflectance */
    const char *names[4] = {"Reference Signal", "Sample Signal", "Absorbance", "Reflectance"};
    utf16_to_utf8(wname, name, sizeof name);
    FILE *f = fopen(name, "r");
    if (!f) return -1;

    memset(&result, 0, sizeof result);
    while (fgets(line, sizeof line, f)) {
        int n = split(line, (char)delimiter, cells, 256);
        if (col_wl < 0) {
            for (int c = 0; c < n; c++) {
                if (col_wl < 0 && strncmp(cells[c], "Wavelength", 10) == 0) col_wl = c;
                for (int k = 0; k < 4; k++)
                    if (col[k] < 0 && strstr(cells[c], names[k])) col[k] = c;
            }
            continue;
        }
        double v[5];
        if (col_wl >= n || !parse_number(cells[col_wl], &v[0]) || result.n >= MAXP) break;
        for (int k = 0; k < 4; k++)
            v[k + 1] = col[k] >= 0 && col[k] < n && parse_number(cells[col[k]], &v[k + 1]) ? v[k + 1] : 0;
        int i = result.n++;
        result.wl[i] = v[0];
        result.ref.counts[i] = (int)v[1];
        result.sample.counts[i] = (int)v[2];
        result.absorbance[i] = v[3];
        result.reflectance[i] = v[4];
    }
    fclose(f);
    if (result.n == 0) return -1;

    int mask = 0;
    for (int k = 0; k < 4; k++)
        if (col[k] >= 0) mask |= 1 << k;
    result.sample.n = result.ref.n = result.n;
    result.sample.pga = result.ref.pga = 1;
    if ((mask & 3) == 3)
        for (int i = 0; i < result.n; i++) {
            double r = (double)result.sample.counts[i] / result.ref.counts[i];
            if (!(mask & 4)) result.absorbance[i] = -log10(r);
            if (!(mask & 8)) result.reflectance[i] = r;
        }
    result.dev = dev;
    result.cal = cal;
    return mask;
}

/* ---------- motor driver ---------- */
int DLPSDK_API_Open_Motor_Driver(void) { motor_open = 1; return 0; }
int DLPSDK_API_Close_Motor_Driver(void) { if (!motor_open) return -1; motor_open = 0; return 0; }
int DLPSDK_API_Motor_Driver_Status(void) { return motor_open ? 1 : 0; }
int DLPSDK_API_Motor_Start(void) { return motor_open ? 0 : -1; }
int DLPSDK_API_Motor_Stop(void) { return motor_open ? 0 : -1; }
int DLPSDK_API_Set_Motor_Speed(uint8_t speed) { (void)speed; return motor_open ? 0 : -1; }
