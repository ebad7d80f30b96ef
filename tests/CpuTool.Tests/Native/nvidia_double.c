/*
 * Test double of the NVIDIA native libraries (NVML and the NVAPI bridge) for the tests only. It is
 * built into the test output under both DLL names the program imports, with one GPU whose live
 * offsets a test sets, so the program's own detection and reads run against it.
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
