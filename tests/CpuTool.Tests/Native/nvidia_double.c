/*
 * Test double of the NVIDIA native libraries (NVML and the NVAPI bridge) for the tests only. It is
 * built into the test output under both DLL names the program imports, with one GPU whose live
 * offsets and V/F curve a test sets, so the program's own detection, reads and writes run
 * against it.
 */
#include <string.h>

static int live_core_offset, live_memory_offset, live_voltage_boost;

void TestDoubleSetLiveOffsets(int core, int memory, int boost)
{
    live_core_offset = core;
    live_memory_offset = memory;
    live_voltage_boost = boost;
}

int nvmlInit_v2(void) { return 0; }
int nvmlDeviceGetCount_v2(unsigned *count) { *count = 1; return 0; }
static int gpu;
int nvmlDeviceGetHandleByIndex_v2(unsigned index, void **device) { *device = &gpu; return 0; }
int nvmlDeviceGetName(void *device, char *name, int length) { strncpy(name, "Test GPU", length); return 0; }
const char *nvmlErrorString(int result) { return "test double error"; }

int FenroVioNvApiInitialize(void) { return 0; }
int FenroVioNvApiGetArchitectureId(unsigned *id) { *id = 0x190; return 0; }

int FenroVioNvApiGetClockOffsetRange(unsigned domain, int *current, int *minimum, int *maximum)
{
    *current = domain == 0 ? live_core_offset : live_memory_offset;
    *minimum = -1000;
    *maximum = 1000;
    return 0;
}

int FenroVioNvApiGetVoltageBoostPercent(int *percent) { *percent = live_voltage_boost; return 0; }

/* The bridge's V/F point: four 4-byte fields, 16 bytes. */
typedef struct { int frequency_mhz, voltage_mv, offset_mhz; unsigned active; } vf_point;
static vf_point curve[128];
static unsigned curve_count, sent_count, sent_indices[128];
static int sent_targets[128];

void TestDoubleSetVfCurve(const vf_point *points, unsigned count)
{
    memcpy(curve, points, count * sizeof *points);
    curve_count = count;
    sent_count = 0;
}

unsigned TestDoubleGetSentTargets(unsigned *indices, int *targets)
{
    memcpy(indices, sent_indices, sent_count * sizeof *indices);
    memcpy(targets, sent_targets, sent_count * sizeof *targets);
    return sent_count;
}

/* A null buffer asks for the point count only. */
int FenroVioNvApiGetVfCurve(vf_point *points, unsigned capacity, unsigned *count)
{
    *count = points && capacity < curve_count ? capacity : curve_count;
    if (points)
        memcpy(points, curve, *count * sizeof *points);
    return 0;
}

/* A point whose clock is not the expected one is refused with its mismatch code. */
int FenroVioNvApiSetVfCurveFrequencyTargets(const unsigned *indices, const int *expected, const int *targets, unsigned count)
{
    for (unsigned i = 0; i < count; i++)
        if (indices[i] >= curve_count || curve[indices[i]].frequency_mhz + curve[indices[i]].offset_mhz != expected[i])
            return -200000 - (int)indices[i];
    for (unsigned i = 0; i < count; i++)
        curve[indices[i]].offset_mhz = targets[i] - curve[indices[i]].frequency_mhz;
    memcpy(sent_indices, indices, count * sizeof *indices);
    memcpy(sent_targets, targets, count * sizeof *targets);
    sent_count = count;
    return 0;
}

int FenroVioNvApiIsVfCurveModified(unsigned *modified)
{
    *modified = 0;
    for (unsigned i = 0; i < curve_count; i++)
        *modified |= curve[i].offset_mhz != 0;
    return 0;
}
